/*
 * Runs the setup launcher as a separate process, copied into a fresh temporary folder for each
 * test, with a stub msiexec from the stubs folder first on PATH. The stub prints each argument in
 * brackets, so the tests read the msiexec command line from standard output. The constructor and
 * Dispose give each test its own folder, so tests never see each other's files.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Xunit;

namespace Taltatia.Client.Setup.Tests
{
    /// <summary>Runs the launcher as its users do: its own executable from a folder of its own, with
    /// the msiexec stand-in of stubs/ on PATH.</summary>
    public sealed class SetupLauncherTests : IDisposable
    {
        const string MsiName = "SyviRo.Client.Installer.NetCore.64.msi";
        /// <summary>
        /// A new folder for each test instance; xUnit creates one instance per test.
        /// </summary>
        readonly string programDir = Directory.CreateTempSubdirectory("setup-launcher-").FullName;

        public SetupLauncherTests()
        {
            string built = Path.GetDirectoryName(typeof(SetupLauncherTests).Assembly.Location);
            // Copies the launcher's built files, skipping the test assembly, whose name shares the
            // prefix.
            foreach (var file in Directory.GetFiles(built, "Taltatia.Client.Setup*"))
                if (!Path.GetFileName(file).StartsWith("Taltatia.Client.Setup.Tests"))
                    File.Copy(file, Path.Combine(programDir, Path.GetFileName(file)));
        }

        public void Dispose() => Directory.Delete(programDir, true);

        /// <summary>
        /// Finds the stubs folder relative to this source file, whose path the compiler supplies
        /// through CallerFilePath.
        /// </summary>
        static string StubsFolder([CallerFilePath] string source = "") =>
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "../../stubs/msiexec"));

        (int exitCode, string output) Run(params string[] args)
        {
            var info = new ProcessStartInfo(Path.Combine(programDir, "Taltatia.Client.Setup"))
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            foreach (var a in args)
                info.ArgumentList.Add(a);
            // Putting the stub folder first on PATH makes the launcher find it before any real
            // msiexec.
            info.Environment["PATH"] = StubsFolder() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using var process = Process.Start(info);
            // Output is read to the end before WaitForExit, so a full pipe cannot block the child
            // process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Theory]
        [InlineData("help")]
        [InlineData("?")]
        public void HelpPrintsUsage(string command)
        {
            var (exitCode, output) = Run(command);
            Assert.Equal(0, exitCode);
            Assert.Contains("extract/expand", output);
            // Help must not run msiexec, which the stub would have shown in the output.
            Assert.DoesNotContain("msiexec.exe [", output);
        }

        [Theory]
        [InlineData("extract")]
        [InlineData("/expand")]
        public void ExtractWritesMsiBesideTheProgram(string command)
        {
            var (exitCode, output) = Run(command);
            string msi = Path.Combine(programDir, MsiName);
            Assert.Equal(0, exitCode);
            // Extraction writes the MSI next to the program and prints only that path.
            Assert.Equal($"MSI extracted to: {msi}", output.Trim());
            Assert.True(File.Exists(msi));
        }

        [Fact]
        public void ExtractIntoUnwritablePlaceFailsWithCode2()
        {
            // A folder standing where the MSI should go cannot be written over, even by root.
            Directory.CreateDirectory(Path.Combine(programDir, MsiName));
            var (exitCode, output) = Run("extract");
            // A failed extraction ends with exit code 2 and names the target folder.
            Assert.Equal(2, exitCode);
            Assert.Contains($"ERROR: Failed to extract MSI to: {programDir}", output);
        }

        [Fact]
        public void InstallRunsMsiexecOnTheTempCopyAndDeletesIt()
        {
            var (exitCode, output) = Run();
            string msi = Path.Combine(Path.GetTempPath(), MsiName);
            Assert.Equal(0, exitCode);
            // Without arguments, the MSI is copied to the temp folder and installed from there
            // with the program folder as source, and the copy is removed afterwards.
            Assert.Equal($"msiexec.exe [/i] [{msi}] [KARATSETUPSOURCEDIR={programDir}]", output.Trim());
            Assert.False(File.Exists(msi));
        }

        [Theory]
        [InlineData(new[] { "verysilentmode" }, " [/qn]")]
        [InlineData(new[] { "--quiet" }, " [/qn]")]
        [InlineData(new[] { "quietly" }, "")]
        [InlineData(new[] { "-No-Service" }, " [NOSTARTSERVICE=1]")]
        [InlineData(new[] { "--log:/tmp/a:b.log" }, " [/l*v] [/tmp/a:b.log]")]
        [InlineData(new[] { "/log", "/tmp/x.log" }, " [/l*v] [/tmp/x.log]")]
        [InlineData(new[] { "silent", "log" }, " [/qn]")]
        public void InstallArgumentRules(string[] args, string expectedTail)
        {
            // verysilentmode and --quiet add quiet mode, but quietly does not; -No-Service adds
            // NOSTARTSERVICE=1; a log path can follow a colon, keeping its own colons, or come as
            // the next argument; a bare log with no path adds nothing.
            var (_, output) = Run(args);
            string msi = Path.Combine(Path.GetTempPath(), MsiName);
            Assert.Equal($"msiexec.exe [/i] [{msi}] [KARATSETUPSOURCEDIR={programDir}]{expectedTail}", output.Trim());
        }
    }
}
