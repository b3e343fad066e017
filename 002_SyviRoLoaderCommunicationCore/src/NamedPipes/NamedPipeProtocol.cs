/*
 * Holds the shared constants of a named-pipe message protocol: a version number, a payload size
 * cap and string message-type tags. Five operations come as paired REQUEST and RESPONSE tags.
 * HELLO, DISCONNECT, HEARTBEAT and CANCEL_REQUEST have no response counterpart here.
 */
namespace SyviRo.Loader.CommunicationCore.NamedPipes;

public static class NamedPipeProtocol
{
    public const int CurrentVersion = 1;
    /// <summary>
    /// 1024 × 1024 × 32 = 33,554,432 bytes, which is 32 MiB.
    /// </summary>
    public const int MaxPayloadBytes = 1024 * 1024 * 32;

    public const string MessageTypeHello = "HELLO";
    public const string MessageTypeStartNonvisualRequest = "START_NONVISUAL_REQUEST";
    public const string MessageTypeStartNonvisualResponse = "START_NONVISUAL_RESPONSE";
    public const string MessageTypeCommRequest = "COMM_REQUEST";
    public const string MessageTypeCommResponse = "COMM_RESPONSE";
    public const string MessageTypeDownloadFileRequest = "DOWNLOAD_FILE_REQUEST";
    public const string MessageTypeDownloadFileResponse = "DOWNLOAD_FILE_RESPONSE";
    public const string MessageTypeStartFileSyncRequest = "START_FILE_SYNC_REQUEST";
    public const string MessageTypeStartFileSyncResponse = "START_FILE_SYNC_RESPONSE";
    public const string MessageTypeFileSyncProgressRequest = "FILE_SYNC_PROGRESS_REQUEST";
    public const string MessageTypeFileSyncProgressResponse = "FILE_SYNC_PROGRESS_RESPONSE";
    public const string MessageTypeDisconnect = "DISCONNECT";
    public const string MessageTypeHeartbeat = "HEARTBEAT";
    public const string MessageTypeCancelRequest = "CANCEL_REQUEST";
}
