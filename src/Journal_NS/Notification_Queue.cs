/*
 * Carries one journal entry from the Journal facade to the engine. A Notification holds text or an
 * exception, a priority, its creation time and optional caller location, all fixed by its
 * constructor. NotificationEventArgs wraps it for the engine's NotificationToSend event.
 */
using System;
using System.Collections.Generic;
using JournalEnums_NS;

namespace Journal_NS
{
    public class Notification
    {
        //------------------------
        // Constructors
        //------------------------
        #region Constructors
        public Notification() 
        {
            ExceptionV = null;
            Priority = Priority.NONE;
            Time = DateTime.Now;
            FunctionName = String.Empty;
            SourceFilePath = String.Empty;
            SourceLineNumber = 0;
            Text = String.Empty;
        }//required for Message Queue
        public Notification(string text, Priority priority, string member, string path, int line)
        {
            ExceptionV = null;
            Priority = priority;
            // The time is taken when the call is made, so an entry's stamp does not depend on when
            // the timer writes it.
            Time = DateTime.Now;
            FunctionName = member;
            SourceFilePath = path;
            SourceLineNumber = line;
            Text = text;
        }
        public Notification(Exception exc, Priority priority,string member, string path, int line)
        {
            ExceptionV = exc;
            Priority = priority;
            Time = DateTime.Now;
            FunctionName = member;
            SourceFilePath = path;
            SourceLineNumber = line;
            // Text is left empty so that, for error priorities, the formatter prints the exception
            // instead.
            Text = String.Empty;
        }
        public Notification(string text, Priority priority)
        {
            ExceptionV = null;
            Priority = priority;
            Time = DateTime.Now;
            // Input and Output use this form; their lines print no location anyway.
            FunctionName = String.Empty;
            SourceFilePath = String.Empty;
            SourceLineNumber = 0;
            Text = text;
        }
        #endregion
        
        #region Public Members
        public Exception ExceptionV { get; }
        public Priority Priority { get; }
        public DateTime Time { get; }
        public string FunctionName { get; }
        public string SourceFilePath { get; }
        public int SourceLineNumber { get; }
        public string Text { get; }
        #endregion
    }
    public class NotificationEventArgs
    {
        #region Public Members
        /// <summary>
        /// The queue stores this same Notification reference.
        /// </summary>
        public readonly Notification Note;
        #endregion
        #region Constructors
        public NotificationEventArgs(Notification note)
        {
            Note = note;
        }
        #endregion
    }
}
