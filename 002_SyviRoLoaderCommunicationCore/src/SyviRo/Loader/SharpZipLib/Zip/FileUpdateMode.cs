/*
 * Enumerates two archive update modes, and Safe is the default value.
 */
namespace SyviRo.Loader.SharpZipLib.Zip
{
    public enum FileUpdateMode
    {
        Safe,

        Direct,
    }
}
