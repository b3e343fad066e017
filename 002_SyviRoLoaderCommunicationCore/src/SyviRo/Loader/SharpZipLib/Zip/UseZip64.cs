/*
 * Enumerates Zip64 usage settings, with Off as the default value.
 */
namespace SyviRo.Loader.SharpZipLib.Zip
{
    public enum UseZip64
    {
        Off,

        On,

        Dynamic,
    }
}
