/*
 * Declares an internal checksum-tracking mode with explicit values and a public lease-state enum
 * whose default is Null.
 */
namespace SyviRo.Loader.CommunicationCore {
    internal enum ChecksumTrackingMode {
        Mutable = 0,
        VerifyServerMsi = 1,
        VerifyTemplate = 2
    }

    public enum LeaseState {
        Null,
        Initial,
        Active,
        Renewing,
        Expired
    }
}
