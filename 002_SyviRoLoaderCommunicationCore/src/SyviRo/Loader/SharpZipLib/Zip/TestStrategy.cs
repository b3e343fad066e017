/*
 * Chooses whether an archive test stops at the first error or finds all errors.
 */
namespace SyviRo.Loader.SharpZipLib.Zip
{
    public enum TestStrategy
    {
        FindFirstError,

        FindAllErrors,
    }
}
