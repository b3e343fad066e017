/*
 * A delegate that receives a test status together with a message string.
 */
namespace SyviRo.Loader.SharpZipLib.Zip
{
    public delegate void ZipTestResultHandler(TestStatus status, string message);
}
