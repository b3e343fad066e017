namespace SyviRo.Loader.CommunicationCore.Tcp.Shared
{
    /// <summary>
    /// Body encryption of a packet; the byte value travels in the packet header and in the
    /// handshake reply (one per contract). Ordered from weakest to strongest.
    /// </summary>
    public enum TaltatiaEncryptionLevel : byte
    {
        Plain = 0,
        GZip = 1,
        SymmetricFast = 2,
        Symmetric = 3,
        Asymmetric = 4,
        MaximumEncryption = Asymmetric,
    }

    /// <summary> Serialization target announced in an alive data-ready message. </summary>
    public enum TaltatiaSerializationTarget
    {
        Stream = 1,
    }

    /// <summary> Segment size of a socket's sends; the client switches it on reconnect. </summary>
    public class TaltatiaTcpSocketSegmentSize
    {
        public int MaxSegmentSize = TaltatiaTcpShared.MaxSegmentSizeLarge;
        public int MaxSegmentSizeSmallCurrent;
    }
}

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary> Message types and contract methods of the contracts (see the constants in <see cref="TaltatiaTcpShared" />). </summary>
    public static class TaltatiaTcpMessageType
    {
        /// <summary> Request message type (<see cref="Tcp.Shared.TaltatiaTcpShared.BaseMessageType" />). </summary>
        public const byte Request = Tcp.Shared.TaltatiaTcpShared.BaseMessageType;

        public const byte Typ_Request = Request;

        /// <summary> Response whose body is not compressed again (carries gzip file content). </summary>
        public const byte MultipleResponses = Tcp.Shared.TaltatiaTcpShared.BaseNonGZipMessageType;

        /// <summary> Loader contract method 1 (ProcessLoaderCommunicationWithResponse). </summary>
        public const byte ProcessLoaderCommunication = 1;

        public const byte SuperVisionDistributionContract = Tcp.Shared.TaltatiaTcpShared.SuperVisionDistributionContractId;
    }

    /// <summary> Contract ids by usage. </summary>
    public static class TaltatiaTcpUsageId
    {
        public const byte AdminSimple = Tcp.Shared.TaltatiaTcpShared.TaltatiaAdminSimple;
    }

    /// <summary> Methods of the supervision distribution contract. </summary>
    public enum TaltatiaSuperVisionDistributionCommands
    {
        ProcessCommunicationWithResponse = 1,
    }
}
