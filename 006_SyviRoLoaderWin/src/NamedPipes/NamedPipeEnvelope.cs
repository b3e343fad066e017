/*
 * A generic wrapper carries the protocol version, message type, ids, timestamp, payload and error
 * for every pipe message.
 */
using System;
using System.Text.Json;
using SyviRo.Loader.Win.Utils;

namespace SyviRo.Loader.Win.NamedPipes;

public sealed class NamedPipeEnvelope<TPayload>
{
    public Int32 ProtocolVersion{get;set;}=1;
    public String MessageType{get;set;}
    public String RequestId{get;set;}
    public String SessionId{get;set;}
    public String TimestampUtc{get;set;}
    public TPayload Payload{get;set;}
    public NamedPipeError Error{get;set;}

    /// <summary>
    /// Sets RequestId to a fresh hyphenated GUID and TimestampUtc to the current UTC time in
    /// round-trip ISO 8601 form. Error stays null, so WinJson leaves it out.
    /// </summary>
    public static NamedPipeEnvelope<TPayload> Create(String messageType,String sessionId,TPayload payload)
    {
        return new NamedPipeEnvelope<TPayload>
        {
            ProtocolVersion=1,
            MessageType=messageType,
            RequestId=Guid.NewGuid().ToString("D"),
            SessionId=sessionId,
            TimestampUtc=DateTime.UtcNow.ToString("o"),
            Payload=payload
        };
    }
}
