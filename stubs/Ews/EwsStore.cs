// Stand-in for the EWS Managed API, played over the folder store of ExchangeStore.cs: not the real library.
// This file: the EWS stand-in's own store helpers. Where folders and items are, their ids, message.txt,
// properties.txt (extended properties saved by Item.Update) and mailbox snapshots for streaming.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Exchange.WebServices.Data;

namespace ExchangeStandIn
{
    /// <summary>A mail folder or item: the mailbox (its folder's name) and the path below the mailbox root.</summary>
    internal sealed class EwsLocation
    {
        internal readonly string Mailbox;
        internal readonly string MailboxDir;
        /// <summary>Names below the mailbox root joined by '/'; empty for the root.</summary>
        internal readonly string RelPath;

        internal EwsLocation(string mailboxDir, string relPath)
        {
            Mailbox = Path.GetFileName(mailboxDir);
            MailboxDir = mailboxDir;
            RelPath = relPath;
        }

        internal bool IsRoot => RelPath.Length == 0;
        internal string FullPath => IsRoot ? MailboxDir : Path.Combine(MailboxDir, RelPath.Replace('/', Path.DirectorySeparatorChar));
        internal string UniqueId => Mailbox + "/" + RelPath;
        internal string Name => RelPath.Substring(RelPath.LastIndexOf('/') + 1);
        internal string[] Names => IsRoot ? new string[0] : RelPath.Split('/');
        internal EwsLocation Parent => IsRoot ? null : new EwsLocation(MailboxDir, EwsStore.ParentPath(RelPath));
        internal EwsLocation Child(string name) => new EwsLocation(MailboxDir, IsRoot ? name : RelPath + "/" + name);
    }

    /// <summary>The header lines and body of an item's message.txt.</summary>
    internal sealed class EwsMessage
    {
        internal readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal string Body = "";

        internal string Header(string strName)
        {
            string strValue;
            return Headers.TryGetValue(strName, out strValue) ? strValue : null;
        }

        /// <summary>Header lines up to the first blank line (folded lines joined), then the body text as it is.</summary>
        internal static EwsMessage Read(string strItemDir)
        {
            var message = new EwsMessage();
            string strText = File.ReadAllText(Path.Combine(strItemDir, EwsStore.MessageFile), Encoding.UTF8);
            int iPos = 0;
            string strLast = null;
            while (iPos < strText.Length)
            {
                int iEnd = strText.IndexOf('\n', iPos);
                string strLine = (iEnd < 0 ? strText.Substring(iPos) : strText.Substring(iPos, iEnd - iPos)).TrimEnd('\r');
                iPos = iEnd < 0 ? strText.Length : iEnd + 1;
                if (strLine.Length == 0)
                    break;
                if ((strLine[0] == ' ' || strLine[0] == '\t') && strLast != null)
                {
                    message.Headers[strLast] += " " + strLine.Trim();
                    continue;
                }
                int iColon = strLine.IndexOf(':');
                if (iColon <= 0)
                    continue;
                strLast = strLine.Substring(0, iColon).Trim();
                message.Headers[strLast] = strLine.Substring(iColon + 1).Trim();
            }
            message.Body = strText.Substring(iPos);
            return message;
        }
    }

    internal static class EwsStore
    {
        internal const string MessageFile = "message.txt";
        internal const string PropertiesFile = "properties.txt";
        internal const string InlineFolder = "inline";
        internal const string RootDisplayName = "Top of Information Store";
        internal const string FolderNotFound = "The specified folder could not be found in the store.";
        internal const string ObjectNotFound = "The specified object was not found in the store.";
        internal const string NoMailbox = "The SMTP address has no mailbox associated with it.";

        /// <summary>Serialises this process's reads and writes of properties.txt.</summary>
        private static readonly object s_fileLock = new object();

        internal static bool IsItemName(string strName) => strName.EndsWith(".item", StringComparison.OrdinalIgnoreCase);

        internal static string ParentPath(string strRelPath)
        {
            int iSlash = strRelPath.LastIndexOf('/');
            return iSlash < 0 ? "" : strRelPath.Substring(0, iSlash);
        }

        /// <summary>
        /// The folder (bItem false) or item an id names, or null when the store has no such mailbox, folder or
        /// item. A string that is no id of this store throws "Id is malformed.".
        /// </summary>
        internal static EwsLocation Locate(string strRoot, string strUniqueId, bool bItem)
        {
            // Ids in this stub are the mailbox folder name, a slash and a path below it, and the
            // shape of that path is checked here; real EWS ids are opaque base64 strings issued by
            // the server.
            int iSlash = strUniqueId == null ? -1 : strUniqueId.IndexOf('/');
            if (iSlash <= 0)
                throw new ServiceResponseException("Id is malformed.");
            string strRel = strUniqueId.Substring(iSlash + 1);
            string[] names = strRel.Length == 0 ? new string[0] : strRel.Split('/');
            bool bBadName = names.Any(n => n.Length == 0 || n == "." || n == ".." || n.IndexOf('\\') >= 0);
            bool bItemShape = names.Length > 0 && IsItemName(names[names.Length - 1]) && names.Take(names.Length - 1).All(n => !IsItemName(n));
            bool bFolderShape = names.All(n => !IsItemName(n));
            if (bBadName || (bItem ? !bItemShape : !bFolderShape))
                throw new ServiceResponseException("Id is malformed.");
            string strMailboxDir = ExchangeStore.MailboxFolder(strRoot, strUniqueId.Substring(0, iSlash));
            if (strMailboxDir == null)
                return null;
            var location = new EwsLocation(strMailboxDir, strRel);
            bool bExists = bItem ? File.Exists(Path.Combine(location.FullPath, MessageFile)) : Directory.Exists(location.FullPath);
            return bExists ? location : null;
        }

        private static string[] SubfolderNames(string strPath)
        {
            try
            {
                return Directory.GetDirectories(strPath).Select(Path.GetFileName).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch (IOException)
            {
                return new string[0];
            }
            catch (UnauthorizedAccessException)
            {
                return new string[0];
            }
        }

        /// <summary>The mail folders directly below a folder, by name.</summary>
        internal static List<EwsLocation> ChildFolders(EwsLocation folder)
        {
            return SubfolderNames(folder.FullPath).Where(n => !IsItemName(n)).Select(folder.Child).ToList();
        }

        /// <summary>The items of a folder: `.item` folders whose message.txt exists.</summary>
        internal static List<EwsLocation> ChildItems(EwsLocation folder)
        {
            return SubfolderNames(folder.FullPath).Where(IsItemName).Select(folder.Child)
                .Where(l => File.Exists(Path.Combine(l.FullPath, MessageFile))).ToList();
        }

        /// <summary>Adds the paths of all mail folders and items below a folder.</summary>
        internal static void Snapshot(EwsLocation folder, HashSet<string> folders, HashSet<string> items)
        {
            foreach (string strName in SubfolderNames(folder.FullPath))
            {
                EwsLocation child = folder.Child(strName);
                if (!IsItemName(strName))
                {
                    folders.Add(child.RelPath);
                    Snapshot(child, folders, items);
                }
                else if (File.Exists(Path.Combine(child.FullPath, MessageFile)))
                    items.Add(child.RelPath);
            }
        }

        internal static List<T> Page<T>(List<T> all, int iOffset, int iPageSize, out bool bMoreAvailable)
        {
            List<T> page = all.Skip(iOffset).Take(iPageSize).ToList();
            bMoreAvailable = iOffset + page.Count < all.Count;
            return page;
        }

        /// <summary>`Name &lt;addr&gt;` or bare addresses, comma-separated (commas inside quotes or brackets don't split).</summary>
        internal static List<EmailAddress> ParseAddresses(string strValue)
        {
            var addresses = new List<EmailAddress>();
            if (string.IsNullOrWhiteSpace(strValue))
                return addresses;
            var parts = new List<string>();
            bool bQuoted = false, bBracket = false;
            int iStart = 0;
            for (int i = 0; i <= strValue.Length; i++)
            {
                char c = i < strValue.Length ? strValue[i] : ',';
                if (c == '"') bQuoted = !bQuoted;
                else if (c == '<') bBracket = true;
                else if (c == '>') bBracket = false;
                else if (c == ',' && (i == strValue.Length || (!bQuoted && !bBracket)))
                {
                    parts.Add(strValue.Substring(iStart, i - iStart).Trim());
                    iStart = i + 1;
                }
            }
            foreach (string strPart in parts.Where(p => p.Length > 0))
            {
                int iLt = strPart.LastIndexOf('<'), iGt = strPart.LastIndexOf('>');
                string strAddress = iLt >= 0 && iGt > iLt ? strPart.Substring(iLt + 1, iGt - iLt - 1).Trim() : strPart.Trim('"', ' ');
                string strName = iLt >= 0 && iGt > iLt ? strPart.Substring(0, iLt).Trim().Trim('"').Trim() : "";
                addresses.Add(new EmailAddress(strName.Length > 0 ? strName : strAddress, strAddress));
            }
            return addresses;
        }

        /// <summary>A Date: header (RFC 2822 or ISO 8601; no zone means UTC) as UTC, or null.</summary>
        internal static DateTime? ParseDate(string strValue)
        {
            if (string.IsNullOrWhiteSpace(strValue))
                return null;
            string s = Regex.Replace(strValue, @"\([^)]*\)", " ").Trim();
            s = Regex.Replace(s, @"^[A-Za-z]{3},\s*", "");   // the weekday says nothing more and may disagree
            s = Regex.Replace(s, @"\s+(GMT|UTC|UT)$", " +00:00");
            s = Regex.Replace(s, @"\s([+-])(\d\d)(\d\d)$", " $1$2:$3");
            DateTimeOffset date;
            if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowWhiteSpaces, out date))
                return date.UtcDateTime;
            return null;
        }

        // ---- properties.txt: one property a line, "key<TAB>MapiType<TAB>value" -----------------------------
        // key: tag:0x0FFF | {property-set guid}:name:Name | {property-set guid}:id:34230 ; names and String values
        // escape \ TAB CR LF as \\ \t \r \n; Boolean True/False; Integer decimal; SystemTime ISO 8601 UTC;
        // Binary base64; BinaryArray base64 values joined by ','. Blank lines and lines starting with # are skipped.

        internal static string TagKey(int iTag) => "tag:0x" + iTag.ToString("X4", CultureInfo.InvariantCulture);

        internal static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length)
                {
                    sb.Append(s[i]);
                    continue;
                }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'r' ? '\r' : c == 'n' ? '\n' : c);
            }
            return sb.ToString();
        }

        /// <summary>"key\tType" of a properties.txt line in the form ExtendedPropertyDefinition.FullKey has, or null.</summary>
        private static string LineKey(string strLine, out MapiPropertyType type, out string strValue)
        {
            type = MapiPropertyType.String;
            strValue = null;
            string[] parts = strLine.Split('\t');
            if (parts.Length != 3 || strLine.StartsWith("#") || !Enum.TryParse(parts[1].Trim(), true, out type))
                return null;
            strValue = parts[2];
            string strKey = parts[0].Trim();
            if (strKey.StartsWith("tag:", StringComparison.OrdinalIgnoreCase))
            {
                string strNumber = strKey.Substring(4);
                int iTag;
                bool bHex = strNumber.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
                if (!int.TryParse(bHex ? strNumber.Substring(2) : strNumber, bHex ? NumberStyles.HexNumber : NumberStyles.Integer, CultureInfo.InvariantCulture, out iTag))
                    return null;
                return TagKey(iTag) + "\t" + type;
            }
            string[] named = strKey.Split(new[] { ':' }, 3);
            Guid guid;
            if (named.Length != 3 || !Guid.TryParse(named[0], out guid))
                return null;
            string strKind = named[1].ToLowerInvariant();
            int iId;
            if (strKind == "id" && int.TryParse(named[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out iId))
                return guid.ToString("B") + ":id:" + iId.ToString(CultureInfo.InvariantCulture) + "\t" + type;
            return strKind == "name" ? guid.ToString("B") + ":name:" + named[2] + "\t" + type : null;
        }

        /// <summary>The saved extended properties of an item (or folder), by "key\tType".</summary>
        internal static Dictionary<string, object> ReadProperties(string strDir)
        {
            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            string strPath = Path.Combine(strDir, PropertiesFile);
            string[] lines;
            lock (s_fileLock)
            {
                if (!File.Exists(strPath))
                    return values;
                lines = File.ReadAllLines(strPath, Encoding.UTF8);
            }
            foreach (string strLine in lines)
            {
                MapiPropertyType type;
                string strValue;
                string strKey = LineKey(strLine, out type, out strValue);
                if (strKey == null)
                    continue;
                try
                {
                    values[strKey] = Decode(type, strValue);
                }
                catch (FormatException)
                {
                }
                catch (OverflowException)
                {
                }
            }
            return values;
        }

        /// <summary>Saves values into an item's properties.txt, replacing the lines of the same properties.</summary>
        internal static void WriteProperties(string strDir, ICollection<ExtendedProperty> changes)
        {
            string strPath = Path.Combine(strDir, PropertiesFile);
            lock (s_fileLock)
            {
                var lines = File.Exists(strPath) ? File.ReadAllLines(strPath, Encoding.UTF8).ToList() : new List<string>();
                foreach (ExtendedProperty change in changes)
                {
                    ExtendedPropertyDefinition definition = change.PropertyDefinition;
                    lines.RemoveAll(l =>
                    {
                        MapiPropertyType type;
                        string strValue;
                        return LineKey(l, out type, out strValue) == definition.FullKey;
                    });
                    lines.Add(definition.Key + "\t" + definition.MapiType + "\t" + Encode(definition.MapiType, change.Value));
                }
                File.WriteAllLines(strPath, lines, new UTF8Encoding(false));
            }
        }

        /// <summary>A value given to SetExtendedProperty, in the type its MAPI type keeps (SystemTime in UTC).</summary>
        internal static object Coerce(MapiPropertyType type, object value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            switch (type)
            {
                case MapiPropertyType.String: return Convert.ToString(value, CultureInfo.InvariantCulture);
                case MapiPropertyType.Boolean: return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                case MapiPropertyType.Integer: return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case MapiPropertyType.SystemTime:
                    DateTime date = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                    return date.Kind == DateTimeKind.Utc ? date : date.ToUniversalTime();
                case MapiPropertyType.Binary:
                    return value as byte[] ?? throw new ArgumentException("A Binary property takes a byte[] value.", nameof(value));
                default:
                    var arrays = value as IEnumerable<byte[]>;
                    return arrays?.ToArray() ?? throw new ArgumentException("A BinaryArray property takes byte[] values.", nameof(value));
            }
        }

        private static string Encode(MapiPropertyType type, object value)
        {
            switch (type)
            {
                case MapiPropertyType.String: return Escape((string)value);
                case MapiPropertyType.Boolean: return (bool)value ? "True" : "False";
                case MapiPropertyType.Integer: return ((int)value).ToString(CultureInfo.InvariantCulture);
                case MapiPropertyType.SystemTime: return ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
                case MapiPropertyType.Binary: return Convert.ToBase64String((byte[])value);
                default: return string.Join(",", ((byte[][])value).Select(Convert.ToBase64String));
            }
        }

        private static object Decode(MapiPropertyType type, string strValue)
        {
            switch (type)
            {
                case MapiPropertyType.String: return Unescape(strValue);
                case MapiPropertyType.Boolean: return bool.Parse(strValue.Trim());
                case MapiPropertyType.Integer: return int.Parse(strValue.Trim(), CultureInfo.InvariantCulture);
                case MapiPropertyType.SystemTime:
                    return DateTime.Parse(strValue.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                case MapiPropertyType.Binary: return Convert.FromBase64String(strValue.Trim());
                default:
                    return strValue.Trim().Length == 0 ? new byte[0][] : strValue.Split(',').Select(s => Convert.FromBase64String(s.Trim())).ToArray();
            }
        }
    }
}
