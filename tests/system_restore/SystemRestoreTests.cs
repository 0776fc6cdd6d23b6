/*
 * Drives system_restore's Program.Main inside the test process and reads results from the exit
 * code and from the captured output, either a plain value or JSON. Each test gets its own
 * HostStandIn, disposed afterwards. Within a test, each call depends on the settings and restore
 * points that the earlier calls left.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace fpa.tests.system_restore
{
    /// <summary>
    /// Runs system-restore's Main on a host stand-in of its own; needs root, as the program does.
    /// </summary>
    public class SystemRestoreTests : IDisposable
    {
        private readonly HostStandIn host = new HostStandIn();

        public void Dispose() => host.Dispose();

        private static (int Code, string Output) Run(params string[] args) =>
            ProgramRun.Capture(() => global::system_restore.Program.Main(args));

        [Fact]
        public void Help()
        {
            var (code, output) = Run("Help");
            Assert.Equal(0, code);
            Assert.Contains("Typical Usage", output);
        }

        [Fact]
        public void SetAndGetFrequencyAndDisableSr()
        {
            Assert.Equal(0, Run("Set", "Frequency", "/Frequency", "0").Code);
            // Get prints the stored value alone, so the whole output compares equal to "0".
            Assert.Equal("0", Run("Get", "Frequency").Output);
            // Set without /Frequency clears the value, after which Get prints nothing.
            Assert.Equal(0, Run("Set", "Frequency").Code);
            Assert.Equal("", Run("Get", "Frequency").Output);
            Assert.Equal(0, Run("Set", "DisableSr", "/DisableSr", "true").Code);
            // A true DisableSr is reported as "1".
            Assert.Equal("1", Run("Get", "DisableSr").Output);
        }

        [Fact]
        public void AddListGetRemoveRestorePoints()
        {
            // Enable accepts an empty /VolumeLetter.
            Assert.Equal(0, Run("Enable", "/VolumeLetter", "").Code);
            Assert.Equal(0, Run("Add", "RestorePoint", "/Description", "before app", "/EventType", "BeginSystemChange", "/RestoreType", "Checkpoint").Code);
            // With no EventType or RestoreType given, this point is listed with RestoreType
            // WindowsShutdown.
            Assert.Equal(0, Run("Add", "RestorePoint", "/Description", "second").Code);
            // A restore point without /Description is rejected.
            Assert.NotEqual(0, Run("Add", "RestorePoint").Code);

            // List prints a JSON array in creation order, with SequenceNumber rising from one
            // point to the next.
            var list = JsonDocument.Parse(Run("List", "RestorePoint").Output).RootElement;
            Assert.Equal(2, list.GetArrayLength());
            Assert.Equal("BeginSystemChange", list[0].GetProperty("EventType").GetString());
            Assert.Equal("Checkpoint", list[0].GetProperty("RestoreType").GetString());
            Assert.Equal("WindowsShutdown", list[1].GetProperty("RestoreType").GetString());
            var first = list[0].GetProperty("SequenceNumber").GetInt32();
            var second = list[1].GetProperty("SequenceNumber").GetInt32();
            Assert.True(second > first);

            // Matching by description ignores case, so "BEFORE APP" finds "before app".
            Assert.Equal(first, JsonDocument.Parse(Run("Get", "RestorePoint", "/Description", "BEFORE APP").Output).RootElement.GetProperty("SequenceNumber").GetInt32());
            Assert.Equal("second", JsonDocument.Parse(Run("Get", "RestorePoint", "/SequenceNumber", $"{second}").Output).RootElement.GetProperty("Description").GetString());

            Assert.Equal(0, Run("Remove", "RestorePoint", "/SequenceNumber", $"{second}").Code);
            Assert.Equal(1, JsonDocument.Parse(Run("List", "RestorePoint").Output).RootElement.GetArrayLength());
            // An unknown sequence number fails, while an unknown description still returns 0.
            Assert.NotEqual(0, Run("Remove", "RestorePoint", "/SequenceNumber", "999").Code);
            Assert.Equal(0, Run("Remove", "RestorePoint", "/Description", "nope").Code);
            Assert.Equal(0, Run("Disable", "/VolumeLetter", "C:\\").Code);
        }

        [Fact]
        public void RestoreAndGetLastStatus()
        {
            // The result of this Add is not checked; it only supplies a point to restore to.
            Run("Add", "RestorePoint", "/Description", "before app");
            // LastStatus is reported through the exit code: 0 before any restore and 1 after a
            // successful one.
            Assert.Equal(0, Run("Get", "LastStatus").Code);
            Assert.NotEqual(0, Run("Restore", "/Description", "nope").Code);
            Assert.Equal(0, Run("Restore", "/Description", "before app").Code);
            Assert.Equal(1, Run("Get", "LastStatus").Code);
        }

        [Fact]
        public void RestartIsRecorded()
        {
            // Restart returns before the shutdown is logged, so the test polls up to 50 times at
            // 100 ms for shutdown.log, which must hold a forced restart with the 5 s delay.
            Assert.Equal(0, Run("Restart", "/WaitSec", "5").Code);
            var log = Path.Combine(host.Folder, "shutdown.log");
            for (var i = 0; i < 50 && !File.Exists(log); i++)
                Thread.Sleep(100);
            Assert.Contains("shutdown -f -r -t 5", File.ReadAllText(log));
        }
    }
}
