/*
 * These are the payload and error types carried inside NamedPipeEnvelope for starting a nonvisual
 * session, disconnecting, heartbeats and error reports.
 */
using System;

namespace SyviRo.Loader.Win.NamedPipes;

public sealed class StartNonvisualRequestPayload
{
    public String[] Args{get;set;}
    public String ClientType{get;set;}
    public String RuntimeVersion{get;set;}
}

public sealed class StartNonvisualResponsePayload
{
    public String SessionId{get;set;}
    /// <summary>
    /// These members are typed Object so that any JSON shape is accepted, and System.Text.Json
    /// reads them as JsonElement. The *Json properties below turn them back into JSON text, and
    /// null stays null.
    /// </summary>
    public Object ServerAddress{get;set;}
    public String VisualLoaderPath{get;set;}
    public Boolean RequiresWinLoaderSwitch{get;set;}
    public String WinLoaderPath{get;set;}
    public Object ClientInfoRequest{get;set;}
    public Object ClientInfoResponse{get;set;}
    public String CommLoaderVersion{get;set;}
    public String ServerRuntime{get;set;}
    public String Status{get;set;}
    public String Message{get;set;}

    public String ServerAddressJson=>WinJson.SerializeRaw(ServerAddress);
    public String ClientInfoRequestJson=>WinJson.SerializeRaw(ClientInfoRequest);
    public String ClientInfoResponseJson=>WinJson.SerializeRaw(ClientInfoResponse);
}

public sealed class DisconnectPayload
{
    public String Reason{get;set;}
}

public sealed class HeartbeatPayload
{
    public String Status{get;set;}
}

public sealed class NamedPipeError
{
    public String ErrorCode{get;set;}
    public String Message{get;set;}
    public String StackTrace{get;set;}
}
