/*
 * Abstracts archive storage through an update mode, temporary output, conversion of temporary
 * output to final, temporary copies and direct-update streams.
 */
namespace SyviRo.Loader.SharpZipLib.Zip
{
    public interface IArchiveStorage
    {
        FileUpdateMode UpdateMode { get; }

        System.IO.Stream GetTemporaryOutput();

        System.IO.Stream ConvertTemporaryToFinal();

        System.IO.Stream MakeTemporaryCopy(System.IO.Stream stream);

        System.IO.Stream OpenForDirectUpdate(System.IO.Stream stream);

        void Dispose();
    }
}
