using System;
using System.IO;
using System.Linq;
using System.Threading;
using JournalEnums_NS;
using JournalInterface_NS;
using Journal_NS;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JournalTests_NS
{
    /// <summary>
    /// Engine state is static: Journal is initialized once for the process, and each test points the
    /// shared state at its own folder with a new JournalEngine, then writes through Journal.
    /// </summary>
    public class JournalTests
    {
        private const string TIME = @"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}";
        private static readonly string JournalLog = Path.Combine(NewFolder(), "logs", "app.log");

        static JournalTests()
        {
            Journal.Initialize(JournalLog, FileType.SingleFile, 60);
            Thread.Sleep(1000);
            Journal.Close();
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "journal-tests", Path.GetRandomFileName())).FullName;
        }

        private static string Start(FileType type = FileType.SingleFile, int interval = 60, int size = 1000000, int cycles = 3)
        {
            string log = Path.Combine(NewFolder(), "app.log");
            new JournalEngine().Initialize(log, type, interval, size, cycles);
            Thread.Sleep(800); // the first timer run creates the log
            return log;
        }

        [Fact]
        public void InitializeCreatesFolderLogAndBufferAndDefaultName()
        {
            Assert.True(File.Exists(JournalLog));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(JournalLog), "app_buff.log")));

            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(NewFolder());
            try
            {
                new JournalEngine().Initialize(string.Empty, FileType.SingleFile, 60, 1000, 3);
                Thread.Sleep(800);
                Journal.Close();
                Assert.True(File.Exists(JournalEngine.DEFAULT_LOG_NAME));
                Assert.True(File.Exists("default_buff.log"));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }

        [Fact]
        public void AuditWarningErrorWriteFullFormat()
        {
            string log = Start();
            Journal.Audit("a", "Run", @"C:\src\Program.cs", 12);
            Journal.Warning("w", "Check", @"C:\src\Disk.cs", 7);
            Journal.Error("e", Priority.ERROR_NOW, "Save", @"D:\Store.cs", 3);
            Journal.Close();
            string[] lines = File.ReadAllLines(log);
            Assert.Equal(3, lines.Length);
            Assert.Matches($"^{TIME}\\|ERROR_NOW\\|Store.cs\\|Save\\|Line=3\\|e$", lines[0]);
            Assert.Matches($"^{TIME}\\|WARNING\\|Disk.cs\\|Check\\|Line=7\\|w$", lines[1]);
            Assert.Matches($"^{TIME}\\|AUDIT\\|Program.cs\\|Run\\|Line=12\\|a$", lines[2]);
        }

        [Fact]
        public void ErrorWithExceptionWritesItsText()
        {
            string log = Start();
            try
            {
                throw new InvalidOperationException("boom");
            }
            catch (Exception ex)
            {
                Journal.Error(ex);
            }
            Journal.Close();
            Assert.Matches($"^{TIME}\\|ERROR_NEXTWEEK\\|.*\\|System.InvalidOperationException: boom", File.ReadAllLines(log)[0]);
        }

        [Fact]
        public void InputAndOutputWriteShortForm()
        {
            string log = Start();
            Journal.Input("in");
            Journal.Output("out");
            Journal.Close();
            string[] lines = File.ReadAllLines(log);
            Assert.Matches($"^{TIME}\\|OUTPUT:out$", lines[0]);
            Assert.Matches($"^{TIME}\\|INPUT:in$", lines[1]);
        }

        [Fact]
        public void MergeWritesNewestFirstAboveOldContent()
        {
            string log = Start();
            Journal.Audit("old");
            Journal.CommitChanges();
            Journal.Audit("first");
            Journal.Audit("second");
            Journal.Close();
            Assert.Equal(new[] { "second", "first", "old" }, File.ReadAllLines(log).Select(l => l.Split('|').Last()));
        }

        [Fact]
        public void TimerMergesOnlyAfterMinimumCycles()
        {
            string log = Start(interval: 1, cycles: 1); // raised to 3 runs
            Journal.Audit("timed");
            Thread.Sleep(1500); // two runs
            Assert.Empty(File.ReadAllLines(log));
            Thread.Sleep(2500); // third run
            Assert.Contains("timed", File.ReadAllText(log));
            Journal.Close();
        }

        [Fact]
        public void CommitChangesWritesQueuedAtOnce()
        {
            string log = Start();
            Journal.Audit("now");
            Thread.Sleep(300);
            Assert.Empty(File.ReadAllLines(log));
            Journal.CommitChanges();
            Assert.Contains("now", File.ReadAllText(log));
            Journal.Close();
        }

        [Fact]
        public void CloseStopsTimerAndWritesQueued()
        {
            string log = Start(interval: 1);
            Journal.Audit("last");
            Journal.Close();
            Assert.Contains("last", File.ReadAllText(log));
            Journal.Audit("late");
            Thread.Sleep(4500); // three intervals
            Assert.DoesNotContain("late", File.ReadAllText(log));
            Journal.CommitChanges();
        }

        [Fact]
        public void MaxSizeFilesArchivesAndSingleFileDoesNot()
        {
            string log = Start(FileType.MaxSizeFiles, size: 10);
            Journal.Audit("big enough");
            Journal.Close();
            Assert.Equal(string.Empty, File.ReadAllText(log));
            string archive = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(log), "app_????????-??????.log"));
            Assert.Contains("big enough", File.ReadAllText(archive));

            log = Start(FileType.SingleFile, size: 10);
            Journal.Audit("big enough");
            Journal.Close();
            Assert.Contains("big enough", File.ReadAllText(log));
            Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(log)).Length);
        }

        [Fact]
        public void NonLocalTimeWritesEasternTime()
        {
            string log = Path.Combine(NewFolder(), "app.log");
            JournalEngine engine = new JournalEngine();
            engine.Initialize(log, FileType.SingleFile, 60, 1000000, 3, false);
            Journal.Audit("zone");
            engine.Close(); // the time setting belongs to the engine that merges
            DateTime written = DateTime.ParseExact(File.ReadAllLines(log)[0][..23], "yyyy-MM-dd HH:mm:ss.fff", null);
            DateTime eastern = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"));
            Assert.InRange((eastern - written).TotalSeconds, 0, 30);
        }

        [Fact]
        public void CallsBeforeInitializeWriteNothing()
        {
            string log = Start();
            Journal.IsInitialized = false;
            Journal.Audit("ignored");
            Journal.Error(new Exception("ignored"));
            Journal.Input("ignored");
            Journal.IsInitialized = true;
            Journal.Close();
            Assert.Empty(File.ReadAllLines(log));
        }
    }
}
