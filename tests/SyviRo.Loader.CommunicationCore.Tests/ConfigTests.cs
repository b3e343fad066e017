using SyviRo.Loader.CommunicationCore.LoaderCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using SyviRo.Loader.CommunicationCore.Utils;

namespace SyviRo.Loader.CommunicationCore.Tests;

/// <summary> Server addresses and Loader.xml, the service config, the proxy in the connection tag. </summary>
public sealed class ConfigTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("cc-config-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private TaltatiaClientConnectionsConfiguration LoaderXml()
    {
        var path = Path.Combine(dir, "Loader.xml");
        File.WriteAllText(path, """
            <configuration>
              <AppServerList alias="prod" default="true">
                <AppServer host="app1.lan" port="5001"/>
                <AppServer host="app2.lan"/>
              </AppServerList>
              <AppServerList alias="web">
                <AppServer uri="https://web.lan/loader/"/>
              </AppServerList>
            </configuration>
            """);
        return new TaltatiaClientConnectionsConfiguration(path);
    }

    [Fact]
    public void LoaderXmlAndDefaultServers()
    {
        var kcc = LoaderXml();
        Assert.Equal(new[] { "[app1.lan]:5001 ", "[app2.lan]:4466 ", "[]:0 https://web.lan/loader/" }, kcc.AppServers.Select(a => a.ToString()));
        var defaults = new List<ServerAddress>();
        ServerAddress.GetDefaultServers(kcc, defaults);
        Assert.Equal(new[] { "app1.lan", "app2.lan" }, defaults.Select(a => a.Host));
        Assert.Empty(new TaltatiaClientConnectionsConfiguration(Path.Combine(dir, "missing.xml")).AppServers);
    }

    [Theory]
    [InlineData("/host1.lan:5000@prod", "[host1.lan]:5000 |[app1.lan]:5001 |[app2.lan]:4466 ")]
    [InlineData("#SA=web;", "[]:0 https://web.lan/loader/")]
    [InlineData("x #SA_BEGIN;srv.lan@localhost:6000#SA_END; y", "[srv.lan]:4466 |[localhost]:6000 ")]
    [InlineData("http://h.lan:81/", "[]:0 http://h.lan:81/")]
    [InlineData("#UNWRAPPED;", "")]
    public void GetServers(string addresses, string expected)
    {
        var servers = new List<ServerAddress>();
        ServerAddress.GetServers(addresses, LoaderXml(), servers);
        Assert.Equal(expected, string.Join("|", servers.Select(s => s.ToString())));
    }

    [Fact]
    public void CommunicationServiceConfigReadsValuesAndKeepsDefaults()
    {
        var path = Path.Combine(dir, "CommunicationService.xml");
        Assert.True(CommunicationServiceConfig.TryEnsureDefaultConfigFileExists(path));
        var defaults = CommunicationServiceConfig.Load(path);
        Assert.Equal(TimeSpan.FromMinutes(20), defaults.BackgroundPollInterval);
        Assert.Equal(5, defaults.MaxServerCount);

        File.WriteAllText(path, """
            <ServiceJobList>
              <ServiceJob jobInterval="60000" MaxServerCount="0"><RetentionDays>7</RetentionDays><ShareToFolder>\\srv\share</ShareToFolder></ServiceJob>
              <ServiceJob default="true" HeartbeatIntervalSeconds="0" HeartbeatIntervalMilliseconds="1500" loaderFoldersCount="4" DiskFreeThresholdGb="0"/>
            </ServiceJobList>
            """);
        var config = CommunicationServiceConfig.Load(path);
        Assert.Equal(TimeSpan.FromMilliseconds(1500), config.HeartbeatInterval);
        Assert.Equal(4, config.MaxLoaderVersionsPerRuntime);
        Assert.Equal(0, config.DiskFreeThresholdGb);
        Assert.Equal(30, config.RetentionDays); // the other ServiceJob is not read
        Assert.Equal(string.Empty, config.ShareToFolder);

        File.WriteAllText(path, "<broken");
        Assert.Equal(TimeSpan.FromMinutes(10), CommunicationServiceConfig.Load(path).ProxyBackgroundPollInterval);
    }

    [Fact]
    public void ProxyInfoTravelsInTheConnectionTag()
    {
        var tag = ProxyInfo.AppendToConnectionTag("#SKIN=Dark;", new ProxyInfo { Host = "proxy.lan", Port = 8080 });
        var proxy = ProxyInfo.FromConnectionTag(tag);
        Assert.Equal("proxy.lan:8080", proxy.ToString());
        Assert.Equal("#SKIN=Dark;", ProxyInfo.RemoveFromConnectionTag(tag));
        Assert.Equal("#SKIN=Dark;", ProxyInfo.AppendToConnectionTag("#SKIN=Dark;", new ProxyInfo { Host = "proxy.lan", Port = 0 }));
        Assert.Null(ProxyInfo.FromConnectionTag("#PROXY_HOST=p;#PROXY_PORT=x;"));

        var bytes = TaltatiaByteArray.GetTaltatiaByteArray();
        Assert.Null(bytes.WriteTaltatiaByteArraySerializable(proxy));
        bytes.LengthLimit = bytes.Offset;
        bytes.Offset = 0;
        Assert.Null(bytes.ReadTaltatiaByteArraySerializable(out ProxyInfo read));
        Assert.Equal("proxy.lan:8080", read.ToString());
    }
}
