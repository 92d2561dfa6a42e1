/*
 * Static facade over one shared JournalEngine. Each logging method wraps its text or exception in
 * a Notification and hands it to the engine, which queues it for the timer-driven writer.
 * Initialize starts the engine once. Close flushes the engine and clears the flag, so Initialize
 * can run again on the same engine. CommitChanges forces an immediate merge of queued entries into
 * the log.
 */
using System;
using JournalEnums_NS;
using Journal_NS;
using System.Runtime.CompilerServices;

namespace JournalInterface_NS
{
    /// <summary>
    /// Static entry point; every call before Initialize, after a failed one and after Close is
    /// silently ignored.
    /// </summary>
    public class Journal
    {
        //------------------------
        // Variables
        //------------------------
        #region Variables
        private static JournalEngine _theEngine = new JournalEngine();
        /// <summary>
        /// Public and static, so callers can test it; within this class only Initialize and Close
        /// change it.
        /// </summary>
        public static bool IsInitialized = false;
        #endregion

        //------------------------
        // Methods
        //------------------------
        #region Public Methods
        public static void Initialize(string filename = JournalEngine.DEFAULT_LOG_NAME, FileType type = FileType.MaxSizeFiles, int write_interval = 3, int size = 1000000, int cycles = 6, bool useLocalDateTime = true)
        {
            // The defaults rotate the log at 1,000,000 characters, tick every 3 s and merge every
            // 6 ticks. A second call while initialized changes nothing, even if it passes other
            // arguments.
            if (IsInitialized == false)
            {
                _theEngine.Initialize(filename, type, write_interval, size, cycles, useLocalDateTime);
                IsInitialized = true;
            }
        }
        /// <summary>
        /// The caller-info attributes let the compiler fill in the member name, source path and
        /// line at each call site, so callers leave those three arguments out.
        /// </summary>
        public static void Audit(string text, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (IsInitialized == true)
            {
                Notification note = new Notification(text, Priority.AUDIT, memberName, sourceFilePath, sourceLineNumber);
                _theEngine.AddNotification(note);
            }
        }
        public static void Warning(string text, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (IsInitialized == true)
            {
                Notification note = new Notification(text, Priority.WARNING, memberName, sourceFilePath, sourceLineNumber);
                _theEngine.AddNotification(note);
            }
        }
        /// <summary>
        /// The priority defaults to ERROR_NEXTWEEK. Any Priority may be passed, and the written
        /// line shows its name.
        /// </summary>
        public static void Error(string text, Priority priority = Priority.ERROR_NEXTWEEK, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (IsInitialized == true)
            {
                Notification note = new Notification(text, priority, memberName, sourceFilePath, sourceLineNumber);
                _theEngine.AddNotification(note);
            }
        }
        /// <summary>
        /// The notification keeps an empty Text. The formatter writes ex.ToString() in its place
        /// only when the priority is one of the four ERROR values.
        /// </summary>
        public static void Error(Exception ex, Priority priority = Priority.ERROR_NEXTWEEK, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (IsInitialized == true)
            {
                Notification note = new Notification(ex, priority, memberName, sourceFilePath, sourceLineNumber);
                _theEngine.AddNotification(note);
            }
        }
        /// <summary>
        /// No caller info is recorded. INPUT and OUTPUT entries are written as time, priority and
        /// text only, with a colon before the text.
        /// </summary>
        public static void Input(string text)
        {
            if (IsInitialized == true)
            {
                Notification note = new Notification(text, Priority.INPUT);
                _theEngine.AddNotification(note);
            }
        }
        public static void Output(string text)
        {
            if (IsInitialized == true)
            {
                Notification note = new Notification(text, Priority.OUTPUT);
                _theEngine.AddNotification(note);
            }
        }
        /// <summary>
        /// Merges queued and buffered entries into the log on the calling thread, without waiting
        /// for the timer's cycle count.
        /// </summary>
        public static void CommitChanges()
        {
            if(IsInitialized == true)
            {
                _theEngine.CommitChanges();
            }
        }
        /// <summary>
        /// Stops the timer and writes the last entries before the flag is cleared.
        /// </summary>
        public static void Close()
        {
            if (IsInitialized == true)
            {
                _theEngine.Close();
                IsInitialized = false;
            }
        }
        #endregion
    }
}
