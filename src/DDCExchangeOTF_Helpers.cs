/*
 * Turns Exchange events into local records and alert e-mails. Each mailbox gets its own streaming
 * subscription through a service that impersonates it. Items and folders are bound with retries,
 * and folder items are paged lazily, newest first, into the include or exclude item handlers.
 * Findings records and error records are written as uniquely named files under the profile's cache
 * folders, and the profile's current error goes to an .err file. An alert file is reloaded only
 * when its write time changes, and each alert is sent over SMTP and then stored as a row in the
 * database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using DDCSharedFiles;
using Microsoft.Exchange.WebServices.Data;

namespace LansaZo
{
    public partial class DDCExchangeOTF : IDisposable
    {
        #region Folder property definitions (standard MAPI tags)
        /// <summary>
        /// Extended MAPI property definitions addressed by tag and type, shared by every instance
        /// for binding and tagging folders and items.
        /// </summary>
        public static readonly ExtendedPropertyDefinition Prop_PR_IS_HIDDEN = new ExtendedPropertyDefinition(0x10F4, MapiPropertyType.Boolean);
        public static readonly ExtendedPropertyDefinition Prop_FolderPath = new ExtendedPropertyDefinition(0x66B5, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition Prop_PR_CREATION_TIME = new ExtendedPropertyDefinition(0x3007, MapiPropertyType.SystemTime);
        public static readonly ExtendedPropertyDefinition Prop_PR_COMMENT = new ExtendedPropertyDefinition(0x3004, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition Prop_PR_LAST_MODIFICATION_TIME = new ExtendedPropertyDefinition(0x3008, MapiPropertyType.SystemTime);
        public static readonly ExtendedPropertyDefinition Prop_PR_HAS_RULES = new ExtendedPropertyDefinition(0x663A, MapiPropertyType.Boolean);
        public static readonly ExtendedPropertyDefinition Prop_PR_FOLDER_TYPE = new ExtendedPropertyDefinition(0x3601, MapiPropertyType.Integer);
        public static readonly ExtendedPropertyDefinition Prop_PR_START_DATE_ETC = new ExtendedPropertyDefinition(0x301B, MapiPropertyType.Binary);
        public static readonly ExtendedPropertyDefinition Prop_PR_POLICY_TAG = new ExtendedPropertyDefinition(0x3019, MapiPropertyType.Binary);
        public static readonly ExtendedPropertyDefinition Prop_PR_RETENTION_PERIOD = new ExtendedPropertyDefinition(0x301A, MapiPropertyType.Integer);
        public static readonly ExtendedPropertyDefinition Prop_PR_RETENTION_FLAGS = new ExtendedPropertyDefinition(0x301D, MapiPropertyType.Integer);
        public static readonly ExtendedPropertyDefinition Prop_PR_ARCHIVE_TAG = new ExtendedPropertyDefinition(0x3018, MapiPropertyType.Binary);
        public static readonly ExtendedPropertyDefinition Prop_PR_ARCHIVE_PERIOD = new ExtendedPropertyDefinition(0x301E, MapiPropertyType.Integer);
        public static readonly ExtendedPropertyDefinition Prop_PR_ARCHIVE_DATE = new ExtendedPropertyDefinition(0x301F, MapiPropertyType.SystemTime);
        /// <summary>
        /// Uses the same tag and type as Prop_PR_IS_HIDDEN, so both names read and write one
        /// property.
        /// </summary>
        public static readonly ExtendedPropertyDefinition Prop_PR_ATTR_HIDDEN = new ExtendedPropertyDefinition(0x10F4, MapiPropertyType.Boolean);
        public static readonly ExtendedPropertyDefinition Prop_PR_ATTR_READONLY = new ExtendedPropertyDefinition(0x10F6, MapiPropertyType.Boolean);
        public static readonly ExtendedPropertyDefinition Prop_PR_ATTR_SYSTEM = new ExtendedPropertyDefinition(0x10F5, MapiPropertyType.Boolean);
        public static readonly ExtendedPropertyDefinition Prop_PR_FOLDER_CHILD_COUNT = new ExtendedPropertyDefinition(0x6638, MapiPropertyType.Integer);
        public static readonly ExtendedPropertyDefinition Prop_PR_CONTENT_UNREAD = new ExtendedPropertyDefinition(0x3603, MapiPropertyType.Integer);
        public static readonly ExtendedPropertyDefinition Prop_PR_CONTENT_COUNT = new ExtendedPropertyDefinition(0x3602, MapiPropertyType.Integer);
        public static readonly ExtendedPropertyDefinition Prop_PR_CONTAINER_CLASS = new ExtendedPropertyDefinition(0x3613, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition Prop_PR_ENTRYID = new ExtendedPropertyDefinition(0x0FFF, MapiPropertyType.Binary);
        public static readonly ExtendedPropertyDefinition Prop_PR_STORE_ENTRYID = new ExtendedPropertyDefinition(0x0FFB, MapiPropertyType.Binary);
        public static readonly ExtendedPropertyDefinition Prop_PR_EXTENDED_FOLDER_FLAGS = new ExtendedPropertyDefinition(0x36DA, MapiPropertyType.Binary);
        #endregion

        /// <summary>Last write time of EmailAlertInfo.dat when it was last read.</summary>
        private DateTime m_dtAlertInfoWriteTime;

        /// <summary>The mailbox of the event being handled, named in alert e-mails.</summary>
        private string m_strMailboxForAlert = "";

        public void Dispose()
        {
            // Runs the disposing overload first, then tells the runtime not to finalize this
            // object, so cleanup is not run a second time.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>The profile's output folders: findings records go to Success, error records to Failed.</summary>
        private void InitializeComponent(XMLManager.Profile objProfile)
        {
            string strProfileFolder = m_DllFolderPath + "\\DDCModule\\ExchCache\\" + objProfile.Name;
            m_ExchSuccessFilePath = strProfileFolder + "\\Success";
            m_ExchFailedFilePath = strProfileFolder + "\\Failed";
            Directory.CreateDirectory(m_ExchSuccessFilePath);
            Directory.CreateDirectory(m_ExchFailedFilePath);
        }

        /// <summary>
        /// Routes the record to the Success folder set by InitializeComponent; the profile name
        /// plays no part in the path.
        /// </summary>
        private void CommitToFileSuccess(string strContent, string strExtension, string strProfileName)
        {
            CommitToFile(m_ExchSuccessFilePath, strContent, strExtension);
        }

        /// <summary>
        /// Routes the record to the Failed folder set by InitializeComponent, so
        /// InitializeComponent must run first or the folder path is unset.
        /// </summary>
        private void CommitToFileFailed(string strContent, string strExtension, string strProfileName)
        {
            CommitToFile(m_ExchFailedFilePath, strContent, strExtension);
        }

        /// <summary>Writes one record as a new file of the folder; an IOException goes to the caller.</summary>
        private static void CommitToFile(string strFolder, string strContent, string strExtension)
        {
            // Recreates the folder in case it was removed after InitializeComponent; this does
            // nothing when the folder already exists.
            Directory.CreateDirectory(strFolder);
            // The name is a 17-digit local timestamp down to milliseconds, an underscore, 32 hex
            // digits of a new GUID, then the extension, which must carry its own dot. Names
            // therefore sort by time and stay unique even when two records share a millisecond.
            string strFile = strFolder + "\\" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N") + strExtension;
            File.WriteAllText(strFile, strContent);
        }

        /// <summary>Keeps the profile's current error in Profiles\&lt;profile id&gt;.err; an empty error clears it.</summary>
        private void UpdateOTFErrorToProfile(string strError, string strProfileId)
        {
            // With no profiles folder or profile id no path can be built, so the call does
            // nothing.
            if (string.IsNullOrEmpty(m_ProfileFolderpath) || string.IsNullOrEmpty(strProfileId))
            {
                return;
            }
            try
            {
                // For example, profile id "P7" gives m_ProfileFolderpath\P7.err.
                string strFile = m_ProfileFolderpath + "\\" + strProfileId + ".err";
                if (string.IsNullOrEmpty(strError))
                {
                    // File.Delete does not throw when the file is absent, so clearing an error
                    // that was never written is harmless.
                    File.Delete(strFile);
                }
                else
                {
                    Directory.CreateDirectory(m_ProfileFolderpath);
                    File.WriteAllText(strFile, strError);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so a profile error that cannot be stored never
                // interrupts event handling.
                WriteErrorLog("Function Name : UpdateOTFErrorToProfile , Error :" + ex.Message);
            }
        }

        #region Subscriptions
        private void AddAllSubscriptions(EwsEditorAppSettings oAppSettings, ExchangeService objService, ClassLogger Logger, ref string strErrorMsg)
        {
            // Iterates over a copy of the keys, so the group dictionary can change during
            // subscribing without breaking the loop.
            foreach (string sGroup in _groups.Keys.ToList())
            {
                // Stops between groups once the worker thread is told to stop; groups not yet
                // reached stay unsubscribed.
                if (!m_bIsThreadRunning)
                {
                    break;
                }
                AddGroupSubscriptions(sGroup, oAppSettings, objService, Logger, ref strErrorMsg);
                // A group that ended with no connection reports ErrorString, but only when no
                // earlier group has already set an error, so the first error is the one kept.
                if (!_connections.ContainsKey(sGroup) && string.IsNullOrEmpty(strErrorMsg))
                {
                    strErrorMsg = ErrorString;
                }
            }
        }

        /// <summary>
        /// Subscribes one mailbox, through a service of its own that impersonates it, to the events OnEvent
        /// handles. The service is built from the app settings, since the reconnect path passes none.
        /// </summary>
        private StreamingSubscription AddSubscription(string strMailbox, GroupInfo group, EwsEditorAppSettings oAppSettings, ExchangeService objService)
        {
            // The ExchangeVersion follows the app setting: Exchange2010_SP1 when bIsExchange2k10
            // is set, otherwise Exchange2013.
            ExchangeService service = new ExchangeService(oAppSettings.bIsExchange2k10 ? ExchangeVersion.Exchange2010_SP1 : ExchangeVersion.Exchange2013);
            service.Credentials = new WebCredentials(oAppSettings.UserName, oAppSettings.Password);
            service.Url = new Uri("https://" + oAppSettings.DomainIP + "/EWS/Exchange.asmx");
            service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, strMailbox);
            // These five event types cover every mailbox folder; events of any other type are
            // never delivered to this subscription.
            StreamingSubscription subscription = service.SubscribeToStreamingNotificationsOnAllFolders(
                EventType.NewMail, EventType.Created, EventType.Deleted, EventType.Moved, EventType.Copied);
            // The dictionary is created on first use.
            if (_subscriptions == null)
            {
                _subscriptions = new Dictionary<string, StreamingSubscription>();
            }
            // Resubscribing a mailbox replaces its earlier entry, so the map holds one
            // subscription per mailbox.
            _subscriptions[strMailbox] = subscription;
            return subscription;
        }
        #endregion

        #region Bind with retries
        /// <summary>Binds the item up to m_iAttempWhenFailed times, as GetStreamIfLoadFailed loads.</summary>
        private bool GetItemBindIfLoadFailed(ExchangeService service, ItemId itemId, PropertySet propertySet, ref Item item, ref string strErrorReturn)
        {
            Item bound = null;
            // The lambda stores the result in a local. The ref item is replaced only after a
            // successful bind, so on failure the caller keeps whatever it passed in.
            if (!BindWithRetries(() => bound = Item.Bind(service, itemId, propertySet), ref strErrorReturn))
            {
                return false;
            }
            item = bound;
            return true;
        }

        /// <summary>
        /// The folder counterpart of GetItemBindIfLoadFailed: it retries Folder.Bind and replaces
        /// the ref folder only on success.
        /// </summary>
        private bool GetLoadFolderIfFailed(ExchangeService service, FolderId folderId, PropertySet propertySet, ref Folder folder, ref string strErrorReturn)
        {
            Folder bound = null;
            if (!BindWithRetries(() => bound = Folder.Bind(service, folderId, propertySet), ref strErrorReturn))
            {
                return false;
            }
            folder = bound;
            return true;
        }

        /// <summary>Runs the bind until it succeeds, at most m_iAttempWhenFailed times while the thread runs; the last error stays in strErrorReturn.</summary>
        private bool BindWithRetries(Action bind, ref string strErrorReturn)
        {
            // For example, with m_iAttempWhenFailed = 3 and every try failing, there are three
            // binds and three 400 ms pauses before false is returned. With zero attempts, or a
            // stopped thread, nothing is tried and strErrorReturn keeps its incoming value.
            for (int c = 1; c <= m_iAttempWhenFailed && m_bIsThreadRunning; c++)
            {
                // Cleared at the start of each try, so a success returns an empty error even after
                // earlier failures.
                strErrorReturn = "";
                try
                {
                    bind();
                    return true;
                }
                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;
                    // The pause also follows the final failed try, which delays the false result
                    // by another 400 ms.
                    System.Threading.Thread.Sleep(400);
                }
            }
            return false;
        }
        #endregion

        /// <summary>The binary property as a hex string, or "" when the item does not have it.</summary>
        private string GetExtendedProp_Byte_AsString(Item item, ExtendedPropertyDefinition propertyDefinition)
        {
            byte[] bytes;
            // TryGetProperty returns false when the property is absent, so items without the tag
            // give "" rather than an exception.
            if (item.TryGetProperty(propertyDefinition, out bytes) && bytes != null)
            {
                // BitConverter gives "0A-FF" for {0x0A, 0xFF}; removing the dashes leaves "0AFF",
                // in upper case.
                return BitConverter.ToString(bytes).Replace("-", "");
            }
            return "";
        }

        /// <summary>
        /// Reverses GetExtendedProp_Byte_AsString: "0AFF" gives {0x0A, 0xFF}.
        /// </summary>
        private static byte[] HexStringToByteArray(string hex)
        {
            // Integer division drops a trailing odd character, so "0AF" gives one byte. A null
            // string throws, and non-hex pairs make Convert.ToByte throw FormatException.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        #region Appointment tagging
        /// <summary>
        /// Writes one tag to the appointment and saves it at once; failures are logged, not thrown.
        /// </summary>
        private void SetGuidInAppointement(Appointment appointment, ExtendedPropertyDefinition customTag, string strGuid)
        {
            try
            {
                appointment.SetExtendedProperty(customTag, strGuid);
                // AlwaysOverwrite makes the local values win if the server copy changed since the
                // appointment was loaded.
                appointment.Update(ConflictResolutionMode.AlwaysOverwrite);
            }
            catch (Exception ex)
            {
                WriteErrorLog("Failed: SetGuidInAppointement due to " + ex.Message);
            }
        }

        /// <summary>Tags an appointment as the item branch tags a message: each tag only when it has a value.</summary>
        private void SetPropInAppointement(Appointment appointment, ExtendedPropertyDefinition itemTag, ExtendedPropertyDefinition complianceTag,
            ExtendedPropertyDefinition emailPathTag, ExtendedPropertyDefinition profileChecksumTag, string strItemTagValue, string strComplianceValue,
            string strEmailPath, string strProfileChecksum)
        {
            try
            {
                if (!string.IsNullOrEmpty(strItemTagValue))
                {
                    appointment.SetExtendedProperty(itemTag, strItemTagValue);
                }
                if (!string.IsNullOrEmpty(strComplianceValue))
                {
                    appointment.SetExtendedProperty(complianceTag, strComplianceValue);
                }
                if (!string.IsNullOrEmpty(strEmailPath))
                {
                    appointment.SetExtendedProperty(emailPathTag, strEmailPath);
                }
                if (!string.IsNullOrEmpty(strProfileChecksum))
                {
                    appointment.SetExtendedProperty(profileChecksumTag, strProfileChecksum);
                }
                // The save runs even when every value was empty, in which case it sends no tag
                // changes.
                appointment.Update(ConflictResolutionMode.AlwaysOverwrite);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller cannot tell whether the tags
                // were saved.
                WriteErrorLog("Failed: SetPropInAppointement due to " + ex.Message);
            }
        }
        #endregion

        #region Attachments
        /// <summary>Writes the attachment to strFolderPath\strFileName and returns that path.</summary>
        private string WriteFileInDrive(MemoryStream memoryStream, string strFolderPath, string strFileName)
        {
            Directory.CreateDirectory(strFolderPath);
            // TrimEnd avoids a doubled backslash when the folder path already ends in one. An
            // existing file with the same name is overwritten.
            string strPath = strFolderPath.TrimEnd('\\') + "\\" + strFileName;
            // ToArray copies the whole buffer whatever the stream's position, so the caller need
            // not rewind it.
            File.WriteAllBytes(strPath, memoryStream.ToArray());
            return strPath;
        }

        /// <summary>Decodes the bytes of an image attachment; one that is not an image is logged.</summary>
        private void ByteToImage(byte[] bytes)
        {
            try
            {
                // Image.FromStream needs its stream to stay open while the image exists, so the
                // image is disposed before the stream.
                using (MemoryStream stream = new MemoryStream(bytes))
                using (Image.FromStream(stream))
                {
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Failed: ByteToImage due to " + ex.Message);
            }
        }

        /// <summary>
        /// Whether the content of an attachment with this extension (lower case, with its dot) is read: in the
        /// "Include Selected" mode when the profile lists its type, in the "Exclude Selected" mode when it does not.
        /// </summary>
        private bool IsFileTypeExecute(string strExtension)
        {
            // For example, with ".PDF" and a list of { " pdf", ".docx" }, the entry " pdf" trims
            // to "pdf" and matches case-insensitively. Include mode then returns true and exclude
            // mode returns false.
            string strType = strExtension.TrimStart('.');
            bool bListed = m_listFileTypes != null && m_listFileTypes.Any(t => string.Equals(t.Trim().TrimStart('.'), strType, StringComparison.OrdinalIgnoreCase));
            // With no list, nothing is listed: include mode reads no file types and exclude mode
            // reads all of them.
            return m_bIncludeFileType ? bListed : !bListed;
        }
        #endregion

        #region Folder scans
        private void GetItemsEventFolderForInclude(ExchangeService service, FolderId objFolderId, ExchangeEventMbList objMailboxFolderListWithPath, ref string strErrorReturn, DDEngine.DataDiscovery ObjDataDiscovery, XMLManager.Profile Objprofile)
        {
            // Items are handled one by one as pages arrive, and every handler call shares one
            // strErrorReturn, so it ends with whatever the last handler wrote.
            foreach (ItemId itemId in FindFolderItemIds(service, objFolderId, objMailboxFolderListWithPath))
            {
                GetItemsForDBForInclude(service, itemId, objMailboxFolderListWithPath, ref strErrorReturn, ObjDataDiscovery, Objprofile);
            }
        }

        /// <summary>
        /// Same paging as the include scan, but each item goes to the exclude handler.
        /// </summary>
        private void GetItemsEventFolderForExclude(ExchangeService service, FolderId objFolderId, ExchangeEventMbList objMailboxFolderListWithPath, ref string strErrorReturn, DDEngine.DataDiscovery ObjDataDiscovery, XMLManager.Profile Objprofile)
        {
            foreach (ItemId itemId in FindFolderItemIds(service, objFolderId, objMailboxFolderListWithPath))
            {
                GetItemsForDBForExclude(service, itemId, objMailboxFolderListWithPath, ref strErrorReturn, ObjDataDiscovery, Objprofile);
            }
        }

        /// <summary>The ids of a folder's items, newest first, paged as GetItemsEventFolderForAll pages them.</summary>
        private IEnumerable<ItemId> FindFolderItemIds(ExchangeService service, FolderId objFolderId, ExchangeEventMbList objMailboxFolderListWithPath)
        {
            // Each request asks for PageSize + 1 items, yet only the first 300 are yielded and the
            // offset moves by 300. The extra item is fetched again at the start of the next page.
            const int PageSize = 300;
            ItemView view = new ItemView(PageSize + 1, 0);
            view.PropertySet = new PropertySet(BasePropertySet.IdOnly);
            view.OrderBy.Add(ItemSchema.DateTimeReceived, SortDirection.Descending);
            view.Traversal = ItemTraversal.Shallow;
            bool moreItems = true;
            while (moreItems && m_bIsThreadRunning)
            {
                FindItemsResults<Item> findResults;
                try
                {
                    // The iterator is lazy, so this request runs only when the caller asks for the
                    // next item. For example, a folder of 650 items is read at offsets 0, 300 and
                    // 600 and yields 300, 300 and 50 ids.
                    findResults = service.FindItems(objFolderId, view);
                }
                catch (Exception ex)
                {
                    WriteErrorLog(objMailboxFolderListWithPath.strFolderPath + ex.Message);
                    // A failed page is logged with the folder path and ends the sequence; ids
                    // already yielded have already been handled.
                    yield break;
                }
                moreItems = findResults.MoreAvailable;
                view.Offset += PageSize;
                // The stop flag is checked per item as well as per page, so a stop request ends
                // the scan mid-page.
                for (int i = 0; i < Math.Min(PageSize, findResults.Items.Count) && m_bIsThreadRunning; i++)
                {
                    yield return findResults.Items[i].Id;
                }
            }
        }
        #endregion

        #region Alerts
        /// <summary>Reloads EmailAlertInfo.dat when it changed since it was last read.</summary>
        private void CheckIfAnyAlertInfoChangeThenUpdate()
        {
            try
            {
                if (string.IsNullOrEmpty(m_strAlertFilePathName) || !File.Exists(m_strAlertFilePathName))
                {
                    return;
                }
                // The field starts at its default value, so the first call with an existing file
                // always loads it.
                DateTime dtWriteTime = File.GetLastWriteTimeUtc(m_strAlertFilePathName);
                if (dtWriteTime == m_dtAlertInfoWriteTime)
                {
                    return;
                }
                // The new time is stored before parsing. If parsing throws, the file is not read
                // again until it is written again.
                m_dtAlertInfoWriteTime = dtWriteTime;
                string strIsAlert = string.Empty;
                m_objListAlert = GetValuesPerAccount(m_strAlertFilePathName, ref strIsAlert);
                // Alerts are enabled only when the file's flag reads "true" in any case; any other
                // value, including empty, disables them.
                m_bIsAlertEnabled = strIsAlert.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                WriteErrorLogForAlert("Function Name : CheckIfAnyAlertInfoChangeThenUpdate , Error :" + ex.Message);
            }
        }

        /// <summary>The names of the patterns in the findings, each once, comma-separated.</summary>
        private string GetContentForAlert(string strContentFound)
        {
            // The pattern is non-greedy, so each <n>…</n> pair is matched separately. For example,
            // "<n>SSN</n><n>Card</n><n>SSN</n>" gives "SSN, Card". Null or text with no pairs
            // gives "".
            var names = Regex.Matches(strContentFound ?? "", "<n>(.*?)</n>").Cast<Match>().Select(m => m.Groups[1].Value).Distinct();
            return string.Join(", ", names);
        }

        /// <summary>
        /// Passes no credentials; since SendAlertMail turns off default credentials, the SMTP
        /// server is contacted without authentication.
        /// </summary>
        private bool SendWithOutCred(ref ExchangeAlertInfoDB objAlertInfoDB)
        {
            string strOutput = "";
            return SendAlertMail(ref objAlertInfoDB, null, ref strOutput);
        }

        /// <summary>
        /// Authenticates to the SMTP server with the configured login name and password.
        /// </summary>
        private bool SendWitCredUsingSMTP(ref ExchangeAlertInfoDB objAlertInfoDB, ref string strOutput)
        {
            return SendAlertMail(ref objAlertInfoDB, new NetworkCredential(m_strLoginUserName, m_strLoginPassword), ref strOutput);
        }

        /// <summary>
        /// Sends the alert e-mail of the current item from the alert account's sender to its recipients through its
        /// SMTP server, and fills the record of the attempt.
        /// </summary>
        private bool SendAlertMail(ref ExchangeAlertInfoDB objAlertInfoDB, NetworkCredential credential, ref string strOutput)
        {
            // A null body format throws here, before the try, so that error reaches the caller and
            // no record is filled.
            StringBuilder body = new StringBuilder(m_strEmailBodyFormat.TrimEnd());
            body.AppendLine().AppendLine();
            body.AppendLine("Mailbox: " + m_strMailboxForAlert);
            body.AppendLine("Subject: " + m_strSubjectForSendAlertOnly);
            body.AppendLine("From: " + m_strFromEmailaddress);
            body.AppendLine("To: " + m_strToRecipientEmailAddress);
            body.AppendLine("Cc: " + m_strCCRecipientEmailAddress);
            body.AppendLine("Bcc: " + m_strBCCRecipientEmailAddress);
            body.AppendLine("Sent: " + m_strEmailSentAtForAlert);
            body.AppendLine("Found: " + m_strContentTypeForAlert);

            // The record is filled before sending, so a failed attempt is still recorded with its
            // time, subject and body.
            objAlertInfoDB.m_dtAlertTime = DateTime.Now;
            objAlertInfoDB.m_strSendAlertTime = objAlertInfoDB.m_dtAlertTime.ToString("yyyy-MM-dd HH:mm:ss");
            objAlertInfoDB.m_strSubjectForAlert = "Alert: sensitive data found in \"" + m_strSubjectForSendAlertOnly + "\"";
            objAlertInfoDB.m_strEmailBody = body.ToString();
            objAlertInfoDB.m_strFromAlert = m_strSenderEmailAddress;
            objAlertInfoDB.m_strToAlert = m_strReceiverEmailAddress;
            objAlertInfoDB.m_strAlertType = m_strAlertTypeForAlert;
            objAlertInfoDB.m_strActionAlert = m_strActionForAlert;
            try
            {
                using (MailMessage message = new MailMessage())
                using (SmtpClient client = new SmtpClient(m_strLoginserverIp, m_iPort))
                {
                    message.From = new MailAddress(m_strSenderEmailAddress);
                    foreach (string strTo in m_strReceiverEmailAddress.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        message.To.Add(strTo.Trim());
                    }
                    message.Subject = objAlertInfoDB.m_strSubjectForAlert;
                    message.Body = objAlertInfoDB.m_strEmailBody;
                    client.EnableSsl = m_bSSLFlag;
                    client.UseDefaultCredentials = false;
                    client.Credentials = credential;
                    client.Send(message);
                }
                // Status 1 marks a sent alert and 0 a failed one, and that status is what
                // InsertSendAlertInformationInDB stores.
                objAlertInfoDB.m_iStatusAlert = 1;
                objAlertInfoDB.m_strFailedAlertMsg = "";
                strOutput = "Alert sent to " + m_strReceiverEmailAddress;
                return true;
            }
            catch (Exception ex)
            {
                // Invalid addresses, connection errors and SMTP rejections all arrive here. The
                // message goes to both the record and strOutput.
                objAlertInfoDB.m_iStatusAlert = 0;
                objAlertInfoDB.m_strFailedAlertMsg = ex.Message;
                strOutput = ex.Message;
                WriteErrorLogForAlert("Failed to send alert : " + ex.Message);
                return false;
            }
        }

        /// <summary>Stores the record of an alert attempt in the ExchangeAlertInfo table of dbinfo.dat's database.</summary>
        private void InsertSendAlertInformationInDB(ExchangeAlertInfoDB objAlertInfoDB)
        {
            SqlConnection objSqlConnection = null;
            // The connection comes from the shared helper; without one the alert record is dropped
            // and only logged.
            if (!MakeSQLConnection(ref objSqlConnection))
            {
                WriteErrorLogForAlert("Alert record not stored: no database connection.");
                return;
            }
            try
            {
                // The using statement disposes the connection after the insert, even when the
                // command throws.
                using (objSqlConnection)
                using (SqlCommand command = new SqlCommand(
                    "INSERT INTO ExchangeAlertInfo (AlertTime, Subject, EmailBody, Status, FailedMessage, FromAddress, ToAddress, AlertType, AlertAction) " +
                    "VALUES (@AlertTime, @Subject, @EmailBody, @Status, @FailedMessage, @FromAddress, @ToAddress, @AlertType, @AlertAction)", objSqlConnection))
                {
                    command.Parameters.AddWithValue("@AlertTime", objAlertInfoDB.m_dtAlertTime);
                    // A null value would leave the parameter unset and make the command fail, so
                    // null strings are stored as SQL NULL through DBNull.
                    command.Parameters.AddWithValue("@Subject", (object)objAlertInfoDB.m_strSubjectForAlert ?? DBNull.Value);
                    command.Parameters.AddWithValue("@EmailBody", (object)objAlertInfoDB.m_strEmailBody ?? DBNull.Value);
                    command.Parameters.AddWithValue("@Status", objAlertInfoDB.m_iStatusAlert);
                    command.Parameters.AddWithValue("@FailedMessage", (object)objAlertInfoDB.m_strFailedAlertMsg ?? DBNull.Value);
                    command.Parameters.AddWithValue("@FromAddress", (object)objAlertInfoDB.m_strFromAlert ?? DBNull.Value);
                    command.Parameters.AddWithValue("@ToAddress", (object)objAlertInfoDB.m_strToAlert ?? DBNull.Value);
                    command.Parameters.AddWithValue("@AlertType", (object)objAlertInfoDB.m_strAlertType ?? DBNull.Value);
                    command.Parameters.AddWithValue("@AlertAction", (object)objAlertInfoDB.m_strActionAlert ?? DBNull.Value);
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Insert errors are only logged, so a failed database write never affects alert
                // sending.
                WriteErrorLogForAlert("Function Name : InsertSendAlertInformationInDB , Error :" + ex.Message);
            }
        }
        #endregion
    }
}
