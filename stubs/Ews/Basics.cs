// Stand-in for the EWS Managed API, played over the folder store of ExchangeStore.cs: not the real library.
// Only what the back end calls. This file: the enumerations, exceptions and small value types.
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013 }

    public enum ConnectingIdType { SmtpAddress }

    public enum MapiPropertyType { Binary, BinaryArray, Boolean, Integer, Long, String, SystemTime }

    public enum DefaultExtendedPropertySet { Common, Address, PublicStrings, InternetHeaders }

    public enum BasePropertySet { IdOnly, FirstClassProperties }

    public enum BodyType { Text }

    public enum SortDirection { Descending }

    public enum ItemTraversal { Shallow }

    public enum FolderTraversal { Shallow, Deep }

    public enum ConflictResolutionMode { AlwaysOverwrite }

    public enum LogicalOperator { And }

    public enum EventType { NewMail, Deleted, Moved, Copied, Created }

    /// <summary>MsgFolderRoot is the mailbox folder itself; RecoverableItemsDeletions is its "Recoverable Items/Deletions" folder when the store has one.</summary>
    public enum WellKnownFolderName { MsgFolderRoot, RecoverableItemsDeletions }

    /// <summary>The request did not reach the server or was refused before it ran (unreachable store, wrong account).</summary>
    public class ServiceRequestException : Exception
    {
        public ServiceRequestException(string message) : base(message) { }
        public ServiceRequestException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>The server ran the request and answered with an error (object not found, bad impersonation...).</summary>
    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string message) : base(message) { }
        public ServiceResponseException(string message, Exception innerException) : base(message, innerException) { }
    }

    public sealed class WebCredentials
    {
        internal readonly string User;
        internal readonly string Password;

        public WebCredentials(string username, string password)
        {
            User = username;
            Password = password;
        }
    }

    public sealed class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public sealed class ExchangeServerInfo
    {
        internal ExchangeServerInfo(int majorVersion)
        {
            MajorVersion = majorVersion;
        }

        public int MajorVersion { get; }
    }

    /// <summary>UniqueId is "mailbox address/path below the mailbox root" with '/' between the names.</summary>
    public abstract class ServiceId
    {
        internal ServiceId(string uniqueId)
        {
            if (uniqueId == null)
                throw new ArgumentNullException(nameof(uniqueId));
            UniqueId = uniqueId;
        }

        public string UniqueId { get; }

        public override string ToString() => UniqueId;

        public override bool Equals(object obj) => obj != null && obj.GetType() == GetType() && ((ServiceId)obj).UniqueId == UniqueId;

        public override int GetHashCode() => UniqueId.GetHashCode();
    }

    public sealed class ItemId : ServiceId
    {
        public ItemId(string uniqueId) : base(uniqueId) { }
    }

    public sealed class FolderId : ServiceId
    {
        internal FolderId(string uniqueId) : base(uniqueId) { }
    }
}
