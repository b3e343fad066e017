/*
 * Classifies communication-service failures, with explicit integer values and Unknown as zero.
 */
namespace SyviRo.Loader.CommunicationCore.LoaderCore {
    public enum CommunicationServiceFailureKind {
        Unknown = 0,
        Timeout = 1,
        ServiceNotRunning = 2,
        CommunicationError = 3,
        ServiceDisconnected = 4
    }
}
