// Stand-in: not the real Exchange management shell. Runs the few Exchange cmdlets the back end calls
// (Get-ExchangeServer, Get-Mailbox, New-ManagementRoleAssignment) against the folder store (see ExchangeStore.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace ExchangeStandIn
{
    internal static class ManagementShell
    {
        /// <summary>Get-Mailbox returns at most this many mailboxes unless -ResultSize says otherwise.</summary>
        private const int DefaultResultSize = 1000;

        /// <summary>Runs one command for the account logged on to the session (strAccount, whose mailbox is strAccountMailbox).</summary>
        internal static Collection<PSObject> Run(string strRoot, string strAccount, string strAccountMailbox, Command command)
        {
            switch (command.CommandText.Trim().ToLowerInvariant())
            {
                case "get-exchangeserver":
                    CheckParameters(command);
                    return GetExchangeServer(strRoot);
                case "get-mailbox":
                    CheckParameters(command, "ResultSize", "RecipientTypeDetails");
                    return GetMailbox(strRoot, Parameter(command, "ResultSize"), Parameter(command, "RecipientTypeDetails"));
                case "new-managementroleassignment":
                    CheckParameters(command, "User", "Role");
                    return NewManagementRoleAssignment(strRoot, strAccount, strAccountMailbox, Parameter(command, "User"), Parameter(command, "Role"));
                default:
                    throw new CommandNotFoundException(string.Format(
                        "The term '{0}' is not recognized as the name of a cmdlet, function, script file, or operable program. " +
                        "Check the spelling of the name, or if a path was included, verify that the path is correct and try again.", command.CommandText));
            }
        }

        private static Collection<PSObject> GetExchangeServer(string strRoot)
        {
            Dictionary<string, string> server = ExchangeStore.Server(strRoot);
            return new Collection<PSObject>
            {
                NewObject("Name", Value(server, "Name"), "AdminDisplayVersion", Value(server, "Version"))
            };
        }

        private static Collection<PSObject> GetMailbox(string strRoot, object resultSize, object recipientTypeDetails)
        {
            int iResultSize = DefaultResultSize;
            if (resultSize != null)
            {
                string strSize = resultSize.ToString().Trim();
                if (strSize.Equals("Unlimited", StringComparison.OrdinalIgnoreCase))
                    iResultSize = int.MaxValue;
                else if (!int.TryParse(strSize, out iResultSize) || iResultSize <= 0)
                    throw new RemoteException(string.Format(
                        "Cannot process argument transformation on parameter 'ResultSize'. Cannot convert value \"{0}\" to type \"Unlimited\" or a positive number.", strSize));
            }

            var results = new Collection<PSObject>();
            // Every mailbox of the store is a user mailbox, so a filter without UserMailbox finds none.
            if (recipientTypeDetails != null && !Words(recipientTypeDetails).Contains("UserMailbox", StringComparer.OrdinalIgnoreCase))
                return results;

            foreach (string strFolder in ExchangeStore.MailboxFolders(strRoot).Take(iResultSize))
            {
                string strAddress = Path.GetFileName(strFolder);
                Dictionary<string, string> mailbox = ExchangeStore.ReadValues(Path.Combine(strFolder, "mailbox.txt"));
                results.Add(NewObject(
                    "Name", Value(mailbox, "Name"),
                    "DisplayName", Value(mailbox, "DisplayName"),
                    "PrimarySmtpAddress", strAddress,
                    "SamAccountName", Value(mailbox, "SamAccountName"),
                    "ServerName", Value(mailbox, "ServerName"),
                    "MicrosoftOnlineServicesID", strAddress));
            }
            return results;
        }

        /// <summary>
        /// The user is known when it is the account logged on to the session, a mailbox address, or a mailbox's
        /// Name or SamAccountName (a leading DOMAIN\ ignored, no case). The assignment is not kept in the store.
        /// </summary>
        private static Collection<PSObject> NewManagementRoleAssignment(string strRoot, string strAccount, string strAccountMailbox, object user, object role)
        {
            if (user == null || role == null)
                throw new RemoteException(string.Format(
                    "Cannot process command because of one or more missing mandatory parameters: {0}.", user == null ? "User" : "Role"));

            string strUser = WithoutDomain(user.ToString());
            bool bKnown = string.Equals(strUser, WithoutDomain(strAccount), StringComparison.OrdinalIgnoreCase)
                || string.Equals(strUser, strAccountMailbox, StringComparison.OrdinalIgnoreCase)
                || ExchangeStore.MailboxFolder(strRoot, strUser) != null
                || ExchangeStore.MailboxFolders(strRoot).Any(strFolder =>
                {
                    Dictionary<string, string> mailbox = ExchangeStore.ReadValues(Path.Combine(strFolder, "mailbox.txt"));
                    return string.Equals(Value(mailbox, "Name"), strUser, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(Value(mailbox, "SamAccountName"), strUser, StringComparison.OrdinalIgnoreCase);
                });
            if (!bKnown)
                throw new RemoteException(string.Format("The operation couldn't be performed because object '{0}' couldn't be found on '{1}'.",
                    user, Value(ExchangeStore.Server(strRoot), "Name")));

            string strRole = role.ToString();
            return new Collection<PSObject> { NewObject("Name", strRole + "-" + strUser, "Role", strRole, "User", strUser) };
        }

        /// <summary>Fails as the shell does for a parameter the command does not have.</summary>
        private static void CheckParameters(Command command, params string[] known)
        {
            foreach (var parameter in command.Parameters.Items)
            {
                if (!known.Contains(parameter.Key, StringComparer.OrdinalIgnoreCase))
                    throw new RemoteException(string.Format("A parameter cannot be found that matches parameter name '{0}'.", parameter.Key));
            }
        }

        /// <summary>The value of a named parameter (the last one given), or null when it is not given.</summary>
        private static object Parameter(Command command, string strName)
        {
            return command.Parameters.Items.LastOrDefault(p => string.Equals(p.Key, strName, StringComparison.OrdinalIgnoreCase)).Value;
        }

        /// <summary>The words of a parameter value: a list, or a comma-separated string.</summary>
        private static IEnumerable<string> Words(object value)
        {
            var list = value as IEnumerable;
            IEnumerable<object> items = value is string || list == null ? new[] { value } : list.Cast<object>();
            return items.Where(o => o != null).SelectMany(o => o.ToString().Split(',')).Select(s => s.Trim());
        }

        /// <summary>A value of the store, empty when the store does not give it.</summary>
        private static string Value(Dictionary<string, string> values, string strKey)
        {
            string strValue;
            return values.TryGetValue(strKey, out strValue) ? strValue : "";
        }

        private static string WithoutDomain(string strUser)
        {
            return strUser == null ? "" : strUser.Substring(strUser.IndexOf('\\') + 1).Trim();
        }

        private static PSObject NewObject(params object[] namesAndValues)
        {
            var properties = new List<KeyValuePair<string, object>>();
            for (int i = 0; i < namesAndValues.Length; i += 2)
                properties.Add(new KeyValuePair<string, object>((string)namesAndValues[i], namesAndValues[i + 1]));
            return new PSObject(properties);
        }
    }
}
