/*
 * Implements ITaltatiaEndpoint over HTTP POST, together with a small base class that keeps a
 * locked FIFO of alive payloads. TaltatiaHttpClient.Connect only records the base Uri. Each
 * SendWithResponse appends a path chosen by the contract id and posts the body as octet-stream
 * through one static HttpClient. It then blocks until the whole response body is in memory. Errors
 * surface as exceptions rather than through the returned string, and the response message type is
 * reported as 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using SyviRo.Loader.CommunicationCore.Utils;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using SyviRo.Loader.CommunicationCore.LoaderCore;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SyviRo.Loader.CommunicationCore.Tcp.Client
{
  /// <summary>
  /// Generic inherited client.
  /// </summary>
  public class TaltatiaBaseClient
  {
    /// <summary>
    /// Get is alive data to send to the other part.
    /// </summary>
    /// <returns>Returns data byte array or null if none.</returns>
    public TaltatiaByteArray GetAliveToSendData()
    {
      // Returns the oldest queued payload, or null when the queue is empty. The dequeue runs under
      // the same lock as PutAliveToSendData, so producers and the consumer never touch the queue
      // at the same time.
      TaltatiaByteArray ret = null;
      lock (aliveToSendData)
      {
        if (aliveToSendData.Count > 0)
          ret = aliveToSendData.Dequeue();
      }
      return ret;
    }

    /// <summary>
    /// Push is alive data byte array queue. This
    /// will be gotten in the next GetAliveToSendData call.
    /// </summary>
    /// <param name="aliveBody"></param>
    public void PutAliveToSendData(TaltatiaByteArray aliveBody)
    {
      // Locking on the queue itself pairs with GetAliveToSendData. A null payload is accepted and
      // is later returned just as an empty queue would be.
      lock (aliveToSendData)
        aliveToSendData.Enqueue(aliveBody);
    }

    /// <summary>
    /// FIFO of payloads waiting to be sent; it is private to this base class, so subclasses reach
    /// it only through the two methods above.
    /// </summary>
    private Queue<TaltatiaByteArray> aliveToSendData = [];
  }

  public class TaltatiaHttpClient : TaltatiaBaseClient, ITaltatiaEndpoint
  {
    /// <summary>
    /// One HttpClient instance is shared by every TaltatiaHttpClient, so all of them send through
    /// the same client rather than one per request.
    /// </summary>
    [TaltatiaStaticConstantOK]
    private static readonly HttpClient sharedHttpClient = new HttpClient();
    private Uri uri;

    public event TaltatiaTcpClient.ReconnectingDelegate Reconnecting;
    public event TaltatiaTcpClient.ReconnectedDelegate Reconnected;
    public event TaltatiaTcpClient.WaitingForResponseDelegate WaitingForResponse;
    public event TaltatiaTcpClient.WorkingResponseDelegate WorkingResponse;
    public event TaltatiaTcpClient.AliveReceivedDelegate AliveReceived;
    public event TaltatiaTcpClient.PacketReceivedDelegate PacketReceived;
    public event TaltatiaTcpClient.PacketReceivedDataDelegate PacketReceivedData;
    public event TaltatiaTcpClient.PacketSendDataDelegate PacketSendData;
    public event TaltatiaTcpClient.PacketSendDelegate PacketSend;
    public event TaltatiaTcpClient.ApplicationTerminatedDelegate ApplicationTerminated;



    /// <summary>
    /// Reported as connected unconditionally, since no connection is held between requests; each
    /// send makes its own HTTP exchange.
    /// </summary>
    public bool IsConnected => true;

    public void ClearEvents()
    {
      Reconnecting = null;
      Reconnected = null;
      WaitingForResponse = null;
      WorkingResponse = null;
      AliveReceived = null;
      PacketReceived = null;
      PacketReceivedData = null;
      PacketSendData = null;
      PacketSend = null;
      ApplicationTerminated = null;
    }

    public void Connect(Uri uri, byte[] bytes)
    {
      // Only the base Uri is kept, and no network activity happens until SendWithResponse.
      this.uri = uri;
    }

    public ServerAddress GetServerAddress()
    {
      return new ServerAddress() { Uri = uri };
    }

    [SuppressMessage("Reliability", "CA2000: Messaggi Dispose appropriati", Justification = "<Attesa>")]
    public string? SendWithResponse(byte contractId, TaltatiaByteArray requestBody, byte requestMessageType, out TaltatiaByteArray responseBody, out byte responseMessageType)
    {
      // Ensures exactly one slash between the base Uri and the contract path: a base whose path is
      // /api yields /api/wpf_loader, and a base that already ends in / gets no second slash.
      var u = uri.AbsoluteUri;
      if (!u.EndsWith("/", StringComparison.Ordinal))
        u += "/";
      // Only the loader and application-server contracts map to a path; any other id throws before
      // a request is built.
      switch (contractId)
      {
        case TaltatiaTcpShared.LoaderContractId:
          u += "wpf_loader";
          break;
        case TaltatiaTcpShared.ApplicationServerContractId:
          u += "wpf_app";
          break;
        default:
          throw new NotImplementedException($"Contract {contractId} is unknown.");
      }
      using (var httpRequest = new HttpRequestMessage(HttpMethod.Post, u))
      {
        httpRequest.Content = new ByteArrayContent(requestBody.Data);
        httpRequest.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
        httpRequest.Headers.UserAgent.ParseAdd("Taltatia.Wpf/1");
        // Blocks the calling thread until the full response has been read.
        var bytes = SendRequestAndReadResponseSynchronously(httpRequest);
        // The body is wrapped as-is, and responseMessageType is fixed at 0. Null is returned as
        // the success value, so failures reach the caller only as exceptions from the send or the
        // status check.
        responseBody = new TaltatiaByteArray(bytes, -1, false);
        responseMessageType = 0;
        return null;
      }
    }

    [SuppressMessage("Reliability", "CA2000: Chiamare Dispose in tutti i percorsi eccezione", Justification = "<Attesa>")]
    private byte[] SendRequestAndReadResponseSynchronously(HttpRequestMessage request)
    {
      // ResponseHeadersRead makes Send return once the headers arrive, so the body is read from
      // contentStream rather than buffered by HttpClient first.
      using (var response = sharedHttpClient.Send(request, HttpCompletionOption.ResponseHeadersRead))
      {
        using (var contentStream = response.Content.ReadAsStream())
        {
          using (var ms = new MemoryStream())
          {
            // A non-success status throws HttpRequestException here, before any body bytes are
            // copied; the using blocks dispose the stream and the response on the way out.
            response.EnsureSuccessStatusCode();

            // The whole body is copied into memory, so the returned array's length equals the
            // response body length.
            contentStream.CopyTo(ms);
            return ms.ToArray();
          }
        }
      }
    }
  }
}
