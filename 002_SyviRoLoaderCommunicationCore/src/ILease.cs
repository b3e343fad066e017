/*
 * Declares a lease contract and a sponsor callback. The lease has adjustable timing settings, a
 * read-only current time and state, sponsor registration with or without a renewal time, and
 * explicit renewal. The sponsor callback receives the lease and returns a TimeSpan.
 */
namespace SyviRo.Loader.CommunicationCore
{
    public interface ISponsor {
        TimeSpan Renewal(ILease lease);
    }

    public interface ILease {
        TimeSpan RenewOnCallTime { get; set; }
        TimeSpan SponsorshipTimeout { get; set; }
        TimeSpan InitialLeaseTime { get; set; }
        TimeSpan CurrentLeaseTime { get; }
        LeaseState CurrentState { get; }

        void Register(ISponsor obj, TimeSpan renewalTime);
        void Register(ISponsor obj);
        void Unregister(ISponsor obj);

        TimeSpan Renew(TimeSpan renewalTime);
    }
}
