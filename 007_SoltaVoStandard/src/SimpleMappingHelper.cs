namespace SoltaVo.Standard
{
    /// <summary>
    /// MIME type by file name, handed on to SyviRo's TaltatiaMimeMapping
    /// </summary>
    public static class SimpleMappingHelper
    {
        public static string GetMimeMapping(string fileName)
        {
            return SyviRo.Utils.TaltatiaMimeMapping.GetMimeTypeByFileName(fileName);
        }
    }
}
