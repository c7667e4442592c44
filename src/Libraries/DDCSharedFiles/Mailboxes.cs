/*
 * Keeps the mailboxes to watch, keyed by SMTP address without regard to case, each with its EWS
 * URL and subscription group name, and the record of one subscription group with its name, primary
 * mailbox and member addresses. Mailboxes are filled through AddMailbox and read back through
 * Mailbox. A GroupInfo starts with an empty member list that callers fill.
 */
using System;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;

namespace DDCSharedFiles
{
    public class MailboxInfo
    {
        public string SMTPAddress { get; set; }
        public string EwsUrl { get; set; }
        public string GroupName { get; set; }
    }

    /// <summary>The mailboxes to subscribe, each with its EWS URL and the name of its subscription group.</summary>
    public class Mailboxes
    {
        private readonly Dictionary<string, MailboxInfo> m_mailboxes = new Dictionary<string, MailboxInfo>(StringComparer.OrdinalIgnoreCase);

        public Mailboxes(WebCredentials autodiscoverCredentials, ClassLogger logger, ClassTraceListener traceListener)
        {
            Credentials = autodiscoverCredentials;
        }

        public WebCredentials Credentials { get; set; }

        public void AddMailbox(string strSmtpAddress, string strEwsUrl, string strGroupName, bool bIsOnline)
        {
            if (string.IsNullOrEmpty(strSmtpAddress))
            {
                return;
            }
            // An empty or null address is dropped silently. Adding an address again replaces the
            // earlier entry instead of throwing. A null group name is stored as "".
            m_mailboxes[strSmtpAddress] = new MailboxInfo { SMTPAddress = strSmtpAddress, EwsUrl = strEwsUrl, GroupName = strGroupName ?? "" };
        }

        /// <summary>The mailbox added under that address, or null.</summary>
        public MailboxInfo Mailbox(string strSmtpAddress)
        {
            MailboxInfo info;
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            return strSmtpAddress != null && m_mailboxes.TryGetValue(strSmtpAddress, out info) ? info : null;
        }
    }

    /// <summary>A subscription group: its primary mailbox and the mailboxes subscribed with it.</summary>
    public class GroupInfo
    {
        public GroupInfo(string strName, string strPrimaryMailbox, string strEwsUrl, bool bIsExchange2010, ClassTraceListener traceListener)
        {
            Name = strName;
            PrimaryMailbox = strPrimaryMailbox;
            Mailboxes = new List<string>();
        }

        public string Name { get; private set; }
        public string PrimaryMailbox { get; private set; }
        public List<string> Mailboxes { get; private set; }
    }
}
