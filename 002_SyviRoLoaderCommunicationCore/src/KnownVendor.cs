namespace SyviRo.Loader.CommunicationCore
{
    public enum KnownVendor
    {
        Taltatia,
        DevExpress,
        Stimulsoft,
        /// <summary>
        /// Taltatia is zero and so the default, not Unknown, which is pinned at 999.
        /// </summary>
        Unknown = 999
    }
}
