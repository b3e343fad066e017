using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore.Tests;

/// <summary> The packet rules of TaltatiaTcpShared that every message rests on, and their error paths. </summary>
public class PacketTests
{
    /// <summary>
    /// MessageInfo sets the body length; the UTC time and a size above 32 bits (1L &lt;&lt; 40 =
    /// 1,099,511,627,776) check that these types serialize too.
    /// </summary>
    private static TaltatiaByteArray Body(int length)
    {
        var body = TaltatiaByteArray.GetTaltatiaByteArray();
        var commData = new LoaderCommData { MessageType = "GetDownloadFile", MessageInfo = new string('a', length), ClientFileInfo = new ClientFileInfo { FileName = "f.dll", FileTime = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), FileSize = 1L << 40 } };
        Assert.Null(body.WriteTaltatiaByteArraySerializable(commData));
        return body;
    }

    private static TaltatiaByteArray Packet(TaltatiaEncryptionLevel level, int bodyLength = 1000, Guid? publicId = null)
    {
        var id = publicId ?? TaltatiaTcpShared.MyGuid;
        // This side's own public key is registered under MyGuid, so a packet addressed to MyGuid
        // can be encrypted asymmetrically and opened with its private key.
        TaltatiaTcpShared.RegisterAsymmetricKey(TaltatiaTcpShared.MyGuid, TaltatiaTcpShared.MyRSAx.Value.publicParameters);
        // 6 is the contract id and 3 the message number, as the round trip reads them back; null
        // means no error.
        Assert.Null(TaltatiaTcpShared.GetPacket(6, 3, TaltatiaTcpShared.BaseMessageType, Body(bodyLength), id, level, out var packet));
        return packet;
    }

    private static string Read(TaltatiaByteArray packet, out TaltatiaByteArray body)
    {
        // Only the first Offset bytes of Data form the packet, and this slice is what goes on the
        // wire.
        var wire = packet.Data.AsSpan(0, packet.Offset).ToArray();
        var offset = 0;
        string er;
        if ((er = TaltatiaTcpShared.ReadPacketStart(wire, wire.Length, ref offset, out var received)) != null)
        {
            body = null;
            return er;
        }
        // ReadPacketStart leaves Offset after the last byte it appended, so the read has to start
        // again at 0.
        received.Offset = 0;
        return TaltatiaTcpShared.ReadPacketData(received, out _, out _, out _, out body);
    }

    [Theory]
    [InlineData(TaltatiaEncryptionLevel.Plain, 10)]
    [InlineData(TaltatiaEncryptionLevel.GZip, 100)]
    [InlineData(TaltatiaEncryptionLevel.SymmetricFast, 100)]
    [InlineData(TaltatiaEncryptionLevel.SymmetricFast, 5000)]
    [InlineData(TaltatiaEncryptionLevel.Symmetric, 5000)]
    [InlineData(TaltatiaEncryptionLevel.Asymmetric, 5000)]
    public void PacketRoundTripAtEachLevel(TaltatiaEncryptionLevel level, int length)
    {
        var packet = Packet(level, length);
        // Header byte 7 holds the encryption level.
        Assert.Equal(level, (TaltatiaEncryptionLevel)packet.Data[7]);
        var wire = packet.Data.AsSpan(0, packet.Offset).ToArray();
        var offset = 0;
        Assert.Null(TaltatiaTcpShared.ReadPacketStart(wire, wire.Length, ref offset, out var received));
        received.Offset = 0;
        Assert.Null(TaltatiaTcpShared.ReadPacketData(received, out var contractId, out var number, out var type, out var body));
        Assert.Equal((6, 3, TaltatiaTcpShared.BaseMessageType), (contractId, number, type));
        Assert.Null(body.ReadTaltatiaByteArraySerializable(out LoaderCommData commData));
        Assert.Equal(new string('a', length), commData.MessageInfo);
        Assert.Equal(1L << 40, commData.ClientFileInfo.FileSize);
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), commData.ClientFileInfo.FileTime);
        // ClientInfo was never set and must come back null.
        Assert.Null(commData.ClientInfo);
    }

    [Fact]
    public void BadCheckByteIsRefused()
    {
        var packet = Packet(TaltatiaEncryptionLevel.Plain);
        // Offset - 10 lies in the body, ahead of the check byte at Offset - 2, so flipping one bit
        // must break the checksum.
        packet.Data[packet.Offset - 10] ^= 0x01; // one body byte
        Assert.Contains("Checksum error", Read(packet, out _));
    }

    [Theory]
    [InlineData(0, "StartCheckByte1")]
    [InlineData(5, "SizeCheckByte")]
    [InlineData(6, "StartCheckByte2")]
    [InlineData(9, "StartCheckByte3")]
    public void DamagedHeaderIsRefused(int index, string what)
    {
        var packet = Packet(TaltatiaEncryptionLevel.GZip);
        // Bytes 0, 5, 6 and 9 of the header each have their own check, and the error names the one
        // that failed.
        packet.Data[index] ^= 0x10;
        Assert.Contains(what, Read(packet, out _));
    }

    /// <summary> Changes one byte and signs the packet again, as a sender would have built it. </summary>
    private static void Alter(TaltatiaByteArray packet, int index)
    {
        // The check byte is computed over all but the last two bytes and stored at Offset - 2. A
        // packet altered this way passes the checksum, so any failure must come from a later step.
        var length = packet.Offset;
        packet.Data[index] ^= 0xFF;
        packet.Offset = length - 2;
        Assert.Null(packet.GetCheckByte(out var check, -1));
        packet.Data[length - 2] = check;
        packet.Offset = length;
    }

    [Fact]
    public void WrongKeyDoesNotDecrypt()
    {
        // Encrypted for another receiver's public key: this side's private key cannot open it.
        var other = TaltatiaTcpShared.getRSAxAsymmetricKeys();
        var otherId = Guid.NewGuid();
        TaltatiaTcpShared.RegisterAsymmetricKey(otherId, other.publicParameters);
        Assert.Null(TaltatiaTcpShared.GetPacket(6, 1, TaltatiaTcpShared.BaseMessageType, Body(100), otherId, TaltatiaEncryptionLevel.Asymmetric, out var packet));
        Assert.Contains("decryptionError", Read(packet, out _));

        // A symmetric packet whose packet key was altered (bytes 15.. hold the encrypted key)
        // opens to other bytes than were sent.
        var plain = Body(300);
        Assert.Null(TaltatiaTcpShared.GetPacket(6, 1, TaltatiaTcpShared.BaseNonGZipMessageType, plain, TaltatiaTcpShared.MyGuid, TaltatiaEncryptionLevel.Symmetric, out var symmetric));
        // Byte 20 lies within the encrypted packet key, which starts at byte 15.
        Alter(symmetric, 20);
        // No error is reported, because a wrong key decrypts to different bytes instead of
        // failing.
        Assert.Null(Read(symmetric, out var body));
        Assert.NotEqual(plain.Data.Take(plain.Offset), body.Data.Take(body.LengthLimit));
    }

    [Fact]
    public void TruncatedFrameIsRefused()
    {
        var packet = Packet(TaltatiaEncryptionLevel.SymmetricFast);
        var wire = packet.Data.AsSpan(0, packet.Offset).ToArray();

        var offset = 0;
        // 7 bytes do not reach the header's last check byte at index 9.
        Assert.Contains("Buffer is short", TaltatiaTcpShared.ReadPacketStart(wire, 7, ref offset, out _));

        // The start of a frame allocates the whole packet; what arrives is appended up to its size.
        offset = 0;
        Assert.Null(TaltatiaTcpShared.ReadPacketStart(wire, wire.Length - 20, ref offset, out var received));
        Assert.Equal(wire.Length - 20, received.Offset);
        Assert.Equal(wire.Length, received.LengthLimit);
        received.Offset = 0;
        // Reading the packet while it is still 20 bytes short must fail.
        Assert.NotNull(TaltatiaTcpShared.ReadPacketData(received, out _, out _, out _, out _));

        // With the rest added the same frame reads.
        offset = 0;
        Assert.Null(TaltatiaTcpShared.ReadPacketStart(wire, wire.Length - 20, ref offset, out received));
        // offset carries on from where ReadPacketStart stopped, so only the missing 20 bytes are
        // appended.
        Assert.Null(TaltatiaTcpShared.ReadPacketNextData(wire, wire.Length, ref offset, received));
        received.Offset = 0;
        Assert.Null(TaltatiaTcpShared.ReadPacketData(received, out _, out _, out _, out _));
    }
}
