/*
 * An internal-only view that exposes the underlying AppDomain and an internal unload operation.
 */
namespace SyviRo.Loader.CommunicationCore {
    internal interface ITaltatiaAppDomainInternal {
        AppDomain AppDomain { get; }

        void UnloadInternal();
    }
}
