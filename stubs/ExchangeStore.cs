// Stand-in: not part of Exchange. The Exchange server that the EWS and management-shell stand-ins play
// is a folder on disk, named by the environment variable EXCHANGE_STORE (layout in README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExchangeStandIn
{
    internal static class ExchangeStore
    {
        /// <summary>The store's folder, or null when it is not set or missing (the server is unreachable).</summary>
        internal static string Root
        {
            get
            {
                string strRoot = Environment.GetEnvironmentVariable("EXCHANGE_STORE");
                return !string.IsNullOrEmpty(strRoot) && Directory.Exists(strRoot) ? strRoot : null;
            }
        }

        /// <summary>Reads `Key=Value` lines; a missing file gives no values.</summary>
        internal static Dictionary<string, string> ReadValues(string strPath)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(strPath))
                return values;
            foreach (string strLine in File.ReadAllLines(strPath))
            {
                int iPos = strLine.IndexOf('=');
                if (iPos > 0)
                    values[strLine.Substring(0, iPos).Trim()] = strLine.Substring(iPos + 1).Trim();
            }
            return values;
        }

        internal static Dictionary<string, string> Server(string strRoot)
        {
            return ReadValues(Path.Combine(strRoot, "server.txt"));
        }

        /// <summary>
        /// The mailbox address of the account, or null when the name or password is wrong. Names are
        /// compared without case and a leading DOMAIN\ is ignored on both sides.
        /// </summary>
        internal static string Logon(string strRoot, string strUser, string strPassword)
        {
            string strPath = Path.Combine(strRoot, "accounts.txt");
            if (strUser == null || !File.Exists(strPath))
                return null;
            foreach (string strLine in File.ReadAllLines(strPath))
            {
                string[] parts = strLine.Split('\t');
                if (parts.Length >= 3 && string.Equals(AccountName(parts[0]), AccountName(strUser), StringComparison.OrdinalIgnoreCase)
                    && parts[1] == strPassword)
                    return parts[2].Trim();
            }
            return null;
        }

        private static string AccountName(string strUser)
        {
            return strUser.Substring(strUser.IndexOf('\\') + 1).Trim();
        }

        /// <summary>The folders of the mailboxes, one a mailbox, named by the smtp address.</summary>
        internal static IEnumerable<string> MailboxFolders(string strRoot)
        {
            string strPath = Path.Combine(strRoot, "mailboxes");
            return Directory.Exists(strPath) ? Directory.GetDirectories(strPath).OrderBy(s => s, StringComparer.OrdinalIgnoreCase) : Enumerable.Empty<string>();
        }

        /// <summary>The folder of one mailbox (address compared without case), or null.</summary>
        internal static string MailboxFolder(string strRoot, string strAddress)
        {
            return MailboxFolders(strRoot).FirstOrDefault(s => string.Equals(Path.GetFileName(s), strAddress, StringComparison.OrdinalIgnoreCase));
        }
    }
}
