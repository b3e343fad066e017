/*
 * Unit-tests the checks and helpers the pipe jobs rely on, with no service or pipe running: the
 * download-path and session-owner guards, the usage.csv line format and store, and the priority
 * order and preemption of the download queue. The queue tests use reset events to hold one item
 * running while others are enqueued, so the order they run in is fixed by priority and not by
 * timing.
 */
using System.Collections.Concurrent;
using SyviRo.Loader.CommunicationService;
using Xunit;

namespace SyviRo.Loader.CommunicationService.Tests;

/// <summary>
/// The rules the pipe jobs rest on: download path validation, session ownership, usage.csv and
/// the download queue.
/// </summary>
public class RulesTests
{
    /// <summary>
    /// "/data/client2" starts with the root's text but is a different folder, so the match must end
    /// at a folder boundary. The "../" segments are resolved before the check, and a target in a
    /// sibling version folder fails the base-folder check. An empty base folder is refused.
    /// </summary>
    [Theory]
    [InlineData("/data/client/1.0", "/data/client/1.0/bin/a.dll", true)]
    [InlineData("/data/client/1.0", "/data/client/1.0/a.dll", true)]
    [InlineData("/data/client/1.0", "/data/client/1.0/../../../etc/passwd", false)]
    [InlineData("/data/client/1.0", "/data/client/2.0/a.dll", false)]
    [InlineData("/data/client2", "/data/client2/a.dll", false)]
    [InlineData("/etc", "/etc/passwd", false)]
    [InlineData("", "/data/client/a.dll", false)]
    public void DownloadPathsMustStayUnderTheBaseFolderAndAnAllowedRoot(string filePath, string filePathName, bool allowed)
    {
        Assert.Equal(allowed, CommunicationServiceSecurityGuards.AreDownloadPathsAllowed(filePath, filePathName, new[] { "/data/client" }));
    }

    [Fact]
    public void NoAllowedRootDeniesEveryDownload()
    {
        // With no allowed roots, even a path under its own base folder is refused.
        Assert.False(CommunicationServiceSecurityGuards.AreDownloadPathsAllowed("/data/client", "/data/client/a.dll", Array.Empty<string>()));
    }

    /// <summary>
    /// An empty path is accepted, while any ".." or "." segment or a rooted path is rejected.
    /// </summary>
    [Theory]
    [InlineData("bin/a.dll", true)]
    [InlineData("", true)]
    [InlineData("a/../b", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("./a", false)]
    public void RelativePathsRejectTraversalAndRootedPaths(string relativePath, bool safe)
    {
        Assert.Equal(safe, CommunicationServiceSecurityGuards.IsSafeRelativePath(relativePath));
    }

    /// <summary>
    /// As the second case shows, the owner check trims the caller and ignores case; a null owner or
    /// an empty caller never matches.
    /// </summary>
    [Theory]
    [InlineData("alice", "alice", true)]
    [InlineData("S-1-5-21-1", " s-1-5-21-1 ", true)]
    [InlineData("alice", "bob", false)]
    [InlineData(null, "alice", false)]
    [InlineData("alice", "", false)]
    public void OnlyTheOwnerMayUseASession(string owner, string caller, bool isOwner)
    {
        Assert.Equal(isOwner, CommunicationServiceSecurityGuards.IsSessionOwner(owner, caller));
    }

    /// <summary>
    /// A line has eight or nine fields: the active flag may be "1" or "true", and the trailing
    /// runtime field is optional. A non-numeric port or an unparsable date gives InvalidData, as do
    /// too few fields and an empty line. A quote inside an unquoted field gives InvalidCsvSyntax.
    /// </summary>
    [Theory]
    [InlineData("srv,Alias,127.0.0.1,4466,1.2.3,2026-01-02T03:04:05.0000000Z,2026-01-02T03:04:05.0000000Z,1,net10", "Success")]
    [InlineData("srv,Alias,127.0.0.1,4466,1.2.3,2026-01-02T03:04:05.0000000Z,2026-01-02T03:04:05.0000000Z,true", "Success")]
    [InlineData("srv,Alias,127.0.0.1,port,1.2.3,2026-01-02T03:04:05.0000000Z,2026-01-02T03:04:05.0000000Z,1", "InvalidData")]
    [InlineData("srv,Alias,127.0.0.1,4466,1.2.3,yesterday,2026-01-02T03:04:05.0000000Z,1", "InvalidData")]
    [InlineData("srv,Alias,127.0.0.1,4466", "InvalidData")]
    [InlineData("srv,\"Ali\"as,127.0.0.1,4466,1.2.3,2026-01-02T03:04:05.0000000Z,2026-01-02T03:04:05.0000000Z,1", "InvalidCsvSyntax")]
    [InlineData("", "InvalidData")]
    public void UsageCsvLinesAreParsedOrRejectedWithTheirReason(string line, string expected)
    {
        // The result is compared by its name, so each case reads as the reason a line is accepted
        // or rejected.
        Assert.Equal(expected, UsageRecord.TryParseCsvLine(line, out _, out _).ToString());
    }

    [Fact]
    public void UsageRecordSurvivesTheCsvRoundTripWithQuotedFields()
    {
        var record = new UsageRecord
        {
            ServerKey = "127.0.0.1:4466",
            Alias = "a\"b,c",
            Host = "127.0.0.1",
            Port = 4466,
            ClientVersion = "1.2.3",
            LastUsedUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
            LastConnectedUtc = new DateTime(2026, 1, 3, 3, 4, 5, DateTimeKind.Utc),
            IsActive = true,
        };

        // An alias holding both a quote and a comma must be quoted on writing and restored on
        // reading.
        Assert.True(UsageRecord.TryParseCsvLine(record.ToCsvLine(), out var parsed));
        Assert.Equal(record.Alias, parsed.Alias);
        Assert.Equal(record.LastConnectedUtc, parsed.LastConnectedUtc);
        Assert.True(parsed.IsActive);
    }

    [Fact]
    public void UsageStoreUpsertsByServerAndVersionAndSkipsBrokenLines()
    {
        var folder = Path.Combine(Path.GetTempPath(), "usage-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(folder, "usage.csv");
        try
        {
            Directory.CreateDirectory(folder);
            // The file starts with a header, then one valid record for version 1.0, then one line
            // that cannot be parsed.
            File.WriteAllLines(path, new[]
            {
                UsageRecord.CsvHeader,
                "srv,A,127.0.0.1,4466,1.0,2026-01-02T03:04:05.0000000Z,2026-01-02T03:04:05.0000000Z,0,net10",
                "broken line",
            });
            var store = new UsageStore(path);

            // "SRV" differs from the stored "srv" only in case and is expected to update that 1.0
            // record; the 2.0 record is added as a new one.
            store.Upsert(new UsageRecord { ServerKey = "SRV", Host = "127.0.0.1", Port = 4466, ClientVersion = "1.0", IsActive = true });
            store.Upsert(new UsageRecord { ServerKey = "srv", Host = "127.0.0.1", Port = 4466, ClientVersion = "2.0" });

            // A fresh store rereads the file, which proves the upserts were written. The broken
            // line is dropped, leaving 2 records, and the header stays first.
            var records = new UsageStore(path).LoadAll();
            Assert.Equal(2, records.Count);
            Assert.True(records.Single(record => record.ClientVersion == "1.0").IsActive);
            Assert.Equal(UsageRecord.CsvHeader, File.ReadLines(path).First());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task DownloadQueueRunsUserThenProxyThenBackground()
    {
        using var queue = new DownloadQueue(CancellationToken.None);
        var order = new ConcurrentQueue<string>();
        using var gate = new ManualResetEventSlim(false);
        using var started = new ManualResetEventSlim(false);
        // A running User item is never cancelled, so the three items below wait behind it.
        var blocker = queue.EnqueueAsync(DownloadPriority.User, _ => { started.Set(); return gate.Wait(TimeSpan.FromSeconds(10)); });
        Assert.True(started.Wait(TimeSpan.FromSeconds(5)));

        // These are enqueued in the reverse of their priority, so the expected order user, proxy,
        // background can only come from the queue's priorities.
        var background = queue.EnqueueAsync(DownloadPriority.Background, _ => { order.Enqueue("background"); return 0; });
        var proxy = queue.EnqueueAsync(DownloadPriority.Proxy, _ => { order.Enqueue("proxy"); return 0; });
        var user = queue.EnqueueAsync(DownloadPriority.User, _ => { order.Enqueue("user"); return 0; });
        gate.Set();
        await Task.WhenAll(blocker, background, proxy, user);

        Assert.Equal(new[] { "user", "proxy", "background" }, order.ToArray());
    }

    [Fact]
    public async Task UserWorkCancelsRunningBackgroundWorkWhichIsThenRequeued()
    {
        using var queue = new DownloadQueue(CancellationToken.None);
        var order = new ConcurrentQueue<string>();
        var attempts = 0;
        using var started = new ManualResetEventSlim(false);
        // The first attempt signals that it is running, waits until its token is cancelled and
        // throws. The queue is expected to run it again, and the second attempt skips the wait and
        // returns 2.
        var background = queue.EnqueueAsync(DownloadPriority.Background, token =>
        {
            if (Interlocked.Increment(ref attempts) == 1)
            {
                started.Set();
                token.WaitHandle.WaitOne(TimeSpan.FromSeconds(10));
                token.ThrowIfCancellationRequested();
            }

            order.Enqueue("background");
            return attempts;
        });
        Assert.True(started.Wait(TimeSpan.FromSeconds(5)));

        // Enqueuing User work while the background item runs cancels that item, and the user item
        // completes before the retried background item.
        await queue.EnqueueAsync(DownloadPriority.User, _ => { order.Enqueue("user"); return 0; });

        // A result of 2 attempts shows the cancelled item was requeued rather than dropped.
        Assert.Equal(2, await background);
        Assert.Equal(new[] { "user", "background" }, order.ToArray());
    }
}
