// Stand-in for the EWS Managed API, played over the folder store of ExchangeStore.cs: not the real library.
// Only what the back end calls. This file: the service. Each request first checks that the store
// is reachable and that the credentials log on (ExchangeStore.Logon), then works on the mailbox it names.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExchangeStandIn;

namespace Microsoft.Exchange.WebServices.Data
{
    public sealed class ExchangeService
    {
        private readonly ConcurrentDictionary<string, string> m_responseHeaders = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            RequestedServerVersion = requestedServerVersion;
        }

        public ExchangeVersion RequestedServerVersion { get; }
        public WebCredentials Credentials { get; set; }
        /// <summary>Not checked: the store of EXCHANGE_STORE answers whatever the address.</summary>
        public Uri Url { get; set; }
        /// <summary>The mailbox well-known-folder requests and subscriptions work on; the account's own when null.</summary>
        public ImpersonatedUserId ImpersonatedUserId { get; set; }
        /// <summary>Null until a request succeeds.</summary>
        public ExchangeServerInfo ServerInfo { get; private set; }
        /// <summary>The headers of the last successful response: X-BEServer is the server's name.</summary>
        public IDictionary<string, string> HttpResponseHeaders => m_responseHeaders;
        public TimeZoneInfo TimeZone { get; } = TimeZoneInfo.Local;

        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
        {
            return FindFolders(parentFolderId, null, view);
        }

        public FindFoldersResults FindFolders(FolderId parentFolderId, SearchFilter searchFilter, FolderView view)
        {
            if (parentFolderId == null)
                throw new ArgumentNullException(nameof(parentFolderId));
            return FindFolders(Request().LocateFolder(parentFolderId), searchFilter, view);
        }

        public FindFoldersResults FindFolders(WellKnownFolderName parentFolderName, SearchFilter searchFilter, FolderView view)
        {
            return FindFolders(Request().WellKnownFolder(parentFolderName), searchFilter, view);
        }

        /// <summary>The folder's items, newest received first (ties by name).</summary>
        public FindItemsResults<Item> FindItems(FolderId parentFolderId, ItemView view)
        {
            if (parentFolderId == null)
                throw new ArgumentNullException(nameof(parentFolderId));
            if (view == null)
                throw new ArgumentNullException(nameof(view));
            EwsLocation folder = Request().LocateFolder(parentFolderId);
            List<EwsItemSource> all = EwsStore.ChildItems(folder).Select(l => new EwsItemSource(this, l))
                .OrderByDescending(s => s.Received).ThenBy(s => s.Location.RelPath, StringComparer.Ordinal).ToList();
            bool bMore;
            List<Item> page = EwsStore.Page(all, Math.Max(0, view.Offset), view.PageSize, out bMore).Select(s => Item.Create(s, view.PropertySet)).ToList();
            return new FindItemsResults<Item>(page, all.Count, bMore);
        }

        /// <summary>Subscribes the service's mailbox (the impersonated one, else the account's own).</summary>
        public StreamingSubscription SubscribeToStreamingNotificationsOnAllFolders(params EventType[] eventTypes)
        {
            if (eventTypes == null || eventTypes.Length == 0)
                throw new ArgumentException("At least one event type must be given.", nameof(eventTypes));
            return new StreamingSubscription(this, Request().ServiceMailbox().Mailbox, eventTypes);
        }

        private FindFoldersResults FindFolders(EwsLocation parent, SearchFilter searchFilter, FolderView view)
        {
            if (view == null)
                throw new ArgumentNullException(nameof(view));
            var found = new List<EwsLocation>();
            CollectFolders(parent, view.Traversal == FolderTraversal.Deep, found);
            List<EwsLocation> matching = found.Where(l => searchFilter == null || searchFilter.Matches(new EwsFolderSource(l))).ToList();
            bool bMore;
            List<Folder> page = EwsStore.Page(matching, view.Offset, view.PageSize, out bMore).Select(l => new Folder(this, l, view.PropertySet)).ToList();
            return new FindFoldersResults(page, matching.Count, bMore);
        }

        private static void CollectFolders(EwsLocation parent, bool bDeep, List<EwsLocation> found)
        {
            foreach (EwsLocation child in EwsStore.ChildFolders(parent))
            {
                found.Add(child);
                if (bDeep)
                    CollectFolders(child, true, found);
            }
        }

        /// <summary>
        /// Starts a request: the store must be reachable, the credentials must log on and an impersonated mailbox
        /// must exist. Fills ServerInfo and HttpResponseHeaders from server.txt.
        /// </summary>
        internal EwsRequest Request()
        {
            string strRoot = ExchangeStore.Root;
            if (strRoot == null)
                throw new ServiceRequestException("The request failed. Unable to connect to the remote server");
            WebCredentials credentials = Credentials;
            string strAccountMailbox = credentials == null ? null : ExchangeStore.Logon(strRoot, credentials.User, credentials.Password);
            if (strAccountMailbox == null)
                throw new ServiceRequestException("The request failed. The remote server returned an error: (401) Unauthorized.");
            string strMailbox = strAccountMailbox;
            ImpersonatedUserId impersonated = ImpersonatedUserId;
            if (impersonated != null)
            {
                string strDir = string.IsNullOrEmpty(impersonated.Id) ? null : ExchangeStore.MailboxFolder(strRoot, impersonated.Id);
                if (strDir == null)
                    throw new ServiceResponseException("The impersonation principal name is invalid.");
                strMailbox = Path.GetFileName(strDir);
            }
            Dictionary<string, string> server = ExchangeStore.Server(strRoot);
            string strValue;
            Match version = Regex.Match(server.TryGetValue("Version", out strValue) ? strValue : "", @"(\d+)\.\d+");
            ServerInfo = new ExchangeServerInfo(version.Success ? int.Parse(version.Groups[1].Value) : 0);
            if (server.TryGetValue("Name", out strValue) && strValue.Length > 0)
                m_responseHeaders["X-BEServer"] = strValue;
            else
                m_responseHeaders.TryRemove("X-BEServer", out strValue);
            return new EwsRequest(strRoot, strMailbox);
        }
    }

    /// <summary>A request that passed the checks: the store and the mailbox the service works on.</summary>
    internal sealed class EwsRequest
    {
        internal readonly string Root;
        private readonly string m_mailbox;

        internal EwsRequest(string root, string mailbox)
        {
            Root = root;
            m_mailbox = mailbox;
        }

        /// <summary>The root folder of the service's mailbox.</summary>
        internal EwsLocation ServiceMailbox()
        {
            string strDir = ExchangeStore.MailboxFolder(Root, m_mailbox);
            if (strDir == null)
                throw new ServiceResponseException(EwsStore.NoMailbox);
            return new EwsLocation(strDir, "");
        }

        internal EwsLocation WellKnownFolder(WellKnownFolderName name)
        {
            EwsLocation root = ServiceMailbox();
            if (name == WellKnownFolderName.MsgFolderRoot)
                return root;
            EwsLocation deletions = root.Child("Recoverable Items").Child("Deletions");
            if (!Directory.Exists(deletions.FullPath))
                throw new ServiceResponseException(EwsStore.FolderNotFound);
            return deletions;
        }

        /// <summary>The folder an id names, in the mailbox the id names.</summary>
        internal EwsLocation LocateFolder(FolderId id)
        {
            return EwsStore.Locate(Root, id.UniqueId, false) ?? throw new ServiceResponseException(EwsStore.FolderNotFound);
        }

        /// <summary>The item an id names, in the mailbox the id names.</summary>
        internal EwsLocation LocateItem(ItemId id)
        {
            return EwsStore.Locate(Root, id.UniqueId, true) ?? throw new ServiceResponseException(EwsStore.ObjectNotFound);
        }
    }
}
