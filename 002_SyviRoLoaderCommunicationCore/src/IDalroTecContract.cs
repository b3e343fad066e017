/*
 * Declares a single request-response contract that takes and returns LoaderCommData.
 */
namespace SyviRo.Loader.CommunicationCore
{
    public interface IDalroTecContract
    {
        LoaderCommData ProcessLoaderCommunicationWithResponse(LoaderCommData commData);
    }
}
