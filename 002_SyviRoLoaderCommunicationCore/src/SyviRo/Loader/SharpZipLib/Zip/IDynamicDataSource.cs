/*
 * Declares two stream providers, one that takes a zip entry and name and one that takes no
 * arguments.
 */
namespace SyviRo.Loader.SharpZipLib.Zip
{
    public interface IDynamicDataSource
    {
        System.IO.Stream GetSource(ZipEntry entry, string name);
    }

    public interface IStaticDataSource
    {
        System.IO.Stream GetSource();
    }
}
