/*
 * Enumerates deflate compression strategies with explicit values from zero to two.
 */
namespace SyviRo.Loader.SharpZipLib.Zip.Compression
{
    public enum DeflateStrategy
    {
        Default = 0,

        Filtered = 1,

        HuffmanOnly = 2,
    }
}
