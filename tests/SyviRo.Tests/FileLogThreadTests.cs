/*
 * Checks the file, XML, logging and threading helpers; relative paths resolve under one
 * process-wide data path. TestData's static constructor sets that path to a fresh temp folder and
 * removes the folder at process exit. The test class constructor touches TestData.Root so this
 * setup runs before any test body. Return codes follow the helpers' own conventions: positive
 * handles, -1 for failure and -100 at end of file.
 */
using System.Xml;
using SyviRo.Utils;
using SyviRo.Utils.Logging;
using Xunit;

namespace SyviRo.Tests;

/// <summary>
/// The library keeps its data path and logging per process, so these tests share one temporary
/// data folder, removed when the test process ends.
/// </summary>
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "syviro-tests-" + Guid.NewGuid().ToString("N"));

    static TestData()
    {
        Directory.CreateDirectory(Root);
        TaltatiaServiceInfo.DataPath = Root;
        // Deleting once at process exit lets every test share the folder. An IOException during
        // deletion is swallowed.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        };
    }

    public static string File(string name) => Path.Combine(Root, name);
}

public class FileLogThreadTests
{
    /// <summary>
    /// Reading a static field runs the static constructor, which is what sets DataPath.
    /// </summary>
    public FileLogThreadTests() => _ = TestData.Root;

    [Fact]
    public void PBFileWritesAndReadsText()
    {
        var file = Path.Combine(TestData.Root, "sub", "deeper", "a.txt");
        // The "sub" and "deeper" folders do not exist yet, so the write must create them.
        Assert.True(PBFile.WriteStringToFile(file, "line1\r\nline2", "", out var err), err);
        Assert.True(PBFile.ReadStringFromFile(file, out var text, ""));
        Assert.Equal("line1\r\nline2", text);
        // With "#XML;", the unclosed "<a>" is refused and false comes back.
        Assert.False(PBFile.WriteStringToFile(TestData.File("bad.xml"), "<a>", "#XML;", out err));
    }

    [Fact]
    public void PBFileHandlerReadsLinesAndWritesStreams()
    {
        var file = TestData.File("handler.txt");
        var h = PBFileHandler.FileOpen(file, PBFileMode.StreamMode, PBFileAccess.Write, PBFileLock.LockReadwrite, PBWriteMode.Replace);
        Assert.True(h > 0);
        // 10 is the character count of "one\r\ntwo\r\n": 3 + 2 + 3 + 2.
        Assert.Equal(10, PBFileHandler.FileWrite(h, "one\r\ntwo\r\n"));
        Assert.Equal(1, PBFileHandler.FileClose(h));

        h = PBFileHandler.FileOpen(file, PBFileMode.LineMode);
        // Each line-mode read returns the line's length without the break, 3 for "one".
        Assert.Equal(3, PBFileHandler.FileRead(h, out var first));
        Assert.Equal(3, PBFileHandler.FileRead(h, out var second));
        Assert.Equal(-100, PBFileHandler.FileRead(h, out _));
        PBFileHandler.FileClose(h);
        Assert.Equal(("one", "two"), (first, second));
        // A closed handle reads as -1, the same code as a file that cannot be opened.
        Assert.Equal(-1, PBFileHandler.FileRead(h, out _));
        Assert.Equal(-1, PBFileHandler.FileOpen(TestData.File("missing.txt"), PBFileMode.LineMode));
    }

    [Fact]
    public void RelativePathsResolveUnderTheDataPath()
    {
        Assert.Equal(Path.Combine(TestData.Root, "x", "y.txt"), PBFile.CorrectPath("x/y.txt"));
        Assert.Equal(TestData.Root, TaltatiaDirectories.GetApplicationDataDirectory(TaltatiaLayer.Application));
    }

    [Fact]
    public void DirectoriesGiveTemporaryFiles()
    {
        var name = TaltatiaDirectories.GetTempFileName(TaltatiaLayer.Application, "ctx1", "txt");
        Assert.StartsWith(Path.Combine(TestData.Root, "Temp", "ctx1"), name);
        Assert.EndsWith(".txt", name);
        Assert.True(System.IO.File.Exists(name));
        // Each call creates its file, so a second call with the same context gets a new name.
        Assert.NotEqual(name, TaltatiaDirectories.GetTempFileName(TaltatiaLayer.Application, "ctx1", "txt"));
        Assert.Throws<InvalidOperationException>(() => TaltatiaDirectories.GetTempDirectory(TaltatiaLayer.Application, ""));
    }

    [Fact]
    public void DomBuildsAndQueriesXml()
    {
        var doc = TaltatiaDom.XmlInitialize();
        TaltatiaDom.XmlLoadString(doc, "<r><a x='1'>t</a></r>");
        var root = TaltatiaDom.XmlRootElement(doc);
        var a = TaltatiaDom.XmlGetChildByName(root, "a");
        TaltatiaDom.XmlAddTextElement(root, "b", "v<&");
        Assert.Equal(("1", "t"), (TaltatiaDom.XmlGetAttribute(a, "x"), TaltatiaDom.XmlGetText(a)));
        Assert.Equal(2, TaltatiaDom.XmlGetNodesLength(root));
        Assert.Equal("v<&", doc.XPathValue("/r/b"));
        Assert.Equal("def", doc.XPathValue("/r/z", "def"));
        Assert.Contains("<b>v&lt;&amp;</b>", doc.XmlToString());
        Assert.ThrowsAny<Exception>(() => TaltatiaDom.XmlGetChildByName(root, "none"));

        var file = TestData.File("rows.txt");
        System.IO.File.WriteAllText(file, "a&b;c\r\nx & y");
        var rows = TaltatiaDom.XmlInitialize();
        // Separators are given as backslash-decimal character codes. "\\13\\10" matches the CR LF
        // in the file, and "\\59" the semicolon that splits "a&b;c". The raw & needs no escaping
        // in the source text.
        TaltatiaDom.XmlLoad(rows, file, null, "root", "\\13\\10", null, null, null);
        Assert.Equal("x & y", rows.XPathValue("/root/row[2]"));
        var cols = TaltatiaDom.XmlInitialize();
        TaltatiaDom.XmlLoad(cols, file, null, "root", "\\13\\10", "\\59", null, null);
        Assert.Equal(("a&b", "c"), (cols.XPathValue("/root/row[1]/column[1]"), cols.XPathValue("/root/row[1]/column[2]")));
        var text = TaltatiaDom.XmlInitialize();
        // With "H" and "1", the expected values put the line "H&1" in textrow and the next line in
        // subrow.
        TaltatiaDom.XmlLoadString(text, "H&1\r\nx & y", null, "root", "\\13\\10", null, "H", "1");
        Assert.Equal(("H&1", "x & y"), (text.XPathValue("/root/row/textrow"), text.XPathValue("/root/row/subrow")));
    }

    [Fact]
    public void LogManagerWritesToAFile()
    {
        var dir = TestData.File("logs");
        Directory.CreateDirectory(dir);
        LogManager.Initialize(false, "Test", false, "Server", dir, TestData.File("logcfg"), "App1");
        LogManager.Log(this, LogMessageLevel.Error, LogMessageType.General, "hello {0}", 42);
        // Flushing first puts the buffered entry on disk before the file is read.
        LogManager.Flush();
        Assert.StartsWith(dir, LogManager.FileName);
        Assert.Contains("hello 42", System.IO.File.ReadAllText(LogManager.FileName));
        // Initializing again with the log folder as the configuration path throws.
        Assert.Throws<ApplicationException>(() => LogManager.Initialize(false, "Test", false, "Server", dir, dir, "App1"));
    }

    [Fact]
    public void DomainThreadRunsRegisteredHandlesAndTimers()
    {
        using var signal = new AutoResetEvent(false);
        using var handled = new ManualResetEventSlim();
        TaltatiaDomainThread.Instance.Register(signal, (w, i, o) => { if (o as string == "arg") handled.Set(); }, "arg");
        signal.Set();
        Assert.True(handled.Wait(5000));
        TaltatiaDomainThread.Instance.UnRegister(signal);

        using var ticked = new ManualResetEventSlim();
        // The int overload registers a timer and returns the id used to unregister it.
        var id = TaltatiaDomainThread.Instance.Register(1, (w, i, o) => ticked.Set(), null);
        Assert.True(ticked.Wait(5000));
        TaltatiaDomainThread.Instance.UnRegister(id);
        // A null literal cannot bind to the int overload, so this calls the handle overload, which
        // rejects null.
        Assert.Throws<ArgumentException>(() => TaltatiaDomainThread.Instance.Register(null, (w, i, o) => { }, null));
    }

    [Fact]
    public void TimerCallsBackUntilStopped()
    {
        var count = 0;
        // Due time 0 and period 20. The spin below waits up to 5000 ms for three callbacks.
        using var timer = new TaltatiaTimer(_ => Interlocked.Increment(ref count), 0, 20);
        SpinWait.SpinUntil(() => Volatile.Read(ref count) >= 3, 5000);
        Assert.True(count >= 3);
        timer.Stop();
        Assert.False(timer.IsRunning);
        // Stopping an already stopped timer throws.
        Assert.Throws<InvalidOperationException>(() => timer.Stop());
    }
}
