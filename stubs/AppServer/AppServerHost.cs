// Stand-in for the application server host, which is not in this repo. It does the host's part
// of the loader contract and no more: it creates LoaderCommunicationTcpServer, points its file
// folders at one folder of client files, and listens for the loader contract on this machine
// (TCP, and HTTP for addresses with a uri). Everything the loaders get is answered by the
// project's own LoaderCommunicationTcpServer.
//
// Folder layout (as the server reads it):
//   Client/SyviRo.Client.Window.dll and the other client files (ClientChecksum.md5 is built there)
//   VisLoader/SyviRo.Loader.Visual.dll
//   Communication/SyviRo.Loader.CommunicationCore.dll
//   LoaderVersions.xml, WinLoader/, CommunicationService/, dotnet/, NetRuntime.xml (the server's
//   base program folder, handed over as the domain setting TALTATIA_DLL_BASE_PATH)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace AppServer
{
    public sealed class AppServerHost : IDisposable
    {
        private readonly HostedLoaderServer server;
        private HttpListener httpListener;

        public string Host { get; }
        public int Port { get; }
        public int HttpPort { get; }
        public TaltatiaEncryptionLevel Encryption { get; }

        public AppServerHost(string host, int port, string filesFolder, string dataFolder, TaltatiaEncryptionLevel encryption, int httpPort = 0)
        {
            if (!string.Equals(host, "127.0.0.1", StringComparison.Ordinal) && !string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The stand-in listens on this machine only (127.0.0.1 or localhost).", nameof(host));
            Host = host;
            Port = port;
            HttpPort = httpPort;
            Encryption = encryption;
            filesFolder = Path.GetFullPath(filesFolder);
            dataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(dataFolder);
            // The base program folder of the server is a domain setting of the host.
            TaltatiaAppDomain.CurrentDomain.SetData("TALTATIA_DLL_BASE_PATH", filesFolder);
            server = new HostedLoaderServer(filesFolder, dataFolder);
        }

        public void Start()
        {
            server.StartListen(new List<CommunicationConfiguration>
            {
                new CommunicationConfiguration { Host = Host, Port = Port, Encryption = Encryption }
            });
            if (HttpPort > 0)
            {
                httpListener = new HttpListener();
                httpListener.Prefixes.Add($"http://{Host}:{HttpPort}/");
                httpListener.Start();
                new Thread(httpLoop) { IsBackground = true, Name = "AppServer http" }.Start();
            }
        }

        /// <summary>
        /// POST /wpf_loader: the body of a loader contract request (method id, then its data) is
        /// handed to the contract's own session item, as the TCP listener does; its reply body is
        /// the response.
        /// </summary>
        private void httpLoop()
        {
            var contract = new TaltatiaTcpListenerContractLoader(server);
            while (httpListener?.IsListening == true)
            {
                HttpListenerContext context;
                try
                {
                    context = httpListener.GetContext();
                }
                catch (Exception)
                {
                    break;
                }

                try
                {
                    if (context.Request.HttpMethod != "POST" || context.Request.Url?.AbsolutePath != "/wpf_loader")
                        throw new InvalidOperationException("Unknown route " + context.Request.Url?.AbsolutePath);
                    using var ms = new MemoryStream();
                    context.Request.InputStream.CopyTo(ms);
                    var body = TaltatiaByteArray.GetTaltatiaByteArray(ms.ToArray(), -1, false);
                    string er;
                    if ((er = body.ReadVarInt(out var method)) != null)
                        throw new InvalidOperationException(er);
                    // 102 (disconnect) travels as message type 4, every other method as a request.
                    var messageType = method == 102 ? (byte)4 : TaltatiaTcpMessageType.Request;
                    var item = contract.GetContractItem(Guid.NewGuid());
                    item.OnDataReceived(null, 1, ref messageType, body, TaltatiaEncryptionLevel.Plain, method, out var responseBody);
                    context.Response.ContentType = "application/octet-stream";
                    if (responseBody != null)
                        context.Response.OutputStream.Write(responseBody.Data, 0, responseBody.Offset);
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 400;
                    var text = System.Text.Encoding.UTF8.GetBytes(ex.Message);
                    context.Response.OutputStream.Write(text, 0, text.Length);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        public void Dispose()
        {
            try
            {
                httpListener?.Close();
            }
            catch (ObjectDisposedException)
            {
            }
            httpListener = null;
            server.Dispose();
        }

        /// <summary>
        /// The host's configuration of the server: its program folders are the served folder, its
        /// gzip caches the data folder (the defaults are ProgramFiles and CommonApplicationData of
        /// a Windows server).
        /// </summary>
        private sealed class HostedLoaderServer : LoaderCommunicationTcpServer
        {
            private readonly string files;
            private readonly string data;

            public HostedLoaderServer(string files, string data)
            {
                this.files = files;
                this.data = data;
            }

            private string cache(string folder, string name)
            {
                var path = Path.Combine(data, folder, name + ".gzip");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                return path;
            }

            private string existing(string folder, string fileName)
            {
                var path = Path.Combine(files, folder, fileName);
                return File.Exists(path) ? path : "";
            }

            protected override string GetPublishedClientProgramRoot() => Path.Combine(files, "Client");
            protected override string getVisLoaderFilePathName() => existing("VisLoader", "SyviRo.Loader.Visual.dll");
            protected override string getCommunicationPathName() => existing("Communication", "SyviRo.Loader.CommunicationCore.dll");
            protected override string getGzipFilePathName(string filePathName) => cache("VisLoader", Path.GetFileName(filePathName));
            protected override string getCommGzipFilePathName(string filePathName) => cache("Communication", Path.GetFileName(filePathName));
            protected override string getCommunicationServiceGzipFilePathName(string filePathName) => cache("CommunicationService", Path.GetFileName(filePathName));
            protected override string getClientGzipFilePathName(string fileRelativePath) => cache("Client", fileRelativePath);
            protected override string getWinLoaderGzipFilePathName(string runtimeLabel, string filePathName) => cache(Path.Combine("Loader", runtimeLabel ?? ""), Path.GetFileName(filePathName));
            protected override string getWinLoaderManifestGzipFilePathName(string runtimeLabel, string relativePath) => cache(Path.Combine("Loader", runtimeLabel ?? "", "ManifestCache"), relativePath.Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
