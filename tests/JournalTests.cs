/*
 * Exercises the static journal through the files it writes. Each test points Journal at a fresh
 * temp folder, writes entries, then forces a merge or waits for one, and reads the log back. The
 * asserts pin down the line format, newest-first order, the timer's minimum run count, size-based
 * archiving, Eastern time when local time is off, and silence outside Initialize and Close. Tests
 * that touch QueueContainer share its singleton, so they take out whatever they put in.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JournalEnums_NS;
using JournalInterface_NS;
using Journal_NS;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JournalTests_NS
{
    /// <summary>
    /// Engine state is static, so tests run one at a time; each initializes Journal on its own folder
    /// and closes it at the end.
    /// </summary>
    public class JournalTests
    {
        /// <summary>
        /// Matches the 23-character timestamp that opens every line, the same shape
        /// NonLocalTimeWritesEasternTime parses with "yyyy-MM-dd HH:mm:ss.fff".
        /// </summary>
        private const string TIME = @"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}";

        private static string NewFolder()
        {
            // A random folder name keeps each test's log, buffer and archives apart from earlier
            // runs.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "journal-tests", Path.GetRandomFileName())).FullName;
        }

        /// <summary>
        /// Defaults give one file and a 60-second interval, so the timer won't merge during a test
        /// unless it asks for that. The committed log exists and is empty on return.
        /// </summary>
        private static string Start(FileType type = FileType.SingleFile, int interval = 60, int size = 1000000, int cycles = 3, bool useLocalDateTime = true)
        {
            string log = Path.Combine(NewFolder(), "app.log");
            Journal.Initialize(log, type, interval, size, cycles, useLocalDateTime);
            Journal.CommitChanges(); // the first merge, which creates the log
            return log;
        }

        [Fact]
        public void InitializeCreatesFolderLogAndBufferAndDefaultName()
        {
            string log = Path.Combine(NewFolder(), "logs", "app.log");
            Journal.Initialize(log, FileType.SingleFile, 60);
            // The files appear on the first timer run, not when Initialize returns, so the test
            // waits up to 5 seconds. The buffer name inserts "_buff" before the extension.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(log) && File.Exists(log.Replace("app.log", "app_buff.log")), 5000)); // the first timer run
            Journal.Close();

            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(NewFolder());
            try
            {
                // An empty path falls back to DEFAULT_LOG_NAME in the current directory, so that
                // directory is first switched to a fresh folder and restored in finally.
                Journal.Initialize(string.Empty, FileType.SingleFile, 60, 1000, 3);
                Assert.True(SpinWait.SpinUntil(() => File.Exists(JournalEngine.DEFAULT_LOG_NAME) && File.Exists("default_buff.log"), 5000));
                Journal.Close();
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
            // Entries come out newest first. The source path is cut to its file name, and Error
            // writes its priority name where the others write AUDIT or WARNING.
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
            // Error with only an exception uses ERROR_NEXTWEEK and writes the exception text,
            // which starts with its type and message.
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
            // Input and Output lines carry only the timestamp and TAG:text, without caller fields.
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
            // Each merge puts the new entries above what the log already holds, so "old" ends up
            // last.
            Assert.Equal(new[] { "second", "first", "old" }, File.ReadAllLines(log).Select(l => l.Split('|').Last()));
        }

        [Fact]
        public void TimerMergesOnlyAfterMinimumCycles()
        {
            // Runs come at about 1, 2 and 3 seconds after Start, so the log is still empty at 1.5
            // seconds and holds the entry by 4 seconds.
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
            string log = Start(interval: 1);
            Journal.Audit("now");
            Thread.Sleep(300);
            Assert.Empty(File.ReadAllLines(log));
            Journal.CommitChanges();
            Assert.Contains("now", File.ReadAllText(log));

            // With the log locked, CommitChanges must still return within 10 seconds. The final
            // check then finds "held" exactly once, so the entry was neither lost nor written
            // twice.
            using (new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.None)) // another program holds the log
            {
                Journal.Audit("held");
                Assert.True(Task.Run(Journal.CommitChanges).Wait(10000));
            }
            // A hundred concurrent commits racing the timer must each land exactly once.
            Parallel.For(0, 100, i => { Journal.Audit("n" + i); Journal.CommitChanges(); }); // beside the timer's runs
            Journal.Close();
            string[] lines = File.ReadAllLines(log);
            Assert.All(Enumerable.Range(0, 100).Select(i => "|n" + i).Append("|held"), end => Assert.Single(lines, l => l.EndsWith(end)));
        }

        [Fact]
        public void CloseStopsTimerAndWritesQueued()
        {
            string log = Start(interval: 1);
            Journal.Audit("last");
            Journal.Close();
            Assert.Contains("last", File.ReadAllText(log));
            // An entry is pushed straight into the queue after Close, and no timer run may merge
            // it. Dequeue takes it back out so later tests see an empty queue.
            QueueContainer.Instance.OnNotificationArrived(null, new NotificationEventArgs(new Notification("late", Priority.AUDIT)));
            Thread.Sleep(4500); // three intervals
            Assert.DoesNotContain("late", File.ReadAllText(log));
            QueueContainer.Instance.Dequeue();
        }

        [Fact]
        public void MaxSizeFilesArchivesAndSingleFileDoesNot()
        {
            // One entry exceeds the 10-byte limit, so Close leaves the log empty and moves the
            // text into a single timestamp-named archive.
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
            // With SingleFile the folder keeps just the log and its buffer.
            Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(log)).Length);
        }

        [Fact]
        public void NonLocalTimeWritesEasternTime()
        {
            string log = Start(useLocalDateTime: false);
            Journal.Audit("zone");
            Journal.Close();
            DateTime written = DateTime.ParseExact(File.ReadAllLines(log)[0][..23], "yyyy-MM-dd HH:mm:ss.fff", null);
            DateTime eastern = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"));
            // The 30-second window absorbs the time between the write and this check.
            Assert.InRange((eastern - written).TotalSeconds, 0, 30);
        }

        [Fact]
        public void CallsOutsideInitializeAndCloseWriteNothing()
        {
            string log = Start();
            Journal.Close();
            // After Close, each call is ignored: nothing is queued and the log stays empty.
            Journal.Audit("ignored");
            Journal.Error(new Exception("ignored"));
            Journal.Input("ignored");
            Journal.CommitChanges();
            Assert.False(QueueContainer.Instance.HasContent());
            Assert.Empty(File.ReadAllLines(log));
        }
    }
}
