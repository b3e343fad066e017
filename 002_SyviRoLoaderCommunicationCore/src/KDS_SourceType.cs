namespace SyviRo.Loader.CommunicationCore
{
    /// <summary> Runtime of a distributive's files, written as a number into the file list. </summary>
    public enum KDS_SourceType
    {
        NetCore = 1,
    }
}
