/*
 * Holds pending notifications in one process-wide first-in, first-out queue, created on first use
 * of Instance. The engine's event handler calls OnNotificationArrived to enqueue under a lock. The
 * timer-driven writer calls HasContent and Dequeue to drain the entries in arrival order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Journal_NS
{
    public class QueueContainer
    {
        //------------------------
        // Variables
        //------------------------
        #region Variables
        private Queue<Notification> _theLocalQueue;
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, even under concurrent first
        /// access.
        /// </summary>
        private static Lazy<QueueContainer> instance = new Lazy<QueueContainer>(() => { return new QueueContainer(); });
        private object _accessToQueue;
        /// <summary>
        /// Static flag raised around each enqueue; Dequeue waits while it is set before taking the
        /// lock.
        /// </summary>
        private static bool _writtingUnderway = false;
        #endregion

        //------------------------
        // Properties
        //------------------------
        #region Properties
        public static QueueContainer Instance { get { return instance.Value; } }
        #endregion

        //------------------------
        // Constructors
        //------------------------
        #region Constructors
        private QueueContainer()
        {
            // 100 is only the starting capacity; the queue grows as needed.
            _theLocalQueue = new Queue<Notification>(100);
            _accessToQueue = new object();
        }
        #endregion

        //------------------------
        // Methods
        //------------------------
        #region Public Methods
        public bool HasContent()
        {
            return _theLocalQueue.Count > 0;
        }
        #endregion
        #region Helper Methods
        private void Enqueue(Notification entry)
        {
            lock (_accessToQueue)
            {
                _writtingUnderway = true;
                _theLocalQueue.Enqueue(entry);
                _writtingUnderway = false;
            }
        }
        /// <summary>
        /// Returns null instead of throwing when the queue is empty.
        /// </summary>
        public Notification Dequeue()
        {
            Notification note = null;

            // Polls every 10 ms until no enqueue is in progress, then takes the lock.
            while (_writtingUnderway)
            {
                Thread.Sleep(10);
            }

            lock (_accessToQueue)
            {
                if (_theLocalQueue.Count > 0)
                {
                    note = _theLocalQueue.Dequeue();
                }
            }
            return note;
        }
        public void OnNotificationArrived(object source, NotificationEventArgs e)
        {
            // The engine subscribes this handler to its NotificationToSend event in Initialize.
            Enqueue(e.Note);
        }
        #endregion
    }
}
