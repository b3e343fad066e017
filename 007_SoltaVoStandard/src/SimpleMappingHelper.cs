namespace SoltaVo.Standard
{
    /// <summary>
    /// MIME type by file name, handed on to the MimeTypesMap package
    /// </summary>
    public static class SimpleMappingHelper
    {
        public static string GetMimeMapping(string fileName)
        {
            return HeyRed.Mime.MimeTypesMap.GetMimeType(fileName);
        }
    }
}
