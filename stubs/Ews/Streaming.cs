// Stand-in for the EWS Managed API, played over the folder store of ExchangeStore.cs: not the real library.
// Only what the back end calls. This file: streaming notifications. An open connection polls the
// mailbox folder of each subscription about once a second on a background thread and reports what changed
// since the last look.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ExchangeStandIn;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class NotificationEvent
    {
        internal NotificationEvent(EventType eventType)
        {
            EventType = eventType;
        }

        public EventType EventType { get; }
    }

    public sealed class ItemEvent : NotificationEvent
    {
        internal ItemEvent(EventType eventType, ItemId itemId, FolderId parentFolderId) : base(eventType)
        {
            ItemId = itemId;
            ParentFolderId = parentFolderId;
        }

        public ItemId ItemId { get; }
        public FolderId ParentFolderId { get; }
    }

    public sealed class FolderEvent : NotificationEvent
    {
        internal FolderEvent(EventType eventType, FolderId folderId) : base(eventType)
        {
            FolderId = folderId;
        }

        public FolderId FolderId { get; }
    }

    public sealed class NotificationEventArgs : EventArgs
    {
        internal NotificationEventArgs(StreamingSubscription subscription, IEnumerable<NotificationEvent> events)
        {
            Subscription = subscription;
            Events = events;
        }

        public StreamingSubscription Subscription { get; }
        public IEnumerable<NotificationEvent> Events { get; }
    }

    public sealed class SubscriptionErrorEventArgs : EventArgs
    {
        internal SubscriptionErrorEventArgs(StreamingSubscription subscription, Exception exception)
        {
            Subscription = subscription;
            Exception = exception;
        }

        public StreamingSubscription Subscription { get; }
        public Exception Exception { get; }
    }

    /// <summary>
    /// Watches all folders of one mailbox. Reports a new item (once its message.txt exists) as Created (and
    /// NewMail in the Inbox), a new mail folder as one Created FolderEvent (its content not reported one by one),
    /// and a removed item or folder as Deleted; only the event types subscribed.
    /// </summary>
    public sealed class StreamingSubscription
    {
        private readonly EventType[] m_eventTypes;
        private readonly string m_mailbox;
        private HashSet<string> m_folders;
        private HashSet<string> m_items;
        private volatile bool m_bActive = true;

        internal StreamingSubscription(ExchangeService service, string mailbox, EventType[] eventTypes)
        {
            Service = service;
            m_mailbox = mailbox;
            m_eventTypes = eventTypes.ToArray();
        }

        /// <summary>The service the subscription was made with (impersonating its mailbox, if it did).</summary>
        public ExchangeService Service { get; }

        internal bool IsActive => m_bActive;

        /// <summary>A request: the subscription reports nothing more once it succeeds.</summary>
        public void Unsubscribe()
        {
            Service.Request();
            m_bActive = false;
        }

        internal void Deactivate()
        {
            m_bActive = false;
        }

        /// <summary>Takes the mailbox as it is now as the base of the next poll.</summary>
        internal void Rebase(string strRoot)
        {
            m_folders = null;
            m_items = null;
            try
            {
                Poll(strRoot);
            }
            catch (ServiceResponseException)
            {
                // The next poll reports it.
            }
        }

        /// <summary>The events since the last poll (none on the first); throws when the mailbox is gone.</summary>
        internal List<NotificationEvent> Poll(string strRoot)
        {
            string strDir = ExchangeStore.MailboxFolder(strRoot, m_mailbox);
            if (strDir == null)
                throw new ServiceResponseException(EwsStore.NoMailbox);
            var mailbox = new EwsLocation(strDir, "");
            var folders = new HashSet<string>(StringComparer.Ordinal);
            var items = new HashSet<string>(StringComparer.Ordinal);
            EwsStore.Snapshot(mailbox, folders, items);
            var events = new List<NotificationEvent>();
            if (m_folders != null)
            {
                var added = new HashSet<string>(folders.Except(m_folders), StringComparer.Ordinal);
                var removed = new HashSet<string>(m_folders.Except(folders), StringComparer.Ordinal);
                Func<string, FolderId> folderId = s => new FolderId(mailbox.Mailbox + "/" + s);
                Func<string, ItemId> itemId = s => new ItemId(mailbox.Mailbox + "/" + s);
                foreach (string strFolder in added.Where(f => !added.Contains(EwsStore.ParentPath(f))).OrderBy(s => s, StringComparer.Ordinal))
                    events.Add(new FolderEvent(EventType.Created, folderId(strFolder)));
                foreach (string strItem in items.Except(m_items).Where(i => !added.Contains(EwsStore.ParentPath(i))).OrderBy(s => s, StringComparer.Ordinal))
                {
                    string strParent = EwsStore.ParentPath(strItem);
                    events.Add(new ItemEvent(EventType.Created, itemId(strItem), folderId(strParent)));
                    if (strParent.Equals("Inbox", StringComparison.OrdinalIgnoreCase))
                        events.Add(new ItemEvent(EventType.NewMail, itemId(strItem), folderId(strParent)));
                }
                foreach (string strItem in m_items.Except(items).Where(i => !removed.Contains(EwsStore.ParentPath(i))).OrderBy(s => s, StringComparer.Ordinal))
                    events.Add(new ItemEvent(EventType.Deleted, itemId(strItem), folderId(EwsStore.ParentPath(strItem))));
                foreach (string strFolder in removed.Where(f => !removed.Contains(EwsStore.ParentPath(f))).OrderBy(s => s, StringComparer.Ordinal))
                    events.Add(new FolderEvent(EventType.Deleted, folderId(strFolder)));
            }
            m_folders = folders;
            m_items = items;
            return events.Where(e => m_eventTypes.Contains(e.EventType)).ToList();
        }
    }

    /// <summary>
    /// Reports the events of its subscriptions from a background thread while open. When the lifetime (minutes)
    /// runs out, or the store stops answering the connection's account, it closes itself and fires OnDisconnect.
    /// A subscription whose mailbox is gone fires OnSubscriptionError and stops reporting.
    /// </summary>
    public sealed class StreamingSubscriptionConnection
    {
        public delegate void NotificationEventDelegate(object sender, NotificationEventArgs args);

        public delegate void SubscriptionErrorDelegate(object sender, SubscriptionErrorEventArgs args);

        private const int PollMilliseconds = 1000;
        private readonly ExchangeService m_service;
        private readonly int m_iLifetimeMinutes;
        private readonly List<StreamingSubscription> m_subscriptions = new List<StreamingSubscription>();
        private readonly object m_lock = new object();
        /// <summary>The token of the running poll thread; null while closed.</summary>
        private object m_run;

        public StreamingSubscriptionConnection(ExchangeService service, int lifetime)
        {
            if (lifetime < 1 || lifetime > 30)
                throw new ArgumentOutOfRangeException(nameof(lifetime), "The lifetime must be between 1 and 30 minutes.");
            m_service = service ?? throw new ArgumentNullException(nameof(service));
            m_iLifetimeMinutes = lifetime;
        }

        public event NotificationEventDelegate OnNotificationEvent;
        public event SubscriptionErrorDelegate OnDisconnect;
        public event SubscriptionErrorDelegate OnSubscriptionError;

        public IEnumerable<StreamingSubscription> CurrentSubscriptions
        {
            get { lock (m_lock) return m_subscriptions.ToArray(); }
        }

        public bool IsOpen
        {
            get { lock (m_lock) return m_run != null; }
        }

        public void AddSubscription(StreamingSubscription subscription)
        {
            if (subscription == null)
                throw new ArgumentNullException(nameof(subscription));
            lock (m_lock)
            {
                if (m_run != null)
                    throw new InvalidOperationException("Subscriptions can't be added to an open connection.");
                if (!m_subscriptions.Contains(subscription))
                    m_subscriptions.Add(subscription);
            }
        }

        /// <summary>A request; what the mailboxes hold at this moment is not reported.</summary>
        public void Open()
        {
            StreamingSubscription[] subscriptions;
            lock (m_lock)
            {
                if (m_run != null)
                    throw new InvalidOperationException("The connection has already opened.");
                if (m_subscriptions.Count == 0)
                    throw new InvalidOperationException("You must add at least one subscription to this connection before it can be opened.");
                subscriptions = m_subscriptions.ToArray();
            }
            string strRoot = m_service.Request().Root;
            foreach (StreamingSubscription subscription in subscriptions)
                subscription.Rebase(strRoot);
            object run = new object();
            lock (m_lock)
            {
                if (m_run != null)
                    throw new InvalidOperationException("The connection has already opened.");
                m_run = run;
            }
            DateTime end = DateTime.UtcNow.AddMinutes(m_iLifetimeMinutes);
            new Thread(() => Run(run, subscriptions, end)) { IsBackground = true, Name = "EWS stand-in streaming connection" }.Start();
        }

        /// <summary>Ends the reporting (OnDisconnect does not fire).</summary>
        public void Close()
        {
            lock (m_lock)
            {
                if (m_run == null)
                    throw new InvalidOperationException("The connection has already been closed.");
                m_run = null;
            }
        }

        private bool IsRunning(object run)
        {
            lock (m_lock) return m_run == run;
        }

        private bool Stop(object run)
        {
            lock (m_lock)
            {
                if (m_run != run)
                    return false;
                m_run = null;
                return true;
            }
        }

        private void Run(object run, StreamingSubscription[] subscriptions, DateTime end)
        {
            while (true)
            {
                Thread.Sleep(PollMilliseconds);
                if (!IsRunning(run))
                    return;
                if (DateTime.UtcNow >= end)
                {
                    if (Stop(run))
                        Raise(OnDisconnect, new SubscriptionErrorEventArgs(null, null));
                    return;
                }
                string strRoot;
                try
                {
                    strRoot = m_service.Request().Root;
                }
                catch (Exception ex)
                {
                    if (Stop(run))
                        Raise(OnDisconnect, new SubscriptionErrorEventArgs(null, ex));
                    return;
                }
                foreach (StreamingSubscription subscription in subscriptions)
                {
                    if (!subscription.IsActive || !IsRunning(run))
                        continue;
                    List<NotificationEvent> events;
                    try
                    {
                        events = subscription.Poll(strRoot);
                    }
                    catch (ServiceResponseException ex)
                    {
                        subscription.Deactivate();
                        Raise(OnSubscriptionError, new SubscriptionErrorEventArgs(subscription, ex));
                        continue;
                    }
                    NotificationEventDelegate handler = OnNotificationEvent;
                    if (events.Count > 0 && handler != null && IsRunning(run))
                    {
                        try
                        {
                            handler(this, new NotificationEventArgs(subscription, events));
                        }
                        catch (Exception)
                        {
                            // A failing handler must not end the polling thread (nor the process).
                        }
                    }
                }
            }
        }

        private void Raise(SubscriptionErrorDelegate handler, SubscriptionErrorEventArgs args)
        {
            try
            {
                handler?.Invoke(this, args);
            }
            catch (Exception)
            {
                // As above: the handler's failure stays with the handler.
            }
        }
    }
}
