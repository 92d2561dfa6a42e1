/*
 * Collects notifications and merges them into a log file that lists the newest entries first.
 * AddNotification raises the NotificationToSend event, whose handler puts the note into the
 * QueueContainer singleton. On each tick, a System.Timers timer drains that queue, formats every
 * entry and appends it to a separate buffer file. On the first tick, every few ticks, or on
 * CommitChanges and Close, the buffer's entries are reversed and placed ahead of the existing log
 * text, and the buffer is emptied. With FileType.MaxSizeFiles, a log that reaches the size limit
 * is renamed to a time-stamped archive and a new empty log starts.
 */
using System;
using System.Linq;
using System.IO;
using System.Timers;
using System.Threading;
using System.Text;
using JournalEnums_NS;

namespace Journal_NS
{
    public class JournalEngine
    {
        //------------------------
        // Variables
        //------------------------
        #region Variables
        public const string DEFAULT_LOG_NAME = "default.log";
        /// <summary>
        /// The event handler enqueues into this queue and ProcessFromQueue drains it.
        /// </summary>
        private static QueueContainer _theQueue;
        private static System.Timers.Timer _timer;
        private static FileType _type;
        /// <summary>
        /// Path of the merged log; the buffer, directory and archive paths are all derived from it.
        /// </summary>
        private static string _filenameLog;
        /// <summary>
        /// Staging file that ticks append to; it is emptied after every successful merge into the
        /// log.
        /// </summary>
        private static string _filenameBuffer;
        /// <summary>
        /// Compared with the character count of the merged log text, and only when the type is
        /// MaxSizeFiles.
        /// </summary>
        private static int _filesizeMax;
        /// <summary>
        /// Serializes ProcessFromQueue across timer threads, CommitChanges and Close, so two merges
        /// never overlap.
        /// </summary>
        private static object _accessToFiles = new object();
        #endregion
        //------------------------
        // Enums & Constants
        //------------------------
        #region Constants
        private const string CELL_SEPARATOR = "|";
        /// <summary>
        /// Ends every formatted entry so ReverseOrderOfEntries can split the buffer back into
        /// entries; the marker is dropped when entries move into the log.
        /// </summary>
        private const string ENTRIES_SEPARATOR = "{Q~8j}";
        /// <summary>
        /// Prefix for exceptions caught while queuing or merging. That text goes to the buffer file
        /// and reaches the log at the next merge.
        /// </summary>
        private const string UNEXP_ERR = "UNEXPECTED ERROR: ";
        public enum Type
        {
            SingleFile,
            MaxSizeFiles
        }
        #endregion
        #region General Events Definition
        public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);
        /// <summary>
        /// Initialize subscribes the queue's OnNotificationArrived to this event; with no
        /// subscriber, SendNotification does nothing and the note is dropped.
        /// </summary>
        public event NotificationEventHandler NotificationToSend;
        #endregion
        
        //------------------------
        // Methods
        //------------------------
        #region Public Methods
        public void Initialize(string filename, FileType type, int write_interval, int sizeMax, int cycles, bool useLocalDateTime = true)
        {
            // The handler is removed before it is added, so an engine initialized again after
            // Close enqueues each notification once.
            _theQueue = QueueContainer.Instance;
            // An empty name falls back to default.log.
            _filenameLog = filename != string.Empty ? filename : DEFAULT_LOG_NAME;

            // Creates the parent folder when the path has one: logs/app.log creates logs, while a
            // bare app.log needs none.
            string dir = BuildDirectoryName();
            if (dir != string.Empty && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // For example, app.log gives app_buff.log.
            _filenameBuffer = BuildBufferFilename(_filenameLog);
            _type = type;
            _filesizeMax = sizeMax;
            // Seconds between ticks; zero or a negative value becomes 1.
            _writeInterval = write_interval > 0 ? write_interval : 1;
            _newEntriesExist = false;
            // Forces a merge on the first tick, so both files exist and any buffer left from an
            // earlier run is folded into the log.
            _firstTimeRun = true;
            // A merge on cycle count needs at least 3 ticks; smaller values are raised to 3.
            _minReadCycles = cycles < 3 ? 3 : cycles;
            _cyclesCounter = 0;
            useLocalTime = useLocalDateTime;

            NotificationToSend -= new NotificationEventHandler(_theQueue.OnNotificationArrived);
            NotificationToSend += new NotificationEventHandler(_theQueue.OnNotificationArrived);
            OnStart();
        }
        /// <summary>
        /// A failure while raising the event is appended to the buffer file instead of reaching the
        /// caller.
        /// </summary>
        public void AddNotification(Notification note)
        {
            try
            {
                NotificationEventArgs args = new NotificationEventArgs(note);
                SendNotification(args);
            }
            catch (Exception ex)
            {
                WriteToFile(_filenameBuffer, UNEXP_ERR + ex.ToString() + Environment.NewLine, FileMode.Append);
            }
        }
        public void CommitChanges()
        {
            // Passing true bypasses the cycle count, so the log is rewritten even when nothing new
            // was queued.
            ProcessFromQueue(true);
        }
        public void Close()
        {
            // Disabling the timer stops new ticks, but a callback already dispatched may still
            // run. The lock in ProcessFromQueue makes the final merge wait for it, and the final
            // merge is placed between the 200 ms and 500 ms pauses.
            OnStop();
            Thread.Sleep(200);
            ProcessFromQueue(true);//make sure last entries will be written in the log
            Thread.Sleep(500);
        }
        #endregion
        #region Helper Methods
        protected virtual void SendNotification(NotificationEventArgs evarg)//All notifications are catched by this method
        {
            // Copying the delegate first means a concurrent unsubscribe cannot null it between the
            // check and the call.
            NotificationEventHandler handler = NotificationToSend;
            handler?.Invoke(this, evarg);
        }
        protected void OnStart()
        {
            // The first run fires after 500 ms; each run then resets the interval to the
            // configured seconds. A timer from an earlier start is disposed, so only one runs.
            _timer?.Dispose();
            _timer = new System.Timers.Timer(500);
            _timer.Elapsed += OnTimedEvent;
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }
        protected void OnStop()
        {
            // Only stops ticks; the timer object stays until the next OnStart disposes it.
            _timer.Enabled = false;
        }
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Timer callbacks run on pool threads; ProcessFromQueue locks, so they wait for a
            // CommitChanges or Close that is merging.
            _timer.Interval = _writeInterval * 1000;
            ProcessFromQueue();
        }
        private string ToStringDetails(Notification note)
        {
            string result = string.Empty;

            try
            {
                // The time is when the notification was created, not when it is written, and it is
                // converted to Eastern time when local time is off.
                string timef = $"{GetDatetimeByZone(note.Time):yyyy-MM-dd HH:mm:ss.fff}"; //2016-11-24 08:50:30.432
                string locationf = $"{GetFileFromPath(note.SourceFilePath)}{CELL_SEPARATOR}{note.FunctionName}{CELL_SEPARATOR}Line={note.SourceLineNumber}";
                string priorityf = note.Priority.ToString();

                // INPUT and OUTPUT lines omit the location, and a colon separates their priority
                // from their text.
                bool isAdditionalDetails = note.Priority != Priority.INPUT && note.Priority != Priority.OUTPUT;
                //if exception and note.Text is empty, buffer object with exception
                string textf = (note.Priority == Priority.ERROR_NEXTWEEK || note.Priority == Priority.ERROR_TOMORROW || note.Priority == Priority.ERROR_THREEHOURS || note.Priority == Priority.ERROR_NOW) && note.ExceptionV != null && note.Text == string.Empty ? note.ExceptionV.ToString()
                    : note.Text;

                // For example, a warning from that location gives
                // time|WARNING|Store.cs|Save|Line=42|text, followed by ENTRIES_SEPARATOR;
                // Input("abc") gives time|INPUT:abc, followed by the same marker.
                result = $"{timef}{CELL_SEPARATOR}{priorityf}{(isAdditionalDetails ? CELL_SEPARATOR : string.Empty)}{(isAdditionalDetails ? locationf : string.Empty)}{(isAdditionalDetails ? CELL_SEPARATOR : ":")}{textf}{ENTRIES_SEPARATOR}";
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, and a failure on one entry does not stop the
                // rest of the batch.
                result = "JOURNAL_Exception: " + ex.Message; //simpleReturn in the case of error
            }

            return result;
        }
        private string GetFileFromPath(string path)
        {
            // Takes the part after the last backslash, so C:\src\Store.cs gives Store.cs.
            string[] input = path.Split('\\');//works for Windows
            return input[input.Length - 1];
        }
        private void ProcessFromQueue(bool commitIgnoringCyclesCounter = false)
        {
            lock (_accessToFiles)
            {
                try
                {
                    // Queued entries always go to the buffer first, even on ticks that do not
                    // merge.
                    if (_theQueue.HasContent())
                    {
                        _newEntriesExist = true;
                        string readEntries = ReadEntireQueue();
                        WriteToFile(_filenameBuffer, readEntries, FileMode.Append);
                    }

                    // Counts ticks since the last merge. With 3 s and 6 cycles, a merge happens on
                    // the sixth tick after the previous merge, or on the first later tick,
                    // provided some tick in between queued entries; under steady logging that is
                    // about every 18 s.
                    _cyclesCounter++;
                    if ((_cyclesCounter >= _minReadCycles && _newEntriesExist) || _firstTimeRun || commitIgnoringCyclesCounter)
                    {
                        _newEntriesExist = false;
                        _firstTimeRun = false;
                        _cyclesCounter = 0;

                        // The new entries go before the old text, which keeps the file newest
                        // first.
                        string readContent = ReadFromFile(_filenameLog);
                        string updatedContent = ProcessBuffer() + readContent;

                        WriteToFile(_filenameLog, updatedContent, FileMode.Create);
                        // The buffer is emptied only after the log write succeeds. If that write
                        // throws, the buffered entries stay for the next merge.
                        WriteToFile(_filenameBuffer, string.Empty, FileMode.Create);

                        // Length counts characters of the merged text, not bytes on disk. With a
                        // limit of 1,000,000, a log reaching that many characters is archived
                        // right after this write.
                        if (_type == FileType.MaxSizeFiles && updatedContent.Length >= _filesizeMax) //make new file
                        {
                            string archiveFilename = BuildArchiveFilename();
                            // Removes an archive stamped with the same second, so Move does not
                            // fail on an existing target.
                            File.Delete(archiveFilename);
                            File.Move(_filenameLog, archiveFilename);
                            WriteToFile(_filenameLog, string.Empty, FileMode.Create); //new log file
                        }
                    }
                }
                catch(Exception ex)
                {
                    WriteToFile(_filenameBuffer, UNEXP_ERR + ex.ToString() + Environment.NewLine, FileMode.Append);
                }
            }
        }
        private char GetPathSeparatorForOS(string input)
        {
            int backSlashCount = input.Count(x => x == '\\');
            // Picks '/' only when the path has more forward slashes than backslashes; a tie,
            // including zero of each, gives a backslash.
            return input.Count(x => x == '/') > backSlashCount ? '/' : '\\';
        }
        private string BuildDirectoryName()
        {
            string result = string.Empty;

            char symbol = GetPathSeparatorForOS(_filenameLog);
            string[] elements = _filenameLog.Split(symbol);
            if(elements.Length > 1)
            {
                // Joins every segment but the last, so logs/app.log yields logs.
                result = string.Join(symbol, elements[..^1]);
            }

            return result;
        }
        private string BuildArchiveFilename()
        {
            // The stamp is in the journal's time zone, to the second: app.log becomes app_
            // followed by the yyyyMMdd-HHmmss stamp and .log.
            string timef = $"{GetDatetimeByZone(DateTime.Now):yyyyMMdd-HHmmss}";
            string[] elements = _filenameLog.Split('.');

            string name = string.Empty;
            for (int i = 0; i < elements.Length - 1; i++)
            {
                // Rejoins every part before the last dot, so my.app.log keeps my.app as the name.
                name += elements[i] + '.';
            }
            name = name.TrimEnd('.');
            name += "_" + timef + '.' + (elements.Length > 1 ? elements[elements.Length - 1] : string.Empty);
            return name;
        }
        private string BuildBufferFilename(string filename)
        {
            string result = string.Empty;

            string[] elements = filename.Split('.');
            for (int i = 0; i < elements.Length - 1; i++)
            {
                result += elements[i] + '.';
            }
            result = result.TrimEnd('.');
            result += "_buff" + '.' + (elements.Length > 1 ? elements[elements.Length - 1] : string.Empty);
            return result;
        }
        private string ProcessBuffer()
        {
            //READ
            string content = ReadFromFile(_filenameBuffer);

            //PROCESS
            content = Environment.NewLine + content.TrimEnd(new char[] { '\r', '\n' });
            // Trailing newlines are dropped and one is put in front, so after the split each entry
            // starts with its own line break. With · as the separator, the buffer A·\nB· becomes
            // \nA·\nB·, splits into \nA and \nB, and reverses to \nB\nA. It then gains a closing
            // newline and loses the leading one, giving B\nA\n. An empty buffer yields an empty
            // string, so the log text stays unchanged.
            return (ReverseOrderOfEntries(content) + Environment.NewLine).TrimStart(new char[] { '\r', '\n' });
        }
        private string ReverseOrderOfEntries(string content)
        {
            StringBuilder output = new StringBuilder();
            // RemoveEmptyEntries drops the empty piece after the final separator.
            string[] arrEntries = content.Split(new string[] { ENTRIES_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
            int len = arrEntries.Length;
            // Reverses in place by swapping mirrored pairs; with an odd count the middle entry
            // stays put. The buffer holds entries oldest first, so the log receives them newest
            // first.
            for (int i = 0; i < len / 2; i++)
            {
                SwapStrings(ref arrEntries[i], ref arrEntries[len - 1 - i]); //swap to maintain time sequence in multi-threaded environment
            }
            for (int i = 0; i < len; i++)
            {
                output.Append(arrEntries[i]);
            }
            return output.ToString();
        }
        private void SwapStrings(ref string str1, ref string str2)
        {
            string tmp = str1;
            str1 = str2;
            str2 = tmp;
        }
        private DateTime GetDatetimeByZone(DateTime inputDateTime)
        {
            // Otherwise the value goes to UTC and then to the system time zone with id Eastern
            // Standard Time; the lookup throws if the system lacks that id.
            if (useLocalTime)
            {
                return inputDateTime;
            }

            TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            return TimeZoneInfo.ConvertTimeFromUtc(inputDateTime.ToUniversalTime(), timeZone);
        }
        #endregion
        #region Write/Read
        private void WriteToFile(string filename, string content, FileMode filemode)
        {
            // Waits on the log file only, and for at most five seconds; if another process keeps
            // it open, the write below throws.
            int waits = 0;
            while (filename == _filenameLog && IsFileLocked() && waits++ < 20)
            {
                Thread.Sleep(250);
            }

            // FileShare.None keeps other handles out during the write, and the raw bytes from
            // UTF8.GetBytes carry no byte order mark.
            using (FileStream stream = new FileStream(filename, filemode, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(content);
                stream.Write(buffer, 0, buffer.Length);
            }
        }
        public string ReadFromFile(string filename)
        {
            string result = string.Empty;

            // OpenOrCreate means a missing log or buffer reads as an empty string and then exists
            // as an empty file.
            using (FileStream stream = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.ReadWrite,FileShare.None))
            {
                int length = (int)stream.Length;
                byte[] buffer = new byte[length];
                stream.Read(buffer, 0, length);
                result = System.Text.Encoding.UTF8.GetString(buffer);
            }

            return result;
        }
        private string ReadEntireQueue()
        {
            StringBuilder strLine = new StringBuilder();
            // The loop dequeues at least once and skips a null returned for an empty queue. Each
            // entry line ends with the separator and then a newline.
            do
            {
                Notification note = _theQueue.Dequeue();
                if (note != null)
                {
                    strLine.AppendLine(ToStringDetails(note)); //append new record
                }
            }
            while (_theQueue.HasContent());
            return strLine.ToString();
        }
        private bool IsFileLocked()//protected operation needed only for internal log file 
        {
            // Probes the log by opening it exclusively; an IOException counts as locked, and a
            // missing log counts as not locked.
            bool isLocked = false;
            FileInfo fInfo = new FileInfo(_filenameLog);
            FileStream stream = null;

            try
            {
                if(File.Exists(_filenameLog))
                {
                    stream = fInfo.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
            }
            catch (IOException)
            {
                isLocked = true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
            return isLocked;
        }
        #endregion
        
        #region Variables
        /// <summary>
        /// Set when any tick since the last merge queued entries; a merge on cycle count requires
        /// it.
        /// </summary>
        private bool _newEntriesExist;
        private bool _firstTimeRun;
        /// <summary>
        /// Ticks that must pass between merges, at least 3.
        /// </summary>
        private int _minReadCycles;
        /// <summary>
        /// Ticks since the last merge, reset to 0 by each merge.
        /// </summary>
        private int _cyclesCounter;
        /// <summary>
        /// Timer period in seconds, at least 1.
        /// </summary>
        private static int _writeInterval;
        /// <summary>
        /// When false, timestamps are converted to Eastern time.
        /// </summary>
        private bool useLocalTime;
        #endregion
    }
    
}
