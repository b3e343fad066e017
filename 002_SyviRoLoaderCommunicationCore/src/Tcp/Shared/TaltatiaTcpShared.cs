using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SyviRo.Loader.CommunicationCore.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using SyviRo.Loader.CommunicationCore.Cryptography.RSAx;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.CommunicationCore.Tcp.Shared;

// Tisi constanty se brali a deployovali do Client a Service a musi byt stejne.

/// <summary>
///     <para>Constants and helpers shared by server and client side in TCP communication</para>
///     <para>Packet: {StartCheckByte1, PacketSize (I4), SizeCheckByte, StartCheckByte2, EncryptionLevel, MessageType, StartCheckByte3, ContractId, MessageNumber (VarInt), KeySize (VarInt, only with a packet key), BodySize (VarInt), Key, Body, CheckByte, EndCheckByte}</para>
/// </summary>
public static class TaltatiaTcpShared
{
    #region StartCheckBytes etc.

    /// <summary> Start token byte 1 of a packet header. </summary>
    public const byte StartCheckByte1 = 0x55;

    /// <summary> Start token byte 2 of a packet header. </summary>
    public const byte StartCheckByte2 = 0xAA;

    /// <summary> Start token byte 3 of a packet header. </summary>
    public const byte StartCheckByte3 = 0x33;

    /// <summary> Single end token byte at the end of a packet. </summary>
    public const byte EndCheckByte = 0xCC;

    /// <summary> Minimum number of bytes required to parse the packet prefix. </summary>
    public const int PacketPrefixLen = 1 + 4 + 1 + 4; // 10

    /// <summary> Minimum number of bytes required to parse the packet header. </summary>
    public const int PacketNextLen = 1 + 1 + 1 + 1 + 1 + 4 + 1 + 1 + 4; // 15

    /// <summary> Maximum allowed packet size in bytes (<c>int.MaxValue</c>). </summary>
    public const int MaxPacketSize = 2147483647; // Int32.MaxValue

    /// <summary> Maximum segment size in bytes for bulk transfers. </summary>
    public const int MaxSegmentSizeLarge = 65000; // pro velke packety

    /// <summary> Maximum segment size in bytes for small transfers. </summary>
    public const int MaxSegmentSizeSmall = 1200; // pro male packety

    /// <summary> Maximum number of small segments before switching to <see cref="MaxSegmentSizeLarge" />. </summary>
    public const int MaxSegmentSizeSmallMaxCount = 50; // pro male packety


    #region Contracts

    /// <summary> ContractId value for the initial client-to-server contract request. </summary>
    public const byte IntialRequestContractId = 0x01;

    /// <summary> ContractId value for the initial server-to-client contract response. </summary>
    public const byte IntialResponseContractId = 0x02;

    /// <summary> ContractId value for the keep-alive ping contract. </summary>
    public const byte AliveContractId = 0x04;

    /// <summary> ContractId value for the service admin contract. </summary>
    public const byte ServiceAdminContractId = 0x05;

    /// <summary> ContractId value for the loader contract. </summary>
    public const byte LoaderContractId = 0x06;

    /// <summary> ContractId value for the application server contract. </summary>
    public const byte ApplicationServerContractId = 0x07;

    /// <summary> ContractId value for the license server contract. </summary>
    public const byte LicenceServerContractId = 0x08;

    /// <summary> ContractId value for the agent contract. </summary>
    public const byte AgentContractId = 0x09;

    /// <summary> ContractId value for the supervision contract. </summary>
    public const byte SuperVisionContractId = 0x0A;

    /// <summary> ContractId value for the supervision service contract. </summary>
    public const byte SVServiceContractId = 0x0B;

    /// <summary> ContractId value for the supervision distribution contract. </summary>
    public const byte SuperVisionDistributionContractId = 0x0C;

    /// <summary> ContractId value for the simple admin contract. </summary>
    public const byte TaltatiaAdminSimple = 0x0D;

    #endregion Contracts


    #region MessageTypes

    /// <summary> MessageType for a normal data packet. </summary>
    public const byte BaseMessageType = 0x01;

    /// <summary> MessageType for a data packet without compression. </summary>
    public const byte BaseNonGZipMessageType = 0x02;

    /// <summary> MessageType for a server-side exception response. </summary>
    public const byte ExceptionMessageType = 0x03;

    /// <summary> MessageType for a disconnect notification. </summary>
    public const byte DisconnectMessageType = 0x04;

    /// <summary> MessageType for a keep-alive request. </summary>
    public const byte AliveMessageType = 0x05;

    /// <summary> MessageType for a successful keep-alive response. </summary>
    public const byte AliveAcceptMessageType = 0x06;

    /// <summary> MessageType for a failed keep-alive response (reconnect required). </summary>
    public const byte AliveInvalidMessageType = 0x07;

    /// <summary> MessageType for a work-status notification. </summary>
    public const byte WorkingMessageType = 0x08;

    /// <summary> MessageType sent by the client to poll for pending notifications. </summary>
    public const byte AliveDataReadyMessageType = 0x09;

    /// <summary> MessageType for a test message. </summary>
    public const byte TestMessageType = 0x7B;

    /// <summary> MessageType for a test message (no compression). </summary>
    public const byte TestNonGZipMessageType = 0x7C;

    #endregion MessageTypes

    #endregion StartCheckBytes etc.

    #region Intial contract

    /// <summary> Minimum valid initial-contract packet size in bytes. </summary>
    public const int MinimalInitialContractSize = 2; // Minimalni velikost pro spravnou odpoved - Plain MessageType, EncryptionLevel.Plain

    /// <summary> Size of the initial contract buffer. </summary>
    public const int InitialContractSize = 256;

    #endregion Intial contract

    #region Encryption

    /// <summary> AES symmetric key length in bits. </summary>
    public const int AesKeyLength = 256;

    /// <summary> Number of plaintext bytes encrypted at the start in <see cref="TaltatiaEncryptionLevel.SymmetricFast" /> mode. </summary>
    public const int AesFastStartBytes = 512; // pro rychly symetricky AES algoritmus

    /// <summary> When <c>true</c> the RSA asymmetric key scheme uses OAEP padding. </summary>
    public const bool RsaAsymmetricKeyOaep = true;

    /// <summary> RSA asymmetric key length in bits. </summary>
    public const int RsaAsymmetricKeyLength = 1024;

    /// <summary> Number of uses of a cached symmetric key per public-id before it is replaced. </summary>
    public const long RandomSymmetricKeyClearCount = 100; // vymaz po tolika pouziti

    /// <summary> Interval in milliseconds for clearing the symmetric key cache. </summary>
    public const long RandomSymmetricKeyClearMilliseconds = 10 * 1000; // nebo po case

    /// <summary> Interval in milliseconds for clearing the asymmetric encryption cache. </summary>
    public const long AsymmetricEncryptClearMilliseconds = 5 * 60 * 1000; // pro sifrovani RSA cache

    /// <summary> Maximum number of entries before the asymmetric decryption cache is cleared. </summary>
    public const long AsymmetricDecryptClearItems = 5 * 1000; // pro desifrovani RSA cache
    /// <summary> Interval in milliseconds for clearing the asymmetric decryption cache. </summary>
    public const long AsymmetricDecryptClearMilliseconds = 20 * 1000;

    /// <summary> Default encryption schema used when none is configured (<see cref="TaltatiaEncryptionLevel.SymmetricFast" />). </summary>
    public const TaltatiaEncryptionLevel DefaultEncryption = TaltatiaEncryptionLevel.SymmetricFast;

    #endregion Encryption


    #region Communication settings

    /// <summary> IP TTL for outbound sockets. </summary>
    public const int Ttl = 64;

    /// <summary> Initial connect/handshake timeout in milliseconds. Longer order of magnitud N times RTT. </summary>
    public const int InitialTimeoutMs = 900; // Initial timeout in ms, dalsi uz jsou se stejnym timeoutem, Delsi rad N * RTT

    /// <summary> Work-phase read timeout in milliseconds. </summary>
    public const int WorkTimeoutMs = WorkingMilliseconds * 3; // Timeout pri praci by 6s

    /// <summary> Maximum number of concurrent in-flight sends. </summary>
    public const int SendSemaphoreCount = 20; // pocet soucasne poslanych packetu

    /// <summary> Sending flow-control window size. </summary>
    public const int SendSemaphoreInterval = 1000; // velikost pozadovaneho okna

    /// <summary> Passive TCP connection backlog. </summary>
    public const int ConnectionQueueLength = SendSemaphoreCount; // Poldat celkovy pocet komunikacnich kanalu, kdyz se k nemu pripojuji klienti

    /// <summary> Grace field size for initial connection attempts. </summary>
    public const int ConnectQueueArraySize = 500; // Velikost pri maximalnim odlogovani 12 klientu s tim, ze kazdy komunikuje az 20vlaken - datagramy

    /// <summary> Grace field sleep time between connection attempts in ms. </summary>
    public const int ConnectQueueSleepMs = 16; // Doba cekani mezi opakovanimi pokusy o spojeni ... bezi jenom na klientu

    /// <summary> Grace field adresses for logout. </summary>
    public const int DisconnectAddressCount = 4;

    /// <summary> Grace field size for logout. </summary>
    public const int DisconnectQueueArraySize = 500;

    /// <summary> Sleep time between disconnect attempts during logout in ms. </summary>
    public const int DisconnectQueueSleepMs = 16; // Doba cekani mezi opakovanimi pokusy o spojeni ... bezi jenom na klientu

    /// <summary> When grace does not run out, sleep time for resending logout signals in ms. </summary>
    public const int DisconnectQueueWaitMs = 200;

    /// <summary> Work-phase working signal send interval in ms. </summary>
    public const int WorkingMilliseconds = 2000; // working UDP signal

    /// <summary> Work-phase working TCP signal send interval in ms. </summary>
    public const int WorkingTcpSignalMilliseconds = WorkingMilliseconds * 2; // working TCP signal

    /// <summary> Work-phase alive check interval in ms. </summary>
    public const int AliveCheckMilliseconds = 60000; // kontrola alive

    /// <summary> Work-phase working check poll interval in ms. </summary>
    public const int WorkingCheckMilliseconds = 1000; // sleep po working signalech

    /// <summary> Work-phase alive timeout in ms — reconnect when exceeded. </summary>
    public const int AliveMaximumMilliseconds = 600000; // kontrola alive max, pak reconnect

    /// <summary> Initial-phase max seconds to wait for a response after sending a request. </summary>
    public const int ReceiveMaxSecondsFirst = 30 * 60;

    /// <summary> Work-phase max seconds to wait between data chunks. </summary>
    public const int ReceiveMaxSecondsNext = 120;

    /// <summary> TCP connect timeout in ms. </summary>
    public const int ConnectTimeoutMs = 3000;

    /// <summary> Sleep interval in ms before retrying a receive that returned zero bytes. </summary>
    public const int ReceiveWaitInterval = 1000;

    /// <summary> Maximum time in ms the server holds an alive request waiting for a notification. </summary>
    public const int AliveResponseWaitMilliseconds = 20000; // Doba na cekani na prohledani dat

    /// <summary> Maximum notification message size in bytes that may be sent in an alive response. </summary>
    public const int AliveMaximalSize = 1000; // Max velikost dat ktera se posilaji v alive alert MessageType, jinak se posle Response a klient reconnectuje pro zbyle

    /// <summary> Default timeout in ms for a reply from the server. </summary>
    public const int ResponseWaitMilliseconds = 90000; // Doba odpovedi od serveru

    /// <summary> Multiple of the response decode time. </summary>
    public const int ResponseDecodeTimeMultiple = 6;

    /// <summary> Reconnect interval in ms. </summary>
    public const int ReconnectMilliseconds = 1800000; // reconnect kazdych N ms

    /// <summary> Sleep time during diversionary reconnect in ms. </summary>
    public const int ReconnectIntervalMilliseconds = 2000; // ms pauza behem diverze

    /// <summary> Alive request send interval in ms. </summary>
    public const int AliveIntervalMilliseconds = 5000;

    /// <summary> Maximum reconnect attempts without data before diverting communication. </summary>
    public const int ReconnectWithoutDataMaxCount = 20; // 20x

    /// <summary> Comm timeout growth coefficient during diversionary reconnect. </summary>
    public const double ReconnectTimeoutGrowthCoefficient = 1.05; // komunikace timeout * 1.05

    /// <summary> Minimum sleep between send attempts in ms. </summary>
    public const int ReconnectSleepMilliseconds = 50; // interval komunikace při pokusu o odeslání

    #endregion Communication settings

    #region Server processor

    /// <summary> Process name of the standalone community service on the current machine (<c>SyviRo.Loader.CommunicationService</c>). </summary>
    /// <returns> process name (without .exe) </returns>
    private const string CommunicationServiceProcessName = "SyviRo.Loader.CommunicationService";

    /// <summary> Process-name of the WPF client on the current machine (<c>SyviRo.Loader.Win</c>). </summary>
    /// <returns> process name (without .exe) </returns>
    private const string WpfClientProcessName = "SyviRo.Loader.Win";

    /// <summary> Process-name of the Application Server service on the current machine (<c>SyviRo.Service.Base</c>). </summary>
    /// <returns> process name (without .exe) </returns>
    private const string ApplicationServerServiceProcessName = "SyviRo.Service.Base";

    /// <summary>
    /// This is true when either the entry assembly name or the AppDomain friendly name without its
    /// extension equals processName, ignoring case.
    /// </summary>
    private static bool IsProcess(string processName)
    {
        // Without an entry assembly the name is empty and never matches.
        var entryAssemblyName = Assembly.GetEntryAssembly()?.GetName().Name ?? "";
        var processPath = AppDomain.CurrentDomain.FriendlyName ?? "";
        var currentProcessName = Path.GetFileNameWithoutExtension(processPath) ?? "";
        return string.Equals(entryAssemblyName, processName, StringComparison.OrdinalIgnoreCase)
               || string.Equals(currentProcessName, processName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary> Verbose log file path, named by the current process. </summary>
    /// <returns> Verbose log file path </returns>
    // ReSharper disable once MemberCanBePrivate.Global
    [TaltatiaStaticConstantOK] public static readonly Lazy<string> LogInfoFile = new(() =>
    {
        // Each known process writes its own file. The checks run in order, and any other process
        // uses TcpLog.log.
        var fileName = "TcpLog.log";

        if (IsProcess(CommunicationServiceProcessName))
            fileName = "TcpLogCliSvc.log";
        else if (IsProcess(WpfClientProcessName))
            fileName = "TcpLogWpf.log";
        else if (IsProcess(ApplicationServerServiceProcessName))
            fileName = "TcpLogAppSrv.log";

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Contoso Data", fileName);
    });

    /// <summary> Log file path for connection events. </summary>
    [TaltatiaStaticConstantOK] public static readonly Lazy<string> LogInfoConnFile = new(() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Contoso Data", "TcpLogConn.log"));

    /// <summary> The absence of this file causes a listing disable. </summary>
    /// <returns></returns>
    [TaltatiaStaticConstantOK] public static readonly Lazy<string> LogInfoFileTest = new(() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Contoso Data", "TcpLog.txt"));

    /// <summary>
    /// It starts true so that the first Info call performs the marker-file check.
    /// </summary>
    [TaltatiaStaticConstantOK] public static bool LogInfoFileWrite = true;

    /// <summary> Countdown for the next check of <see cref="LogInfoFileTest" />. </summary>
    [TaltatiaStaticConstantOK] public static readonly Stopwatch LogInfoFileStopwatch = Stopwatch.StartNew();

    /// <summary> True when running inside the communication service process. </summary>
    [TaltatiaStaticConstantOK] public static readonly Lazy<bool> IsCommunicationServiceProcess = new(() => IsProcess(CommunicationServiceProcessName));

    /// <summary> Mezera mezi testy existence souboru. </summary>
    public const long LogInfoFileInterval = 60 * 1000; // 1 minute

    /// <summary> Verbose log </summary>
    /// <param name="mess"> Format mess string </param>
    /// <param name="args"> mess arguments </param>
    public static void Info(string mess, params object[] args)
    {
        // Logging never throws: a bad format string or an IO error just drops the message.
        try
        {
            // This runs only on the first call, because reading Value creates the Lazy and the
            // condition then stays false.
            if (LogInfoFileWrite && !LogInfoFileTest.IsValueCreated)
                LogInfoFileWrite = File.Exists(LogInfoFileTest.Value);

            // The marker is re-checked every LogInfoFileInterval (60 s) regardless of the flag, so
            // creating or deleting the marker file turns logging on or off within about a minute.
            if (LogInfoFileStopwatch.ElapsedMilliseconds > LogInfoFileInterval)
            {
                LogInfoFileStopwatch.Restart();
                LogInfoFileWrite = File.Exists(LogInfoFileTest.Value);
            }

            if (LogInfoFileWrite)
            {
                // Formatting happens only with arguments, so a message with literal braces and no
                // args is written as is.
                if (args is { Length: > 0 })
                    mess = string.Format(mess, args);

                // Appends within this process are serialised on the Lazy instance.
                lock (LogInfoFile)
                    File.AppendAllText(
                        LogInfoFile.Value,
                        $"--- {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{TaltatiaAppDomain.CurrentDomain.Id}-{TaltatiaAppDomain.CurrentDomain.FriendlyName} {Thread.CurrentThread.ManagedThreadId}-{Thread.CurrentThread.Name}]: {mess}\r\n");
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <summary> Connections event </summary>
    /// <param name="mess"> Format mess string </param>
    /// <param name="args"> mess arguments </param>
    public static void InfoConn(string mess, params object[] args)
    {
        try
        {
            // The message also goes to the main log. The connection file is written only while
            // logging is enabled.
            Info($"InfoConn: {mess}", args);

            if (LogInfoFileWrite)
            {
                if (args is { Length: > 0 })
                    mess = string.Format(mess, args);

                lock (LogInfoConnFile)
                    File.AppendAllText(
                        LogInfoConnFile.Value,
                        $"--- {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{TaltatiaAppDomain.CurrentDomain.Id}-{TaltatiaAppDomain.CurrentDomain.FriendlyName} {Thread.CurrentThread.ManagedThreadId}-{Thread.CurrentThread.Name}]: {mess}\r\n");
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <summary> fail + StackTrace if message is null</summary>
    /// <param name="parentMess"> exception message </param>
    /// <param name="mess"> Format mess string </param>
    /// <param name="args"> mess arguments </param>
    /// <returns> formatted mess + "\r\n--\r\n" + parentMess</returns>
    public static string FailExt(string parentMess, string mess, params object[] args)
    {
        // This returns the combined text so callers can pass it on as their own error string. If
        // something throws midway, the return value is whatever mess held at that point.
        try
        {
            parentMess ??= "Parent message is null";
            // A null message is replaced with a stack trace, to show where the failure came from.
            if (mess == null)
            {
                mess = "Fail with no message\r\n";
                try
                {
                    mess += new StackTrace(true).ToString();
                }
                catch
                {
                    mess += "StackTrace not available";
                }
            }

            if (args is { Length: > 0 })
                mess = string.Format(mess, args);

            mess = $"{mess}\r\n--\r\n{parentMess}";
            Fail(mess);
        }
        catch
        {
            // ignored
        }

        return mess;
    }

    /// <summary> fail + StackTrace if message is null</summary>
    /// <param name="mess"> Format mess string </param>
    /// <param name="args"> mess arguments </param>
    /// <returns> formatted mess </returns>
    public static string Fail(string mess, params object[] args)
    {
        // In this class null means success and a string means failure. Fail logs and returns its
        // text so callers can write return Fail(...), and it never throws.
        try
        {
            if (mess == null)
            {
                mess = "Fail with no message\r\n";
                try
                {
                    mess += new StackTrace(true).ToString();
                }
                catch
                {
                    mess += "StackTrace not available";
                }
            }

            if (args is { Length: > 0 })
                mess = string.Format(mess, args);

            Info("Fail: {0}", mess);
        }
        catch
        {
            // ignored
        }

        return mess;
    }

    #endregion Server processor

    #region Packet open / closw => out packet

    /// <summary> Sestavit packet (hlavicka, klic, telo, kontrolni byte) </summary>
    /// <param name="contractId"> ContractId </param>
    /// <param name="messageNumber"> cislo zpravy </param>
    /// <param name="messageType"> MessageType </param>
    /// <param name="body"> telo zpravy </param>
    /// <param name="publicId"> Unique ID prijemce pro asymetricke sifrovani </param>
    /// <param name="encryptionLevel"> pozadovane sifrovani </param>
    /// <param name="packet"> vysledny packet </param>
    /// <returns> null nebo chyba </returns>
    public static string GetPacket(byte contractId, int messageNumber, byte messageType, TaltatiaByteArray body, Guid publicId, TaltatiaEncryptionLevel encryptionLevel, out TaltatiaByteArray packet)
    {
        try
        {
            packet = null;
            string? er;
            // This is the base capacity; the key and body lengths are added below.
            var packetSize = 25;

            // An empty body (Offset 0) is always sent Plain, with no key and no body bytes
            // written.
            if (body == null || body.Offset == 0)
                encryptionLevel = TaltatiaEncryptionLevel.Plain;

            // Without a receiver id, every keyed level falls back to GZip, the symmetric ones
            // included, so such a packet carries no key.
            if (publicId == Guid.Empty)
                if (encryptionLevel == TaltatiaEncryptionLevel.SymmetricFast || encryptionLevel == TaltatiaEncryptionLevel.Symmetric || encryptionLevel == TaltatiaEncryptionLevel.Asymmetric)
                    encryptionLevel = TaltatiaEncryptionLevel.GZip;

            byte[]? encryptedKey = null;
            var encryptedBody = body;
            if (encryptionLevel != TaltatiaEncryptionLevel.Plain)
            {
                // MessageType doubles as the compression flag. It travels in clear in the header,
                // and ReadPacketData derives the same doGZip from it, so no separate flag is sent.
                var doGZip = messageType != BaseNonGZipMessageType && messageType != TestNonGZipMessageType;
                if ((er = GetEncryptedBytes(body, encryptionLevel, doGZip, publicId, out encryptedKey, out encryptedBody)) != null) return FailExt(er, "GetPacket GetEncryptedBytes error");
            }

            // keySize stays 0 for Plain and GZip, matching the rule that the KeySize VarInt is
            // written only for keyed levels.
            var keySize = 0;
            if (encryptionLevel == TaltatiaEncryptionLevel.SymmetricFast || encryptionLevel == TaltatiaEncryptionLevel.Symmetric || encryptionLevel == TaltatiaEncryptionLevel.Asymmetric)
                keySize = encryptedKey.Length;
            packetSize += keySize;

            var bodySize = 0;
            if (encryptedBody != null)
                bodySize = encryptedBody.Offset;
            packetSize += bodySize;

            packet = TaltatiaByteArray.GetTaltatiaByteArray(packetSize);
            if ((er = packet.WriteByte(StartCheckByte1)) != null) return FailExt(er, "GetPacket StartCheckByte1 write error");
            // PacketSize and SizeCheckByte are unknown until the end, so placeholders are written
            // here and their position is kept for the back-patch below.
            var sizeOffset = packet.Offset;
            if ((er = packet.WriteInt(0)) != null) return FailExt(er, "GetPacket PacketSize write error");
            if ((er = packet.WriteByte(0)) != null) return FailExt(er, "GetPacket SizeCheckByte write error");
            if ((er = packet.WriteByte(StartCheckByte2)) != null) return FailExt(er, "GetPacket StartCheckByte2 write error");
            if ((er = packet.WriteByte((byte)encryptionLevel)) != null) return FailExt(er, "GetPacket EncryptionLevel write error");
            if ((er = packet.WriteByte(messageType)) != null) return FailExt(er, "GetPacket MessageType write error");
            if ((er = packet.WriteByte(StartCheckByte3)) != null) return FailExt(er, "GetPacket StartCheckByte3 write error");
            if ((er = packet.WriteByte(contractId)) != null) return FailExt(er, "GetPacket ContractId write error");
            if ((er = packet.WriteVarInt(messageNumber)) != null) return FailExt(er, "GetPacket MessageNumber write error");

            if (encryptionLevel == TaltatiaEncryptionLevel.SymmetricFast || encryptionLevel == TaltatiaEncryptionLevel.Symmetric || encryptionLevel == TaltatiaEncryptionLevel.Asymmetric)
                if ((er = packet.WriteVarInt(keySize)) != null) return FailExt(er, "GetPacket KeySize write error");

            if ((er = packet.WriteVarInt(bodySize)) != null) return FailExt(er, "GetPacket BodySize write error");

            if (keySize > 0)
                if ((er = packet.WriteBytes(encryptedKey)) != null) return FailExt(er, "GetPacket Key write error");
            // The key array is pooled once copied in. AsymmetricEncrypt hands out a copy, so its
            // cache keeps its own array.
            TaltatiaByteArray.PutByteArray(encryptedKey);

            if (bodySize > 0)
                if ((er = packet.WriteBytes(encryptedBody, 0, -1)) != null) return FailExt(er, "GetPacket Body write error");
            // encryptedBody is a separate buffer only when compression or encryption ran, so the
            // caller's body is never released here.
            if (!ReferenceEquals(body, encryptedBody))
                TaltatiaByteArray.PutTaltatiaByteArray(encryptedBody, true);

            // The check-byte position is remembered and filled in only after the size fields are
            // patched.
            var checkByteOffset = packet.Offset;
            if ((er = packet.WriteByte(0)) != null) return FailExt(er, "GetPacket Checksum write error");
            if ((er = packet.WriteByte(EndCheckByte)) != null) return FailExt(er, "GetPacket EndCheckByte write error");

            var packetLength = packet.Offset;
            // SizeCheckByte is the low byte of 1000000 / PacketSize, and ReadPacketStart and
            // ReadPacketData recompute it the same way. Example: 30 bytes gives 33333, which is
            // 0x35 (53). For packets over 1000000 bytes it is always 0.
            var sizeCheckByte = (byte)((1000000 / packetLength) & 0xFF);
            packet.Offset = sizeOffset;
            if ((er = packet.WriteInt(packetLength)) != null) return FailExt(er, "GetPacket PacketSize2 write error");
            if ((er = packet.WriteByte(sizeCheckByte)) != null) return FailExt(er, "GetPacket SizeCheckByte2 write error");

            // GetCheckByte runs with Offset at the check-byte slot, the same position
            // ReadPacketData uses, and after the size fields hold their final values, so both
            // sides cover identical bytes.
            packet.Offset = checkByteOffset;
            if ((er = packet.GetCheckByte(out var checkByte, -1)) != null) return FailExt(er, "GetPacket Checksum calc error");
            if ((er = packet.WriteByte(checkByte)) != null) return FailExt(er, "GetPacket Checksum2 write error");

            // Offset and LengthLimit both end at the packet length, so the result is ready to send
            // as written.
            packet.Offset = packetLength;
            packet.LengthLimit = packetLength;
            return null;
        }
        catch (Exception e)
        {
            packet = null;
            return Fail("GetPacket Error:\r\n{0}", e.ToString());
        }
    }

    /// <summary> Precist zacatek packetu z bufferu, zkontrolovat hlavicku a zalozit packet plne velikosti </summary>
    /// <param name="buffer"> prijaty buffer </param>
    /// <param name="length"> delka platnych dat v bufferu </param>
    /// <param name="offset"> pozice v bufferu, posune se za prectena data </param>
    /// <param name="packet"> zalozeny packet </param>
    /// <returns> null nebo chyba </returns>
    public static string ReadPacketStart(byte[] buffer, int length, ref int offset, out TaltatiaByteArray packet)
    {
        try
        {
            packet = null;
            if (buffer == null) return Fail("ReadPacketStart Error - Buffer is null");

            string? er;
            var available = length - offset;
            // These are the ten bytes up to StartCheckByte3. At offset +0 is StartCheckByte1, +1
            // to +4 PacketSize, +5 SizeCheckByte, +6 StartCheckByte2, +7 EncryptionLevel, +8
            // MessageType and +9 StartCheckByte3.
            if (available < PacketPrefixLen) return Fail("ReadPacketStart Error - Buffer is short (len={0} off={1})", available, offset);
            if (buffer[offset] != StartCheckByte1) return Fail("ReadPacketStart Error - StartCheckByte1 is invalid (data={0})", buffer[offset]);
            if (buffer[offset + 6] != StartCheckByte2) return Fail("ReadPacketStart Error - StartCheckByte2 is invalid (data={0})", buffer[offset + 6]);
            if (buffer[offset + 9] != StartCheckByte3) return Fail("ReadPacketStart Error - StartCheckByte3 is invalid (data={0})", buffer[offset + 9]);

            // The received buffer is wrapped only to reuse the typed readers. It is released right
            // after SizeCheckByte is read and before the comparison, so both outcomes of the
            // comparison free it.
            var header = TaltatiaByteArray.GetTaltatiaByteArray(buffer, -1, false);
            header.Offset = offset;
            if ((er = header.ReadByte(out var b)) != null) return FailExt(er, "ReadPacketStart StartCheckByte1 read error");
            if (b != StartCheckByte1) return Fail("ReadPacketStart StartCheckByte1 error (data={0})", b);

            if ((er = header.ReadInt(out var packetSize)) != null) return FailExt(er, "ReadPacketStart PacketSize read error");
            if (packetSize <= 0 || packetSize > MaxPacketSize) return Fail("ReadPacketStart PacketSize error (data={0})", packetSize);

            var sizeCheckByte = (byte)((1000000 / packetSize) & 0xFF);
            if ((er = header.ReadByte(out b)) != null) return FailExt(er, "ReadPacketStart SizeCheckByte read error");
            TaltatiaByteArray.PutTaltatiaByteArray(header, false);
            if (b != sizeCheckByte) return Fail("ReadPacketStart SizeCheckByte error (data={0})", b);

            try
            {
                // PacketSize comes from the wire, so a large value can make this allocation fail.
                // The failure is reported as an error string instead of being thrown.
                packet = TaltatiaByteArray.GetTaltatiaByteArray(packetSize);
            }
            catch (Exception e)
            {
                return Fail("ReadPacketStart Allocation error (size={0})\r\n{1}", packetSize, e);
            }

            // Only this packet's bytes are taken, so if the buffer already holds the next packet,
            // offset stops in front of it. When fewer bytes have arrived, ReadPacketNextData
            // completes the packet.
            var count = packetSize;
            if (count > available) count = available;
            if ((er = packet.WriteBytes(buffer, offset, count)) != null) return FailExt(er, "ReadPacketStart WriteBytes error");
            offset += count;

            return null;
        }
        catch (Exception e)
        {
            packet = null;
            return Fail("ReadPacketStart Error:\r\n{0}", e.ToString());
        }
    }

    /// <summary> Doplnit dalsi data z bufferu do rozpracovaneho packetu </summary>
    /// <param name="buffer"> prijaty buffer </param>
    /// <param name="length"> delka platnych dat v bufferu </param>
    /// <param name="offset"> pozice v bufferu, posune se za prectena data </param>
    /// <param name="packet"> rozpracovany packet </param>
    /// <returns> null nebo chyba </returns>
    public static string ReadPacketNextData(byte[] buffer, int length, ref int offset, TaltatiaByteArray packet)
    {
        try
        {
            if (buffer == null) return Fail("ReadPacketNextData Error - Buffer is null");
            if (packet == null) return Fail("ReadPacketNextData Error - Packet is null");

            string? er;
            var available = length - offset;
            // Zero available bytes is treated as an error, not as a no-op.
            if (available <= 0) return Fail("ReadPacketNextData Error - Buffer is short (len={0} off={1})", available, offset);

            // The remaining part of the packet is LengthLimit - Offset, capped by what the buffer
            // holds. The packet is complete once Offset reaches LengthLimit, and this method does
            // not report that itself.
            var count = packet.LengthLimit - packet.Offset;
            if (count > available) count = available;
            if ((er = packet.WriteBytes(buffer, offset, count)) != null) return FailExt(er, "ReadPacketNextData WriteBytes error");
            offset += count;

            return null;
        }
        catch (Exception e)
        {
            return Fail("ReadPacketNextData Error:\r\n{0}", e.ToString());
        }
    }

    /// <summary> Rozebrat kompletni packet, zkontrolovat a desifrovat telo </summary>
    /// <param name="packet"> kompletni packet </param>
    /// <param name="contractId"> ContractId </param>
    /// <param name="messageNumber"> cislo zpravy </param>
    /// <param name="messageType"> MessageType </param>
    /// <param name="body"> desifrovane telo zpravy </param>
    /// <returns> null nebo chyba </returns>
    public static string ReadPacketData(TaltatiaByteArray packet, out byte contractId, out int messageNumber, out byte messageType, out TaltatiaByteArray body)
    {
        try
        {
            contractId = 0;
            messageNumber = 0;
            messageType = 0;
            body = null;
            if (packet == null) return Fail("ReadPacketData Error - packet is null");

            // Reading starts at packet.Offset, so the caller must rewind the assembled packet to
            // its first byte.
            string? er;
            if ((er = packet.ReadByte(out var b)) != null) return FailExt(er, "ReadPacketData StartCheckByte1 read error");
            if (b != StartCheckByte1) return Fail("ReadPacketData StartCheckByte1 error (data={0})", b);

            if ((er = packet.ReadInt(out var packetSize)) != null) return FailExt(er, "ReadPacketData PacketSize read error");
            if (packetSize <= 0 || packetSize > MaxPacketSize) return Fail("ReadPacketData invalid PacketSize (data={0})", packetSize);
            // The declared size must equal the assembled length, which ties the header to what was
            // actually received.
            if (packetSize != packet.LengthLimit) return Fail("ReadPacketData PacketSize error (data={0})", packetSize);

            var sizeCheckByte = (byte)((1000000 / packetSize) & 0xFF);
            if ((er = packet.ReadByte(out b)) != null) return FailExt(er, "ReadPacketData SizeCheckByte read error");
            if (b != sizeCheckByte) return Fail("ReadPacketData SizeCheckByte error (data={0})", b);

            if ((er = packet.ReadByte(out b)) != null) return FailExt(er, "ReadPacketData StartCheckByte2 read error");
            if (b != StartCheckByte2) return Fail("ReadPacketData StartCheckByte2 error (data={0})", b);

            if ((er = packet.ReadByte(out b)) != null) return FailExt(er, "ReadPacketData EncryptionLevel read error");
            var encryptionLevel = (TaltatiaEncryptionLevel)b;
            // Unknown levels are rejected before any key or body is read.
            if (encryptionLevel != TaltatiaEncryptionLevel.Plain && encryptionLevel != TaltatiaEncryptionLevel.GZip && encryptionLevel != TaltatiaEncryptionLevel.SymmetricFast && encryptionLevel != TaltatiaEncryptionLevel.Symmetric && encryptionLevel != TaltatiaEncryptionLevel.Asymmetric)
                return Fail("ReadPacketData EncryptionLevel error (data={0})", b);

            if ((er = packet.ReadByte(out messageType)) != null) return FailExt(er, "ReadPacketData MessageType read error");

            if ((er = packet.ReadByte(out b)) != null) return FailExt(er, "ReadPacketData StartCheckByte3 read error");
            if (b != StartCheckByte3) return Fail("ReadPacketData StartCheckByte3 error (data={0})", b);

            if ((er = packet.ReadByte(out contractId)) != null) return FailExt(er, "ReadPacketData ContractId read error");
            if ((er = packet.ReadVarInt(out messageNumber)) != null) return FailExt(er, "ReadPacketData MessageNumber read error");

            var keySize = 0;
            if (encryptionLevel == TaltatiaEncryptionLevel.SymmetricFast || encryptionLevel == TaltatiaEncryptionLevel.Symmetric || encryptionLevel == TaltatiaEncryptionLevel.Asymmetric)
            {
                if ((er = packet.ReadVarInt(out keySize)) != null) return FailExt(er, "ReadPacketData KeySize read error");
                // Keyed levels must carry a key, so a zero or negative KeySize is rejected.
                if (keySize <= 0) return Fail("ReadPacketData KeySize read error (data={0})", keySize);
            }

            if ((er = packet.ReadVarInt(out var bodySize)) != null) return FailExt(er, "ReadPacketData BodySize read error");

            byte[]? encryptedKey = null;
            if (keySize > 0)
            {
                encryptedKey = TaltatiaByteArray.GetByteArrayExact(keySize);
                if ((er = packet.ReadBytes(encryptedKey, 0, keySize)) != null) return FailExt(er, "ReadPacketData Key read error");
            }

            if (bodySize > 0)
            {
                // Body bytes are copied straight into Data, leaving body.Offset untouched, so the
                // decrypt step reads its length VarInt from the start of the buffer.
                body = TaltatiaByteArray.GetTaltatiaByteArray(bodySize);
                if ((er = packet.ReadBytes(body.Data, 0, bodySize)) != null) return FailExt(er, "ReadPacketData Body read error");
            }

            // The check byte is computed with Offset at its slot, as in GetPacket. It is verified
            // before any decryption, so a damaged packet never reaches the cipher or the
            // decompressor.
            if ((er = packet.GetCheckByte(out var checkByte, -1)) != null) return FailExt(er, "ReadPacketData Checksum calc error");
            if ((er = packet.ReadByte(out b)) != null) return FailExt(er, "ReadPacketData Checksum read error");
            if (b != checkByte) return Fail("ReadPacketData Checksum error (data={0} chk={1})", b, checkByte);

            if ((er = packet.ReadByte(out b)) != null) return FailExt(er, "ReadPacketData EndCheckByte read error");
            if (b != EndCheckByte) return Fail("ReadPacketData EndCheckByte error (data={0})", b);

            if (bodySize > 0 && encryptionLevel != TaltatiaEncryptionLevel.Plain)
            {
                var doGZip = messageType != BaseNonGZipMessageType && messageType != TestNonGZipMessageType;
                if ((er = GetDecryptedBytes(body, encryptionLevel, doGZip, encryptedKey, out var decryptedBody)) != null) return FailExt(er, "GetPacket GetEncryptedBytes error");
                // The raw body is released only when a new buffer was produced. For Plain, or for
                // GZip without compression, body is returned as read.
                if (!ReferenceEquals(body, decryptedBody))
                {
                    TaltatiaByteArray.PutTaltatiaByteArray(body, true);
                    body = decryptedBody;
                }
            }

            TaltatiaByteArray.PutByteArray(encryptedKey);
            return null;
        }
        catch (Exception e)
        {
            contractId = 0;
            messageNumber = 0;
            messageType = 0;
            body = null;
            return Fail("ReadPacketData Error:\r\n{0}", e.ToString());
        }
    }

    /// <summary> Komprimovat a zasifrovat telo packetu podle urovne sifrovani </summary>
    /// <param name="plainBytes"> otevrene telo </param>
    /// <param name="encryptionLevel"> uroven sifrovani </param>
    /// <param name="doGZip"> komprimovat </param>
    /// <param name="publicId"> Unique ID prijemce pro asymetricke sifrovani </param>
    /// <param name="encryptedKey"> zasifrovany klic packetu </param>
    /// <param name="encryptedBytes"> zasifrovane telo </param>
    /// <returns> null nebo chyba </returns>
    public static string GetEncryptedBytes(TaltatiaByteArray plainBytes, TaltatiaEncryptionLevel encryptionLevel, bool doGZip, Guid publicId, out byte[] encryptedKey, out TaltatiaByteArray encryptedBytes)
    {
        encryptedBytes = plainBytes;
        encryptedKey = null;
        if (encryptionLevel != TaltatiaEncryptionLevel.Plain && encryptionLevel != TaltatiaEncryptionLevel.GZip && encryptionLevel != TaltatiaEncryptionLevel.SymmetricFast && encryptionLevel != TaltatiaEncryptionLevel.Symmetric && encryptionLevel != TaltatiaEncryptionLevel.Asymmetric)
            return Fail("GetEncryptedBytes invalid encryptionLevel={0}", (int)encryptionLevel);

        if (plainBytes == null) return null;
        if (encryptionLevel == TaltatiaEncryptionLevel.Plain) return null;

        try
        {
            string? er;
            // Compression runs before encryption, and GetDecryptedBytes undoes the two in reverse
            // order.
            if (doGZip)
            {
                if ((er = GZipCompress(encryptedBytes, out var compressedBytes)) != null) return FailExt(er, "GetEncryptedBytes GZip error");
                encryptedBytes = compressedBytes;
            }

            // The GZip level ends here: encryptedKey stays null, and the result is the compressed
            // buffer, or the caller's own buffer when doGZip is false.
            if (encryptionLevel == TaltatiaEncryptionLevel.GZip) return null;

            byte[] keyBytes;
            if (encryptionLevel == TaltatiaEncryptionLevel.SymmetricFast || encryptionLevel == TaltatiaEncryptionLevel.Symmetric)
            {
                keyBytes = GenerateSymmetricKey(AesKeyLength);
                // For the symmetric levels, a fresh random 256-bit key is made per packet and
                // wrapped with AesStaticKey through SymmetricCryptRounded. The receiver unwraps it
                // with the same static key, so both ends need an identical AesStaticKey.
                var aesEngine = GetSymmetricEncryptEngine(true, AesStaticKey);
                encryptedKey = SymmetricCryptRounded(aesEngine, keyBytes);
            }
            else
            {
                // For the Asymmetric level, the key comes from the per-publicId cache and is
                // RSA-encrypted for that id. The id must have been registered with
                // RegisterAsymmetricKey. Otherwise AsymmetricEncrypt throws, and the catch below
                // turns that into an error string.
                keyBytes = GenerateSymmetricKey(publicId, AesKeyLength);
                encryptedKey = AsymmetricEncrypt(publicId, keyBytes);
            }

            TaltatiaByteArray cryptedBytes;
            if (encryptionLevel == TaltatiaEncryptionLevel.SymmetricFast)
            {
                if ((er = SymmetricFastEncrypt(keyBytes, encryptedBytes, out cryptedBytes)) != null) return FailExt(er, "GetEncryptedBytes SymmetricCrypt error");
            }
            else if ((er = SymmetricEncrypt(keyBytes, encryptedBytes, out cryptedBytes)) != null) return FailExt(er, "GetEncryptedBytes SymmetricCrypt error");

            // Only the temporary compressed buffer is pooled. Without GZip, encryptedBytes is
            // still the caller's plainBytes and must not be released.
            if (doGZip)
                TaltatiaByteArray.PutTaltatiaByteArray(encryptedBytes, true);

            encryptedBytes = cryptedBytes;
            // keyBytes is always a private copy, since GenerateSymmetricKey(Guid) returns a copy,
            // so pooling it does not disturb the key cache.
            TaltatiaByteArray.PutByteArray(keyBytes);
            return null;
        }
        catch (Exception e)
        {
            encryptedBytes = null;
            encryptedKey = null;
            return Fail("GetEncryptedBytes invalid - encryptionError:\r\n{0}", e.ToString());
        }
    }

    /// <summary> Desifrovat a dekomprimovat telo packetu podle urovne sifrovani </summary>
    /// <param name="encryptedBytes"> zasifrovane telo </param>
    /// <param name="encryptionLevel"> uroven sifrovani </param>
    /// <param name="doGZip"> dekomprimovat </param>
    /// <param name="encryptedKey"> zasifrovany klic packetu </param>
    /// <param name="decryptedBytes"> otevrene telo </param>
    /// <returns> null nebo chyba </returns>
    public static string GetDecryptedBytes(TaltatiaByteArray encryptedBytes, TaltatiaEncryptionLevel encryptionLevel, bool doGZip, byte[] encryptedKey, out TaltatiaByteArray decryptedBytes)
    {
        decryptedBytes = encryptedBytes;
        if (encryptionLevel != TaltatiaEncryptionLevel.Plain && encryptionLevel != TaltatiaEncryptionLevel.GZip && encryptionLevel != TaltatiaEncryptionLevel.SymmetricFast && encryptionLevel != TaltatiaEncryptionLevel.Symmetric && encryptionLevel != TaltatiaEncryptionLevel.Asymmetric)
            return Fail("GetDecryptedBytes invalid encryptionLevel={0}", (int)encryptionLevel);

        if (encryptedBytes == null) return null;
        if (encryptionLevel == TaltatiaEncryptionLevel.Plain) return null;

        try
        {
            string? er;
            if (encryptionLevel == TaltatiaEncryptionLevel.SymmetricFast || encryptionLevel == TaltatiaEncryptionLevel.Symmetric || encryptionLevel == TaltatiaEncryptionLevel.Asymmetric)
            {
                // Keyed levels need the key that ReadPacketData read from the packet.
                if (encryptedKey == null) return Fail("GetDecryptedBytes invalid encryptedKey encryptionLevel={0}", (int)encryptionLevel);

                byte[] keyBytes;
                // Symmetric keys are unwrapped with AesStaticKey, which inverts GetEncryptedBytes.
                // Asymmetric keys are decrypted with this process's own private key from MyRSAx.
                if (encryptionLevel == TaltatiaEncryptionLevel.SymmetricFast || encryptionLevel == TaltatiaEncryptionLevel.Symmetric)
                    keyBytes = SymmetricCryptRounded(GetSymmetricEncryptEngine(false, AesStaticKey), encryptedKey);
                else
                    keyBytes = AsymmetricDecrypt(encryptedKey);

                TaltatiaByteArray plainBytes;
                if (encryptionLevel == TaltatiaEncryptionLevel.SymmetricFast)
                {
                    if ((er = SymmetricFastDecrypt(keyBytes, decryptedBytes, out plainBytes)) != null) return FailExt(er, "GetDecryptedBytes SymmetricFastDecrypt error");
                }
                else if ((er = SymmetricDecrypt(keyBytes, decryptedBytes, out plainBytes)) != null) return FailExt(er, "GetDecryptedBytes SymmetricDecrypt error");

                TaltatiaByteArray.PutByteArray(keyBytes);
                decryptedBytes = plainBytes;
            }

            if (doGZip)
            {
                if ((er = GZipDecompress(decryptedBytes, out var decompressedBytes)) != null) return FailExt(er, "GetDecryptedBytes GZip error");
                // The decrypted intermediate is pooled only for keyed levels, because for GZip it
                // is still the caller's buffer.
                if (encryptionLevel == TaltatiaEncryptionLevel.SymmetricFast || encryptionLevel == TaltatiaEncryptionLevel.Symmetric || encryptionLevel == TaltatiaEncryptionLevel.Asymmetric)
                    TaltatiaByteArray.PutTaltatiaByteArray(decryptedBytes, true);
                decryptedBytes = decompressedBytes;
            }

            return null;
        }
        catch (Exception e)
        {
            return Fail("GetDecryptedBytes invalid - decryptionError:\r\n{0}", e.ToString());
        }
    }

    #endregion Packet open / closw => out packet

    /// <summary>Pevna data pozadavku initial contractu.</summary>
    [TaltatiaStaticConstantOK]
    public static readonly byte[] InitialRequestContractData =
    {
        IntialRequestContractId, StartCheckByte1, StartCheckByte2, StartCheckByte3, // ContractId + StartCheckBytes == 4 B
        (byte)'I', (byte)'S', (byte)' ', (byte)'K', (byte)'A', (byte)'R', (byte)'A', (byte)'T', 0x00, 0x00, 0x00, // Neptat se, ale odpovedet
        EndCheckByte
    };

    /// <summary>Pevna data odpovedi initial contractu.</summary>
    [TaltatiaStaticConstantOK]
    public static readonly byte[] InitialResponseContractData =
    {
        IntialResponseContractId, StartCheckByte1, StartCheckByte2, StartCheckByte3, // ContractId + StartCheckBytes == 4 B
        (byte)'A', (byte)'C', (byte)'C', (byte)'E', (byte)'P', (byte)'T', (byte)'E', (byte)'D', 0x00, 0x00, 0x00, // ACCEPTED
        EndCheckByte
    };

    /// <summary>InitialContractSize sada kvuli rozsireni a kontrole </summary>
    /// <returns>InitialRequestContractData.Length</returns>
    [TaltatiaStaticConstantOK] public static readonly int ConstantInitialContractSize = InitialRequestContractData.Length;

    /// <summary>Konstantni klic, ale v kazdem packetu je vlozen custom paty klic. Tenhle klic je sirokoverejny (Naklonovatelny).</summary>
    /// <returns>static readonly byte[32]</returns>
    [TaltatiaStaticConstantOK]
    public static readonly byte[] AesStaticKey =
        Encoding.ASCII.GetBytes("SyviRo.Communication.Tcp.Shared.TaltatiaTcpShared".Substring(0, 32));

    /// <summary>Vynuceny bezpecny random generator</summary>
    /// <returns> static readonly bool </returns>
    [TaltatiaStaticConstantOK] public static readonly bool AesSecureRandomKey = true;

    /// <summary> Default Random </summary>
    [TaltatiaStaticConstantOK] private static readonly Lazy<SecureRandom> secureRandom = new();

    /// <summary> Random v kdykoliv volano </summary>
    [TaltatiaStaticConstantOK] private static readonly Lazy<Random> unsafeRandom = new();

    /// <summary> Cache clear countdown </summary>
    [TaltatiaStaticConstantOK] private static readonly Stopwatch randomSymmetricKeyClear = Stopwatch.StartNew();

    /// <summary> Cache </summary>
    [TaltatiaStaticConstantOK] private static readonly Dictionary<Guid, byte[]> randomSymmetricKey = [];

    /// <summary> Pocet pouziti klice pro publicId, po <see cref="RandomSymmetricKeyClearCount" /> se klic vyrobi znovu </summary>
    [TaltatiaStaticConstantOK] private static readonly Dictionary<Guid, int> randomSymmetricKeyCount = [];

    /// <summary>Symetricky klic pro publicId. Klic se cachuje a vyrobi se znovu po <see cref="RandomSymmetricKeyClearCount" /> pouzitich nebo po <see cref="RandomSymmetricKeyClearMilliseconds" />.
    /// <para>Klic se vzdy predava sifrovanou asymetrickou sifrou druhe strane, aby mohla desifrovat zpetne taky symetricky</para> </summary>
    /// <returns> byte[] SymmetricKey (kopie)</returns>
    public static byte[] GenerateSymmetricKey(Guid publicId, int keySizeInBits = 256)
    {
        byte[]? result = null;
        // One key is reused for a publicId across packets. This is what lets AsymmetricEncrypt
        // serve the RSA result from its cache instead of encrypting again.
        lock (randomSymmetricKey)
        {
            // Calls are counted per publicId. On the call where the count reaches
            // RandomSymmetricKeyClearCount (100), the cached key is dropped and the count restarts
            // at 0, so that call gets a new key.
            randomSymmetricKeyCount.TryGetValue(publicId, out var cnt);
            cnt += 1;
            if (cnt >= RandomSymmetricKeyClearCount) // clear cache po 100 pouzitich
            {
                cnt = 0;
                randomSymmetricKey.Remove(publicId);
            }
            randomSymmetricKeyCount[publicId] = cnt;

            // Independently of the counts, the keys for all ids are dropped every
            // RandomSymmetricKeyClearMilliseconds (10 s), and their arrays go back to the pool.
            if (randomSymmetricKeyClear.ElapsedMilliseconds >= RandomSymmetricKeyClearMilliseconds)
            {
                randomSymmetricKeyClear.Restart();
                foreach (var t in randomSymmetricKey.Values)
                    TaltatiaByteArray.PutByteArray(t);

                randomSymmetricKey.Clear();
                randomSymmetricKeyCount.Clear();
            }

            // Najit existujici nebo vyrobit a vlozit kompletni
            randomSymmetricKey.TryGetValue(publicId, out result);
            // The cache keeps its own copy, and a hit also returns a copy, so callers may pool
            // what they get without touching the cache.
            if (result == null)
            {
                result = GenerateSymmetricKey(keySizeInBits);
                var r = TaltatiaByteArray.GetByteArrayExact(result.Length);
                Buffer.BlockCopy(result, 0, r, 0, result.Length);
                lock (randomSymmetricKey)
                    randomSymmetricKey[publicId] = r; // new
            }
            else
            {
                var r = TaltatiaByteArray.GetByteArrayExact(result.Length);
                Buffer.BlockCopy(result, 0, r, 0, result.Length);
                result = r; // copy
            }
        }

        return result;
    }

    /// <summary> Novy nahodny symetricky klic </summary>
    /// <param name="keySizeInBits"> delka klice v bitech </param>
    /// <returns> byte[] SymmetricKey</returns>
    public static byte[] GenerateSymmetricKey(int keySizeInBits = 256)
    {
        // This allocates keySizeInBits / 8 bytes, so 256 gives 32. AesSecureRandomKey is set to
        // true, so SecureRandom is the source used.
        var result = TaltatiaByteArray.GetByteArrayExact(keySizeInBits / 8);
        if (AesSecureRandomKey)
            secureRandom.Value.NextBytes(result);
        else
            unsafeRandom.Value.NextBytes(result);
        return result;
    }

    /// <summary> Zamek pro RSA operace </summary>
    [TaltatiaStaticConstantOK] private static readonly Lock asymmetricLock = new();

    #region Symmetric crypting

    /// <summary> Vyrobit sifrovani pro konkretni klic </summary>
    /// <param name="forEncryption"> </param>
    /// <param name="keyBytes">  </param>
    /// <returns></returns>
    public static AesFastEngine GetSymmetricEncryptEngine(bool forEncryption, byte[] keyBytes)
    {
        var key = new KeyParameter(keyBytes);
        var aesEngine = new AesFastEngine();
        aesEngine.Init(forEncryption, key); // FastAesEngine
        return aesEngine;
    }

    /// <summary>Sifrovat rijndel (AES) klicem. Algoritmus %blockArrayLength nalevo pak %blockArrayLeft prazdne</summary>
    /// <param name="keyBytes">symetricky sifrovaci klic</param>
    /// <param name="plainBytes">zdrojy otevreny text</param>
    /// <param name="encryptedBytes">cilovy sifrovany text (na zacatku delka textu)</param>
    public static string SymmetricEncrypt(byte[] keyBytes, TaltatiaByteArray plainBytes, out TaltatiaByteArray encryptedBytes)
    {
        try
        {
            string? er;
            var blockArrayLength = 16;

            var textLength = plainBytes.Offset;

            // kdyz textLength % 16 != 0, tak se doplni uplnym blokem
            var encryptionLength = textLength / blockArrayLength * blockArrayLength;
            if (encryptionLength != textLength)
                encryptionLength += blockArrayLength;

            // The +5 is room reserved for the length VarInt written next.
            encryptedBytes = TaltatiaByteArray.GetTaltatiaByteArray(encryptionLength + 5);
            if ((er = encryptedBytes.WriteVarInt(textLength)) != null) return FailExt(er, "SymmetricEncrypt write length error");

            const int start = 0;
            var a = start;
            var aesEngine = GetSymmetricEncryptEngine(true, keyBytes);
            // Each block passes through the engine on its own, with no chaining between blocks, so
            // SymmetricDecrypt processes them one by one in the same order.
            while (a + blockArrayLength <= textLength)
            {
                aesEngine.ProcessBlock(plainBytes.Data, a, encryptedBytes.Data, encryptedBytes.Offset);
                a += blockArrayLength;
                encryptedBytes.Offset += blockArrayLength;
            }

            // zbytek
            if (a < textLength)
            {
                // The tail is copied into a scratch block and encrypted as a full 16 bytes. Only
                // textLength, stored in front, tells the reader how many decrypted bytes are real.
                var aLeft = textLength - a;
                var block = TaltatiaByteArray.GetByteArrayExact(blockArrayLength);
                Buffer.BlockCopy(plainBytes.Data, a, block, 0, aLeft);
                aesEngine.ProcessBlock(block, 0, encryptedBytes.Data, encryptedBytes.Offset);
                encryptedBytes.Offset += blockArrayLength;
                TaltatiaByteArray.PutByteArray(block);
            }

            return null;
        }
        catch (Exception e)
        {
            encryptedBytes = null;
            return Fail("SymmetricEncrypt error:\r\n{0}", e.ToString());
        }
    }

    /// <summary> Fast Encrypt </summary>
    /// <param name="keyBytes"> </param>
    /// <param name="plainBytes"> </param>
    /// <param name="encryptedBytes"> </param>
    /// <returns> </returns>
    public static string SymmetricFastEncrypt(byte[] keyBytes, TaltatiaByteArray plainBytes, out TaltatiaByteArray encryptedBytes)
    {
        try
        {
            string? er;
            var blockArrayLength = 16;
            var textLength = plainBytes.Offset;

            var aesBytesLength = textLength;
            int encryptionLength;
            // Bodies of at least AesFastStartBytes get exactly 512 AES bytes (32 whole blocks)
            // plus a byte-for-byte XOR tail, so the output is textLength bytes plus the VarInt.
            // Example: 1000 bytes gives 512 AES bytes and 488 XOR bytes, 1000 in total. Shorter
            // bodies are padded to whole blocks, as in SymmetricEncrypt.
            if (aesBytesLength >= AesFastStartBytes)
            {
                aesBytesLength = AesFastStartBytes;
                encryptionLength = textLength;
            }
            else
            {
                encryptionLength = aesBytesLength / blockArrayLength * blockArrayLength;
                if (encryptionLength != aesBytesLength) encryptionLength += blockArrayLength;
            }

            encryptedBytes = TaltatiaByteArray.GetTaltatiaByteArray(encryptionLength + 5);
            if ((er = encryptedBytes.WriteVarInt(textLength)) != null) return FailExt(er, "SymmetricFastEncrypt write length error");

            const int start = 0;
            var i = start;

            var aesEngine = GetSymmetricEncryptEngine(true, keyBytes);
            while (i + blockArrayLength <= aesBytesLength)
            {
                aesEngine.ProcessBlock(plainBytes.Data, i, encryptedBytes.Data, encryptedBytes.Offset);
                i += blockArrayLength;
                encryptedBytes.Offset += blockArrayLength;
            }

            // zbytek
            if (i < aesBytesLength)
            {
                var aLeft = aesBytesLength - i;
                var block = TaltatiaByteArray.GetByteArrayExact(blockArrayLength);
                Buffer.BlockCopy(plainBytes.Data, i, block, 0, aLeft);
                aesEngine.ProcessBlock(block, 0, encryptedBytes.Data, encryptedBytes.Offset);
                encryptedBytes.Offset += blockArrayLength;
                TaltatiaByteArray.PutByteArray(block);
            }

            // The XOR tail follows the AES part. Each byte becomes plain ^ previous output byte ^
            // Data[e] ^ (e & 0xFF). previous is seeded with 222, and e cycles from 0 to
            // aesBytesLength - 1. SymmetricFastDecrypt must use the same seed and the same index
            // sequence, or every tail byte decodes wrong.
            i = aesBytesLength;
            var e = 0;
            var previous = (byte)222;
            while (i < textLength)
            {
                var bPlain = plainBytes.Data[i];
                var bNew = bPlain;
                bNew ^= previous;
                // Data[e] counts from the start of the output buffer, so it includes the length
                // VarInt written first and not only AES ciphertext. SymmetricFastDecrypt indexes
                // its received buffer the same way, so the VarInt must sit at index 0 with the
                // same encoding on both sides. Because e stays below aesBytesLength and at least
                // that many bytes are already written, Data[e] is always earlier output and never
                // unwritten space.
                bNew ^= encryptedBytes.Data[e];
                bNew ^= (byte)(e & 0xFF);
                encryptedBytes.Data[encryptedBytes.Offset] = bNew;
                encryptedBytes.Offset++;
                previous = bNew;

                i++;
                e++;
                if (e >= aesBytesLength) e = 0;
            }
            return null;
        }
        catch (Exception e)
        {
            encryptedBytes = null;
            return Fail("SymmetricFastEncrypt error:\r\n{0}", e.ToString());
        }
    }

    /// <summary>Desifrovat rijndel (AES) klicem</summary>
    /// <param name="keyBytes">symetricky sifrovaci klic</param>
    /// <param name="encryptedBytes">zdrojy sifrovany text + pritomna delka pole</param>
    /// <param name="plainBytes">cilovy otevreny text o delce pred sifrovanim</param>
    public static string SymmetricDecrypt(byte[] keyBytes, TaltatiaByteArray encryptedBytes, out TaltatiaByteArray plainBytes)
    {
        try
        {
            string? er;
            var blockArrayLength = 16;

            plainBytes = null;
            // The length VarInt is read first. It sizes the output and says how many bytes of the
            // last block are kept.
            if ((er = encryptedBytes.ReadVarInt(out var textLength)) != null) return FailExt(er, "SymmetricDecrypt read length error");

            plainBytes = TaltatiaByteArray.GetTaltatiaByteArray(textLength);

            const int start = 0;
            var i = start;
            var aesEngine = GetSymmetricEncryptEngine(false, keyBytes);
            while (i + blockArrayLength <= textLength)
            {
                aesEngine.ProcessBlock(encryptedBytes.Data, encryptedBytes.Offset, plainBytes.Data, i);
                i += blockArrayLength;
                encryptedBytes.Offset += blockArrayLength;
            }
            // zbytek
            if (i < textLength)
            {
                var aLeft = textLength - i;
                var block = TaltatiaByteArray.GetByteArrayExact(blockArrayLength);
                aesEngine.ProcessBlock(encryptedBytes.Data, encryptedBytes.Offset, block, 0);
                Buffer.BlockCopy(block, 0, plainBytes.Data, i, aLeft);
                TaltatiaByteArray.PutByteArray(block);
            }

            return null;
        }
        catch (Exception e)
        {
            plainBytes = null;
            return Fail("SymmetricDecrypt error:\r\n{0}", e.ToString());
        }
    }

    /// <summary> Fats Decrypt </summary>
    /// <param name="keyBytes"> </param>
    /// <param name="encryptedBytes"> </param>
    /// <param name="plainBytes"> </param>
    /// <returns> </returns>
    public static string SymmetricFastDecrypt(byte[] keyBytes, TaltatiaByteArray encryptedBytes, out TaltatiaByteArray plainBytes)
    {
        try
        {
            string? er;
            var blockArrayLength = 16;

            plainBytes = null;
            if ((er = encryptedBytes.ReadVarInt(out var textLength)) != null) return FailExt(er, "SymmetricDecrypt read length error");

            plainBytes = TaltatiaByteArray.GetTaltatiaByteArray(textLength);

            var aesBytesLength = textLength;
            // This is the same split as on the encrypt side: at most 512 AES bytes, and the rest
            // is XOR tail.
            if (aesBytesLength >= AesFastStartBytes) aesBytesLength = AesFastStartBytes;

            const int start = 0;
            var i = start;

            var aesEngine = GetSymmetricEncryptEngine(false, keyBytes);
            while (i + blockArrayLength <= aesBytesLength)
            {
                aesEngine.ProcessBlock(encryptedBytes.Data, encryptedBytes.Offset, plainBytes.Data, i);
                i += blockArrayLength;
                encryptedBytes.Offset += blockArrayLength;
            }
            // zbytek
            if (i < aesBytesLength)
            {
                var aLeft = aesBytesLength - i;
                var block = TaltatiaByteArray.GetByteArrayExact(blockArrayLength);
                aesEngine.ProcessBlock(encryptedBytes.Data, encryptedBytes.Offset, block, 0);
                Buffer.BlockCopy(block, 0, plainBytes.Data, i, aLeft);
                TaltatiaByteArray.PutByteArray(block);
                // The partial block still takes 16 bytes of input, so Offset moves past it before
                // the XOR tail is read.
                encryptedBytes.Offset += blockArrayLength;
            }

            i = aesBytesLength;
            var e = 0;
            var previous = (byte)222;
            while (i < textLength)
            {
                // previous is the ciphertext byte here, matching the encrypt side, where previous
                // is the output byte. The XOR order does not matter, but the source of previous
                // does.
                var bEncrypted = encryptedBytes.Data[encryptedBytes.Offset];
                encryptedBytes.Offset++;
                var bPlain = bEncrypted;
                bPlain ^= (byte)(e & 0xFF);
                // This reads the received buffer from index 0, length VarInt included, mirroring
                // the encrypt side, so the VarInt must be at index 0 here as it was when
                // encrypting.
                bPlain ^= encryptedBytes.Data[e];
                bPlain ^= previous;
                plainBytes.Data[i] = bPlain;
                previous = bEncrypted;

                i++;
                e++;
                if (e >= aesBytesLength) e = 0;
            }

            return null;
        }
        catch (Exception e)
        {
            plainBytes = null;
            return Fail("SymmetricDecrypt error:\r\n{0}", e.ToString());
        }
    }

    /// <summary> Zasifrovat pole rijndelem AES po blocich 16 B. Vysledek ma stejnou delku jako sourceRoundedBytes</summary>
    /// <param name="aesEngine">predpripraveny AES engine</param>
    /// <param name="sourceRoundedBytes">pole bytu s delkou zaokrouhlenou na 16 B</param>
    public static byte[] SymmetricCryptRounded(AesFastEngine aesEngine, byte[] sourceRoundedBytes)
    {
        // The length must be a multiple of 16, or the last ProcessBlock call fails. The 32-byte
        // packet keys pass through as two blocks. Whether this encrypts or decrypts depends on how
        // the engine was initialised.
        var blockArrayLength = 16;
        var lenght = sourceRoundedBytes.Length;
        var cryptedBytes = TaltatiaByteArray.GetByteArrayExact(lenght);
        for (var i = 0; i < lenght; i += blockArrayLength)
            aesEngine.ProcessBlock(sourceRoundedBytes, i, cryptedBytes, i);

        return cryptedBytes;
    }

    #endregion Symmetric crypting

    #region Secure random

    /// <summary> Generovat nahodny par RSA1024: verejne parametry a privatni RSAx </summary>
    public static (RSAxParameters publicParameters, RSAx privateKey) getRSAxAsymmetricKeys()
    {
        // Every pair made here uses RsaAsymmetricKeyLength, 1024 bits.
        GenerateAsymmetricKeys(RsaAsymmetricKeyLength, out var publicParameters, out var privateParameters);
        var privateKey = new RSAx(privateParameters) {
            UseCRTForPublicDecryption = true,
        };
        return (publicParameters, privateKey);
    }

    /// <summary>Generovat nahodny par podpisovacich a desifrovacich RSA klicu</summary>
    /// <param name="keySizeInBits">Délka v bitech 2048 trvá dlouho</param>
    public static AsymmetricCipherKeyPair GenerateAsymmetricKeys(int keySizeInBits)
    {
        var rsaGen = new RsaKeyPairGenerator();
        rsaGen.Init(new KeyGenerationParameters(secureRandom.Value, keySizeInBits));
        return rsaGen.GenerateKeyPair();
    }

    /// <summary>Generovat nahodny par podpisovacich a desifrovacich RSA klicu</summary>
    /// <param name="keySizeInBits">Délka v bitech 2048 trvá dlouho</param>
    /// <param name="publicKey">Podpisovací klič A</param>
    /// <param name="privateKey">Desifrovací klíč B</param>
    public static void GenerateAsymmetricKeys(int keySizeInBits, out RSAxParameters publicKey, out RSAxParameters privateKey)
    {
        var keyPair = GenerateAsymmetricKeys(keySizeInBits);

        var publicKeyParam = (RsaKeyParameters)keyPair.Public;
        var privateKeyParam = (RsaPrivateCrtKeyParameters)keyPair.Private;

        // BouncyCastle's BigInteger.ToByteArray is signed big-endian, so an array can carry an
        // extra leading zero byte.
        publicKey = new RSAxParameters(publicKeyParam.Modulus.ToByteArray(), publicKeyParam.Exponent.ToByteArray(), keySizeInBits);

        privateKey = new RSAxParameters(
            privateKeyParam.Modulus.ToByteArray(), privateKeyParam.PublicExponent.ToByteArray(), privateKeyParam.Exponent.ToByteArray(),
            privateKeyParam.P.ToByteArray(), privateKeyParam.Q.ToByteArray(), privateKeyParam.DP.ToByteArray(), privateKeyParam.DQ.ToByteArray(), privateKeyParam.QInv.ToByteArray(),
            keySizeInBits
        );
    }

    /// <summary>Uložit veřejný klíč 1024 bit, pro sifrování</summary>
    /// <param name="publicId">Unikátní ID, z pozice odesilatele paketu</param>
    /// <param name="publicKey">Sifrovací klíč algoritmu generovaný publikem</param>
    public static void RegisterAsymmetricKey(Guid publicId, RSAxParameters publicKey)
    {
        var publicRsax = new RSAx(publicKey) {
            UseCRTForPublicDecryption = true,
        };

        lock (PublicRSAxs)
        {
            // The first key registered for an id stays. Later registrations for the same id are
            // ignored, even with a different key.
            if (PublicRSAxs.ContainsKey(publicId)) return;
            PublicRSAxs.Add(publicId, publicRsax);
        }
    }

    #endregion Secure random

    #region Asymmetric crypting

    /// <summary> Return an encrypted byte array RSAx</summary>
    /// <param name="publicRSAx"> public RSAx of the receiver </param>
    /// <param name="plainBytes"> Input bytes array </param>
    /// <param name="oeap"> Use OAEP padding </param>
    public static byte[] AsymmetricEncrypt(RSAx publicRSAx, byte[] plainBytes, bool oeap)
    {
        // The lock order is the key instance first, then asymmetricLock, the same order
        // AsymmetricDecrypt uses, so the two never wait on each other in reverse.
        lock (publicRSAx)
        {
            using var _ = asymmetricLock.EnterScope();
            return publicRSAx.Encrypt(plainBytes, oeap);
        }
    }

    /// <summary> Cache, clear countdown </summary>
    [TaltatiaStaticConstantOK] private static readonly Stopwatch asymmetricEncryptClear = Stopwatch.StartNew();

    /// <summary> Cache </summary>
    [TaltatiaStaticConstantOK]
    public static readonly Dictionary<Guid, KeyValuePair<string, byte[]>> asymmetricEncryptCache = [];

    /// <summary> Encrypt byre array with cached rasx from twin id </summary>
    /// <param name="plainBytes"> Bytes are seeding receiver </param>
    /// <param name="publicId"> Unique ID, from receiver position </param>
    public static byte[] AsymmetricEncrypt(Guid publicId, byte[] plainBytes)
    {
        RSAx? publicKey;
        // A publicId without a registered key raises an exception, and GetEncryptedBytes turns it
        // into an error string.
        lock (PublicRSAxs)
            if (!PublicRSAxs.TryGetValue(publicId, out publicKey))
                throw new ApplicationException($"RSAx key not found (id=[{publicId.ToString()}]).");

        // The cache holds one entry per publicId: the last plaintext as Base64 and its ciphertext.
        // It hits only when the same key is encrypted again, which key reuse in
        // GenerateSymmetricKey(Guid) makes common.
        var publicId64 = Convert.ToBase64String(plainBytes);
        byte[]? r = null;
        lock (asymmetricEncryptCache)
        {
            // Revize za 5m
            if (asymmetricEncryptClear.ElapsedMilliseconds >= AsymmetricEncryptClearMilliseconds)
            {
                // Every AsymmetricEncryptClearMilliseconds (5 min), the whole cache is dropped and
                // its arrays are pooled.
                asymmetricEncryptClear.Restart();
                foreach (var b in asymmetricEncryptCache.Values)
                    TaltatiaByteArray.PutByteArray(b.Value);

                asymmetricEncryptCache.Clear();
            }

            if (asymmetricEncryptCache.TryGetValue(publicId, out var v)) //64
                if (string.Equals(publicId64, v.Key, StringComparison.Ordinal)) //64
                    r = v.Value; //64
        }

        // Lookup and insert are separate lock sections, so two threads can both encrypt, and the
        // later write wins.
        if (r == null)
        {
            r = AsymmetricEncrypt(publicKey, plainBytes, RsaAsymmetricKeyOaep);
            Info("Encrypt {0}\r\n{1}\r\n{2}", RsaAsymmetricKeyOaep, r.ToBase64(), publicKey.ToString());
            // The cache keeps r2 and the caller gets r, and on a hit the caller gets a copy.
            // Either way the caller may pool its array, as GetPacket does with the key.
            var r2 = TaltatiaByteArray.GetByteArrayExact(r.Length);
            Buffer.BlockCopy(r, 0, r2, 0, r.Length);
            var publicId64v64 = new KeyValuePair<string, byte[]>(publicId64, r2); // 64
            lock (asymmetricEncryptCache)
                asymmetricEncryptCache[publicId] = publicId64v64; //64
        }
        else
        {
            var r2 = TaltatiaByteArray.GetByteArrayExact(r.Length);
            Buffer.BlockCopy(r, 0, r2, 0, r.Length);
            r = r2;
        }

        return r;
    }

    /// <summary> Cache, clear countdown </summary>
    [TaltatiaStaticConstantOK] private static readonly Stopwatch asymmetricDecryptClear = Stopwatch.StartNew();

    /// <summary> Cache </summary>
    [TaltatiaStaticConstantOK] private static readonly Dictionary<string, byte[]> asymmetricDecryptCache = [];

    /// <summary> Desifrovat tajny text privatnim klicem RSA s pouzitim OEAP padingu, </summary>
    /// <param name="oaep"> true - pouzit algoritmus OAEP, jinak NONE </param>
    /// <param name="privateRSAx"> privatni klic RSA B </param>
    /// <param name="encryptedBytes"> zasifrovane byty </param>
    /// <returns> byte[] plain bytes</returns>
    public static byte[] AsymmetricDecrypt(RSAx privateRSAx, byte[] encryptedBytes, bool oaep)
    {
        byte[]? plainBytes;
        // The cache is keyed by the Base64 of the ciphertext, so repeated wrapped keys from one
        // sender are decrypted once.
        var encryptedBytes64 = Convert.ToBase64String(encryptedBytes);
        lock (asymmetricDecryptCache)
        {
            // The cache is cleared when it reaches 5000 entries or after 20 s, whichever comes
            // first, and its arrays are pooled.
            if (asymmetricDecryptCache.Count >= AsymmetricDecryptClearItems || asymmetricDecryptClear.ElapsedMilliseconds >= AsymmetricDecryptClearMilliseconds)
            {
                asymmetricDecryptClear.Restart();
                foreach (var b in asymmetricDecryptCache.Values)
                    TaltatiaByteArray.PutByteArray(b);

                asymmetricDecryptCache.Clear();
            }

            asymmetricDecryptCache.TryGetValue(encryptedBytes64, out plainBytes);
        }

        if (plainBytes == null)
        {
            Info("Decrypt {0}\r\n{1}\r\n{2}", oaep, encryptedBytes.ToBase64(), privateRSAx.ToString());
            // This uses the same lock order as AsymmetricEncrypt: the instance, then
            // asymmetricLock.
            lock (privateRSAx)
            {
                lock (asymmetricLock)
                {
                    plainBytes = privateRSAx.Decrypt(encryptedBytes, oaep);
                }
            }

            // The cache and the caller get separate arrays, so the caller may pool its result.
            var b = TaltatiaByteArray.GetByteArrayExact(plainBytes.Length);
            Buffer.BlockCopy(plainBytes, 0, b, 0, plainBytes.Length);
            lock (asymmetricDecryptCache)
                asymmetricDecryptCache[encryptedBytes64] = b;
        }
        else
        {
            var b = TaltatiaByteArray.GetByteArrayExact(plainBytes.Length);
            Buffer.BlockCopy(plainBytes, 0, b, 0, plainBytes.Length);
            plainBytes = b;
        }

        return plainBytes;
    }

    /// <summary> Desifrovat vlastnim privatnim klicem <see cref="MyRSAx" /> </summary>
    /// <param name="encryptedBytes"> zasifrovane byty </param>
    /// <returns> byte[] plain bytes</returns>
    public static byte[] AsymmetricDecrypt(byte[] encryptedBytes)
    {
        // The first call generates the 1024-bit key pair through the Lazy. OAEP is always used
        // here, matching RsaAsymmetricKeyOaep on the encrypting side.
        lock (MyRSAx)
        {
            return AsymmetricDecrypt(MyRSAx.Value.privateKey, encryptedBytes, true);
        }
    }


    /// <summary>Vlastní Guid této instance</summary>
    [TaltatiaStaticConstantOK] public static readonly Guid MyGuid = Guid.NewGuid();

    /// <summary>Vlastní Guid v byte[] (16)</summary>
    /// <returns> CommunicationCore.Tcp.Shared.TaltatiaTcpShared.MyGuid.ToByteArray() </returns>
    [TaltatiaStaticConstantOK] public static readonly byte[] MyGuidBytes = MyGuid.ToByteArray();

    /// <summary>Seznam veřejných klíču</summary>
    /// <returns> Dictionary RSAx </returns>
    [TaltatiaStaticConstantOK] public static readonly Dictionary<Guid, RSAx> PublicRSAxs = [];

    /// <summary>Vlastní klíč RSA1024 se generuje až při prvním pouziti a cachuje se.</summary>
    /// <returns> lazy (verejne parametry, privatni RSAx) </returns>
    [TaltatiaStaticConstantOK] public static readonly Lazy<(RSAxParameters publicParameters, RSAx privateKey)> MyRSAx = new(getRSAxAsymmetricKeys);

    #endregion Asymmetric crypting

    #region GZip lib

    /// <summary> Bigger size </summary>
    /// <param name="s"> </param>
    /// <param name="leaveOpen"> </param>
    /// <returns></returns>
    public static DeflateStream GetFastCompressDeflateStream(Stream s, bool leaveOpen = false)
    {
        return new DeflateStream(s, CompressionLevel.Fastest, leaveOpen);
    }

    /// <summary> Bigger size </summary>
    /// <param name="s"> </param>
    /// <param name="leaveOpen"> </param>
    /// <returns></returns>
    public static GZipStream GetFastCompressGZipStream(Stream s, bool leaveOpen = false)
    {
        return new GZipStream(s, CompressionLevel.Fastest, leaveOpen);
    }

    /// <summary> Zip, predepsat velikost na zacatek (bez buffring) a komprimovat jako jeden stream </summary>
    /// <param name="decompressedBytes"> </param>
    /// <param name="compressedBytes"> </param>
    /// <returns> </returns>
    public static string GZipCompress(TaltatiaByteArray decompressedBytes, out TaltatiaByteArray compressedBytes)
    {
        string? er;
        try
        {
            compressedBytes = null;

            // An empty input becomes a single VarInt 0 with no deflate data. GZipDecompress then
            // allocates 0 bytes and skips the stream.
            if (decompressedBytes.Offset == 0)
            {
                compressedBytes = TaltatiaByteArray.GetTaltatiaByteArray(1);
                if ((er = compressedBytes.WriteVarInt(0)) != null) return FailExt(er, "GZipCompress length write error");
                return null;
            }

            var dataLength = decompressedBytes.Offset;
            var data = decompressedBytes.Data;

            // This sizes the fixed buffer for the first attempt: 5 % over the input plus 1024
            // bytes of slack, with RsaAsymmetricKeyLength used only as a number. Example: 10000
            // bytes gives 10500 + 1024 = 11524.
            var maximumLength = (int)(dataLength * 1.05M) + RsaAsymmetricKeyLength;

            compressedBytes = TaltatiaByteArray.GetTaltatiaByteArray(maximumLength);
            // The output format is a VarInt of the uncompressed length, then raw deflate data with
            // no GZip header.
            if ((er = compressedBytes.WriteVarInt(dataLength)) != null) return FailExt(er, "GZipCompress1 length write error");
            var offset = compressedBytes.Offset;

            var ok = false;
            // A MemoryStream over a fixed array cannot grow. If the compressed data does not fit,
            // the write throws NotSupportedException and the growable fallback below is used.
            using (var ms = new MemoryStream(compressedBytes.Data, offset, maximumLength - offset))
            {
                var ds = GetFastCompressDeflateStream(ms, true);
                try
                {
                    try
                    {
                        ds.Write(data, 0, dataLength);
                        ds.Flush();
                        ds.Close();
                        // Position is read only after Close, which flushes the final deflate
                        // block. It counts from the stream's start, so adding offset gives the end
                        // position in Data.
                        compressedBytes.Offset = offset + (int)ms.Position;
                        ok = true;
                    }
                    catch (NotSupportedException e) // fallback for chyba 1
                    {
                        var mess = $"GZipCompress1 write error - {e.Message}\r\ndecompressed={dataLength} compressedMaximum={maximumLength} compressedOffset={offset}";
                        Fail(mess);
                    }
                }
                finally
                {
                    try
                    {
                        ds.Dispose();
                    }
                    catch (NotSupportedException)
                    {
                        // Dispose can also flush pending output and overflow the fixed array,
                        // which sends the data to the fallback as well.
                        ok = false;
                    }
                }
            }

            // In the fallback, data is compressed into a growable stream at the default level,
            // then copied with 100 bytes of spare room. The output layout is the same as the first
            // attempt.
            if (!ok)
            {
                byte[] cb;
                using (var ms = new MemoryStream())
                {
                    using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
                    {
                        ds.Write(data, 0, dataLength);
                        ds.Flush();
                        ds.Close();
                        cb = ms.ToArray();
                        ms.Close(); // potrat
                    }
                }

                maximumLength = cb.Length + 100;
                compressedBytes = TaltatiaByteArray.GetTaltatiaByteArray(maximumLength);
                if ((er = compressedBytes.WriteVarInt(dataLength)) != null) return FailExt(er, "GZipCompress2 length write error");
                if ((er = compressedBytes.WriteBytes(cb)) != null) return FailExt(er, "GZipCompress2 data write error");
            }

            return null;
        }
        catch (Exception e)
        {
            compressedBytes = null;
            return Fail("GZipCompress3 error:\r\n{0}", e.ToString());
        }
    }

    /// <summary> Zip, precist velikost ze zacatku (bez buffring) a dekomprimovat jako jeden stream </summary>
    /// <param name="compressedBytes"> </param>
    /// <param name="decompressedBytes"> </param>
    /// <returns> </returns>
    public static string GZipDecompress(TaltatiaByteArray compressedBytes, out TaltatiaByteArray decompressedBytes)
    {
        string? er;
        try
        {
            decompressedBytes = null;

            if ((er = compressedBytes.ReadVarInt(out var dataLength)) != null) return FailExt(er, "GZipDecompress length read error");
            // The stored length sizes the output exactly, and any data in the stream beyond it is
            // never read.
            decompressedBytes = TaltatiaByteArray.GetTaltatiaByteArray(dataLength);

            if (dataLength > 0)
            {
                // The stream spans from Offset to LengthLimit, so LengthLimit must mark the end of
                // the compressed data.
                using (var ms = new MemoryStream(compressedBytes.Data, compressedBytes.Offset, compressedBytes.LengthLimit - compressedBytes.Offset, false))
                {
                    using (var ds = new DeflateStream(ms, CompressionMode.Decompress, true))
                    {
                        // One read returning 0 is tolerated. A second one ends the loop, and the
                        // length check below reports the shortfall.
                        var wait = true;
                        do
                        {
                            // Asking only for the remaining dataLength keeps reads inside the
                            // allocated buffer.
                            var r = ds.Read(decompressedBytes.Data, decompressedBytes.Offset, dataLength);
                            if (r <= 0)
                            {
                                if (!wait) break;
                                wait = false;
                            }

                            decompressedBytes.Offset += r;
                            dataLength -= r;
                        } while (dataLength > 0);

                        ds.Close();
                        ms.Close(); // potrat
                    }
                }

                if (dataLength != 0) return Fail("GZipDecompress length error missing={0}", dataLength);

                // The result is rewound: LengthLimit holds the length and Offset is 0, ready for
                // reading.
                decompressedBytes.LengthLimit = decompressedBytes.Offset;
                decompressedBytes.Offset = 0;
            }

            return null;
        }
        catch (Exception e)
        {
            decompressedBytes = null;
            return Fail("GZipDecompress error:\r\n{0}", e.ToString());
        }
    }

    #endregion GZip lib
}
