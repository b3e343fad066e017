namespace SyviRo.Loader.CommunicationCore
{
    public interface ITaltatiaMarshalByRefObjectBase : IDisposable, IIsDisposed
    {
        /// <summary>
        /// GetThreadDomainContext also appears on ITaltatiaAppDomain with the same return type.
        /// </summary>
        ITaltatiaAppDomain ContextTaltatiaAppDomain { get; }
        TaltatiaThreadDomainContext GetThreadDomainContext();
    }
}
