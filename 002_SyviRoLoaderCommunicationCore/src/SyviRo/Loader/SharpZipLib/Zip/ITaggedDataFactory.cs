/*
 * An internal factory that builds tagged data from a tag and a byte range.
 */
namespace SyviRo.Loader.SharpZipLib.Zip
{
    internal interface ITaggedDataFactory
    {
        ITaggedData Create(short tag, byte[] data, int offset, int count);
    }
}
