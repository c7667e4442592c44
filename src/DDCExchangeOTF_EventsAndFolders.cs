/*
 * Handles Exchange Web Services notifications and mailbox folder listings for this class. OnEvent
 * builds a fresh ExchangeEventMbList for each notification. It sends item events to MoreItemInfo
 * and folder events to MoreFolderInfo, and both first fill that object through FatchingMailboxName
 * and GetFolderName before the GetItems* processing step. Which processing variant runs depends on
 * m_bAllFileType, then m_bIncludeFileType, with the exclude variant as the fallback.
 * GetAllFolders, GetAllFoldersForDeClassify and the recursive sub-folder walkers build flat lists
 * of folders with their paths, and hidden folders are filtered out by display name. Nearly every
 * loop checks m_bIsThreadRunning so work can stop early, and Locker_MoveFolders makes folder-event
 * processing run one event at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MailboxFolderListWithPath = LansaZo.MoveFolderListWithPath;

namespace LansaZo
{
    public partial class DDCExchangeOTF : IDisposable
    {
        #region Private Functions

        // This is used to get folder name (which is located folderId) using EWS service object (ExchangeService)
        public string GetFolderName(Microsoft.Exchange.WebServices.Data.FolderId folderId, Microsoft.Exchange.WebServices.Data.ExchangeService service, ExchangeEventMbList objExchangeEventMbList)
        {
            // Stays empty unless the display name can be read, so callers get "" rather than an
            // exception on any failure below.
            string strFolderName = "";
            try
            {
                // Extended properties are defined by tag number and added on top of the
                // first-class properties, so one load returns the display name, the raw folder
                // path and the hidden attribute together.
                Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition pidTagFolderPath = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(26293, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String);
                Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition pidTagAttributeHidden = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(4340,

                Microsoft.Exchange.WebServices.Data.MapiPropertyType.Boolean);
                Microsoft.Exchange.WebServices.Data.PropertySet additionalProps = new Microsoft.Exchange.WebServices.Data.PropertySet(Microsoft.Exchange.WebServices.Data.BasePropertySet.FirstClassProperties);
                additionalProps.Add(pidTagFolderPath);
                additionalProps.Add(pidTagAttributeHidden);

                Microsoft.Exchange.WebServices.Data.Folder folder = null;
                var sExceptionMsg = string.Empty;
                // GetLoadFolderIfFailed fills folder through the ref argument using
                // additionalProps. Each later read of folder sits in its own try block, so one
                // failed read leaves only that field at its default and the remaining fields are
                // still attempted.
                bool bIsLoadSuccess = GetLoadFolderIfFailed(service, folderId, additionalProps, ref folder, ref sExceptionMsg);
                try
                {
                    // The name is what the method returns. If this line throws, it returns an
                    // empty name.
                    strFolderName = folder.DisplayName.Replace("Top of Information Store", objExchangeEventMbList.strMbName);
                }
                catch (Exception ex)
                {
                    string strError = ex.Message;
                }
                // Stays null when the path property is absent or cannot be read; the check below
                // turns that into "" so the string calls that follow cannot fail on null.
                string strRawFolderPath = null;
                try
                {
                    folder.TryGetProperty(pidTagFolderPath, out strRawFolderPath);
                }
                catch (Exception ex)
                {
                    string strError = ex.Message;
                }
                if (string.IsNullOrEmpty(strRawFolderPath))
                {
                    strRawFolderPath = "";
                }
                // Spaces are stripped so a spaced path can match the enum name. For example,
                // "Recoverable Items Deletions" becomes "recoverableitemsdeletions" after
                // lowering, which equals the lowered name of RecoverableItemsDeletions.
                string strHide = strRawFolderPath.Replace(" ", string.Empty);
                string strhideRes = strHide.ToLower();
                string strWhoWantToHide = "";
                try
                {
                    strWhoWantToHide = Microsoft.Exchange.WebServices.Data.WellKnownFolderName.RecoverableItemsDeletions.ToString();
                }
                catch (Exception ex)
                {
                    string strError = ex.Message;
                }
                string strExchangeHideFolder = strWhoWantToHide.ToLower();
                // A match only ever sets the flag to true; nothing in this method clears it.
                if (strExchangeHideFolder.Equals(strhideRes, StringComparison.InvariantCultureIgnoreCase))
                {
                    objExchangeEventMbList.bIsFolderHidden = true;
                }
                // The hidden attribute can mark a folder hidden on its own, independent of the
                // path comparison above; as before, only a true value is written to the flag.
                bool blIsReallyHidden = false;
                try
                {
                    folder.TryGetProperty(pidTagAttributeHidden, out blIsReallyHidden);
                }
                catch (Exception ex)
                {
                    string strError = ex.Message;
                }
                if (blIsReallyHidden)
                {
                    objExchangeEventMbList.bIsFolderHidden = blIsReallyHidden;
                }

                string strDecodedFolderPath = "";
                try
                {
                    // The raw path is turned into UTF-16 bytes and then into dash-separated hex.
                    // Every "FE-FF" pair is rewritten to "5C-00", the dashes are removed, and the
                    // hex is turned back into bytes and decoded. For example, "A" gives bytes 41
                    // 00, which becomes "41-00", then "4100", then "A" again.
                    strDecodedFolderPath = System.Text.Encoding.Unicode.GetString(HexStringToByteArray(BitConverter.ToString(Encoding.Unicode.GetBytes(strRawFolderPath)).Replace("FE-FF", "5C-00").Replace("-", "")));
                    // The full path is the mailbox address followed directly by the decoded path,
                    // with "Top of Information Store" replaced by the mailbox name. That is why
                    // strMbName must be filled before this method runs.
                    objExchangeEventMbList.strFolderPath = objExchangeEventMbList.strMbEmailId + strDecodedFolderPath.Replace("Top of Information Store", objExchangeEventMbList.strMbName);
                }
                catch (Exception ex)
                {
                    string strError = ex.Message;
                }
                try
                {
                    objExchangeEventMbList.strFolderName = folder.DisplayName.Replace("Top of Information Store", objExchangeEventMbList.strMbName);
                }
                catch (Exception ex)
                {
                    string strError = ex.Message;
                }
                try
                {
                    // Unlike strFolderPath, the skip path uses only the folder's own display name,
                    // joined to the mailbox address with a backslash.
                    objExchangeEventMbList.strSkipFolderPath = objExchangeEventMbList.strMbEmailId + "\\" + folder.DisplayName.Replace("Top of Information Store", objExchangeEventMbList.strMbName);
                }
                catch (Exception ex)
                {
                    string strError = ex.Message;
                }
            }
            catch (Exception ex)
            {
                string strError = ex.Message;
            }
            // Only the display name is returned; the path, hidden flag and names are handed back
            // through objExchangeEventMbList.
            return strFolderName;
        }

        /// <summary>
        /// Looks up the display name of a mailbox in m_pExchangeMailboxes by primary SMTP address,
        /// ignoring case through ToLower on both sides.
        /// </summary>
        public string FatchingMailboxName(string strEmailAddress)
        {
            string strMbName = "";
            try
            {
                // The first match wins. If no address matches, or if an exception occurs (for
                // example a null address, whose ToLower throws), the method returns "".
                foreach (DDCSharedFiles.ExchangeMailboxes mbx in m_pExchangeMailboxes)
                {
                    if (mbx.PrimarySmtpAddress.ToLower() == strEmailAddress.ToLower())
                    {
                        strMbName = mbx.Name;
                        return strMbName;
                    }
                }
            }
            catch (Exception ex)
            {
                string strError = ex.Message;
            }

            return "";
        }

        //Stop Creating event for Alert.
        public bool StopCreateEventForAlert(string strFolderPath, string strFolderName, string strFolderClass)
        {
            // Returns true when the folder class is one of the fifteen listed classes, compared
            // exactly but ignoring case. A class such as "IPF.Note", or any subclass not named
            // here, returns false. strFolderClass must not be null, because calling Equals on null
            // throws.
            bool bIsStop = false;
            if (strFolderClass.Equals("IPF.StickyNote", StringComparison.InvariantCultureIgnoreCase) || strFolderClass.Equals("IPF.Appointment", StringComparison.InvariantCultureIgnoreCase) || strFolderClass.Equals("IPF.Appointment.Birthday", StringComparison.InvariantCultureIgnoreCase) || strFolderClass.Equals("IPF.Contact", StringComparison.InvariantCultureIgnoreCase) || strFolderClass.Equals("IPF.Contact.MOC.QuickContacts", StringComparison.InvariantCultureIgnoreCase) || strFolderClass.Equals("IPF.Contact.MOC.ImContactList", StringComparison.InvariantCultureIgnoreCase) || strFolderClass.Equals("IPF.Contact.Company", StringComparison.InvariantCultureIgnoreCase) || strFolderClass.Equals("IPF.Contact.GalContacts", StringComparison.InvariantCultureIgnoreCase) || strFolderClass.Equals("IPF.Contact.OrganizationalContacts", StringComparison.InvariantCultureIgnoreCase) || strFolderClass.Equals("IPF.Contact.PeopleCentricConversationBuddies", StringComparison.InvariantCultureIgnoreCase) || strFolderClass.Equals("IPF.Contact.RecipientCache", StringComparison.InvariantCultureIgnoreCase) || strFolderClass.Equals("IPF.Note.OutlookHomepage", StringComparison.InvariantCultureIgnoreCase) || strFolderClass.Equals("IPF.Journal", StringComparison.InvariantCultureIgnoreCase) || strFolderClass.Equals("IPF.Configuration", StringComparison.InvariantCultureIgnoreCase) || strFolderClass.Equals("IPF.Task", StringComparison.InvariantCultureIgnoreCase))
            {
                bIsStop = true;
            }
            else
            {
                bIsStop = false;
            }

            return bIsStop;
        }

        // This is used to get item information on the bases of ItemId using EWS service
        private string MoreItemInfo(Microsoft.Exchange.WebServices.Data.ItemEvent e, Microsoft.Exchange.WebServices.Data.ExchangeService service, ExchangeEventMbList objExchangeEventMbList)
        {
            string strFolderName = "";
            // The mailbox name is resolved first because GetFolderName replaces "Top of
            // Information Store" with strMbName when it builds names and paths.
            objExchangeEventMbList.strMbName = FatchingMailboxName(objExchangeEventMbList.strMbEmailId);

            // GetFolderName runs before the item step below. The folder path, name and hidden flag
            // it writes into objExchangeEventMbList are therefore already set when that object is
            // passed on.
            if (e.ParentFolderId != null)
            {
                if (!string.IsNullOrEmpty(strFolderName))
                {
                    strFolderName += ", ";
                }

                strFolderName = strFolderName + "Parent Folder Name=" + GetFolderName(e.ParentFolderId, service, objExchangeEventMbList);
            }

            // Deleted items are not fetched. For other event types, m_bAllFileType takes priority
            // over m_bIncludeFileType, and if neither is set the exclude variant runs.
            if (e.EventType != Microsoft.Exchange.WebServices.Data.EventType.Deleted)
            {
                string strSize = string.Empty;
                if (m_bAllFileType)
                {
                    GetItemsForDB(service, e.ItemId, objExchangeEventMbList, ref strSize, m_ObjDataDiscovery, m_Objprofile);
                }
                else if (m_bIncludeFileType)
                {
                    GetItemsForDBForInclude(service, e.ItemId, objExchangeEventMbList, ref strSize, m_ObjDataDiscovery, m_Objprofile);
                }
                else
                {
                    GetItemsForDBForExclude(service, e.ItemId, objExchangeEventMbList, ref strSize, m_ObjDataDiscovery, m_Objprofile);
                }
            }
            // Returns "Parent Folder Name=<name>" when the event carries a parent folder id, and
            // "" otherwise.
            return strFolderName;
        }

        // This is used to get Folder information on the bases of FolderId
        public void GetAllSubFolders(Microsoft.Exchange.WebServices.Data.ExchangeService service, Microsoft.Exchange.WebServices.Data.FolderId parentFolderId, List<MoveFolderListWithPath> pMailboxFolderListWithPath, ExchangeEventMbList objExchangeEventMbList, string strPath)
        {
            // Walks the folder tree depth-first and appends each child before its own children, so
            // the list ends up in pre-order. For example, with strPath "a@b\Inbox", a child "Work"
            // that has a child "Old" adds "a@b\Inbox\Work" and then "a@b\Inbox\Work\Old".
            string strError = "";
            try
            {
                Boolean blIsHidden = false;
                // A page size of Int32.MaxValue asks for all direct children in a single call;
                // deeper levels are reached through the recursion below.
                Microsoft.Exchange.WebServices.Data.FolderView FolderView = new Microsoft.Exchange.WebServices.Data.FolderView(Int32.MaxValue);
                Microsoft.Exchange.WebServices.Data.FindFoldersResults result = service.FindFolders(parentFolderId, FolderView);
                if (result != null)
                {
                    foreach (Microsoft.Exchange.WebServices.Data.Folder folder in result)
                    {
                        // Stops adding siblings as soon as the worker is signalled to stop;
                        // entries already added stay in the list.
                        if (!m_bIsThreadRunning)
                        {
                            break;
                        }

                        MoveFolderListWithPath objMoveFolderListWithPath = new MoveFolderListWithPath();
                        objMoveFolderListWithPath.strMailboxName = objExchangeEventMbList.strMbName;
                        objMoveFolderListWithPath.folder = folder;
                        objMoveFolderListWithPath.strMbEmailAddress = objExchangeEventMbList.strMbEmailId;

                        string path = strPath + "\\" + folder.DisplayName;
                        objMoveFolderListWithPath.FolderPath = path;
                        if (!blIsHidden)
                        {
                            pMailboxFolderListWithPath.Add(objMoveFolderListWithPath);
                        }

                        // Each recursive call catches its own exceptions. A failure deep in the
                        // tree loses only that subtree, and the parent carries on with the next
                        // sibling.
                        GetAllSubFolders(service, folder.Id, pMailboxFolderListWithPath, objExchangeEventMbList, path);
                        path = strPath;
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is recorded in ErrorString and the log, and the caller gets back the
                // list as far as it was filled.
                strError = ex.Message;
                ErrorString = strError;
                WriteErrorLog("Failed service.FindFolders due to " + ex.Message);
            }
        }

        // This is used to get folder information on the basis of FolderId using EWS
        private string MoreFolderInfo(Microsoft.Exchange.WebServices.Data.FolderEvent e, Microsoft.Exchange.WebServices.Data.ExchangeService service, ExchangeEventMbList objExchangeEventMbList)
        {
            string strFolderName = "";
            // Deleted folders are neither looked up nor processed, so the method returns "" for
            // them.
            if (e.EventType != Microsoft.Exchange.WebServices.Data.EventType.Deleted)
            {
                objExchangeEventMbList.strMbName = FatchingMailboxName(objExchangeEventMbList.strMbEmailId);

                // GetFolderName sets objExchangeEventMbList.strFolderPath, which then serves as
                // the root path handed to GetAllSubFolders below.
                strFolderName = strFolderName + "Folder name =" + GetFolderName(e.FolderId, service, objExchangeEventMbList);
                WriteErrorLog(strFolderName);

                string strSize = string.Empty;
                // Each of the three branches has the same shape. It processes the event folder,
                // gathers every sub-folder with its path, and then processes each sub-folder after
                // setting strFolderPath to that sub-folder's path. Only the
                // GetItemsEventFolderFor* variant differs.
                if (m_bAllFileType)
                {
                    List<MoveFolderListWithPath> pMailboxFolderListWithPath = new List<MoveFolderListWithPath>();
                    bool bIsLockTaken = false;
                    try
                    {
                        // Monitor.Enter with a ref flag lets the finally block release the lock
                        // only when it was really taken, even if Enter itself is interrupted.
                        System.Threading.Monitor.Enter(Locker_MoveFolders, ref bIsLockTaken);
                        GetItemsEventFolderForAll(service, e.FolderId, objExchangeEventMbList, ref strSize, m_ObjDataDiscovery, m_Objprofile);
                        GetAllSubFolders(service, e.FolderId, pMailboxFolderListWithPath, objExchangeEventMbList, objExchangeEventMbList.strFolderPath);
                        if (pMailboxFolderListWithPath.Count > 0)
                        {
                            foreach (MoveFolderListWithPath objMailboxFolders in pMailboxFolderListWithPath)
                            {                                
                                // strFolderPath is overwritten before each call because the
                                // processing step reads the path from this shared object. After
                                // the loop it holds the last sub-folder's path.
                                objExchangeEventMbList.strFolderPath = objMailboxFolders.FolderPath;
                                GetItemsEventFolderForAll(service, objMailboxFolders.folder.Id, objExchangeEventMbList, ref strSize, m_ObjDataDiscovery, m_Objprofile);
                            }
                        }
                    }
                    finally
                    {
                        // Ensure that the lock is released.
                        if (bIsLockTaken)
                            System.Threading.Monitor.Exit(Locker_MoveFolders);
                    }

                }
                else if (m_bIncludeFileType)
                {
                    List<MoveFolderListWithPath> pMailboxFolderListWithPath = new List<MoveFolderListWithPath>();
                    bool bIsLockTaken = false;
                    try
                    {
                        // Same locking pattern as the first branch, so only one folder event at a
                        // time runs the include processing.
                        System.Threading.Monitor.Enter(Locker_MoveFolders, ref bIsLockTaken);
                        GetItemsEventFolderForInclude(service, e.FolderId, objExchangeEventMbList, ref strSize, m_ObjDataDiscovery, m_Objprofile);
                        GetAllSubFolders(service, e.FolderId, pMailboxFolderListWithPath, objExchangeEventMbList, objExchangeEventMbList.strFolderPath);
                        if (pMailboxFolderListWithPath.Count > 0)
                        {
                            foreach (MoveFolderListWithPath objMailboxFolders in pMailboxFolderListWithPath)
                            {
                                if (!m_bIsThreadRunning)
                                {
                                    break;
                                }
                                objExchangeEventMbList.strFolderPath = objMailboxFolders.FolderPath;
                                GetItemsEventFolderForInclude(service, objMailboxFolders.folder.Id, objExchangeEventMbList, ref strSize, m_ObjDataDiscovery, m_Objprofile);
                            }
                        }
                    }
                    finally
                    {
                        // Ensure that the lock is released.
                        if (bIsLockTaken)
                            System.Threading.Monitor.Exit(Locker_MoveFolders);
                    }
                }
                else
                {
                    List<MoveFolderListWithPath> pMailboxFolderListWithPath = new List<MoveFolderListWithPath>();
                    bool bIsLockTaken = false;
                    try
                    {
                        // Same locking pattern again, for the exclude processing.
                        System.Threading.Monitor.Enter(Locker_MoveFolders, ref bIsLockTaken);
                        GetItemsEventFolderForExclude(service, e.FolderId, objExchangeEventMbList, ref strSize, m_ObjDataDiscovery, m_Objprofile);
                        GetAllSubFolders(service, e.FolderId, pMailboxFolderListWithPath, objExchangeEventMbList, objExchangeEventMbList.strFolderPath);
                        if (pMailboxFolderListWithPath.Count > 0)
                        {
                            foreach (MoveFolderListWithPath objMailboxFolders in pMailboxFolderListWithPath)
                            {
                                if (!m_bIsThreadRunning)
                                {
                                    break;
                                }
                                objExchangeEventMbList.strFolderPath = objMailboxFolders.FolderPath;
                                GetItemsEventFolderForExclude(service, objMailboxFolders.folder.Id, objExchangeEventMbList, ref strSize, m_ObjDataDiscovery, m_Objprofile);
                            }
                        }
                    }
                    finally
                    {
                        // Ensure that the lock is released.
                        if (bIsLockTaken)
                            System.Threading.Monitor.Exit(Locker_MoveFolders);
                    }
                }
                 // Logs the "Folder name =<name>" text built above once all processing for the
                 // event has finished.
                 _logger.Log(strFolderName);
            }
            return strFolderName;
        }

        //This is used to trigger the event on the bases of String Subscription
        public void OnEvent(object sender, Microsoft.Exchange.WebServices.Data.NotificationEventArgs args)
        {
            // Handles one batch of streaming notifications and processes the events in order,
            // stopping the batch when m_bIsThreadRunning turns false.
            Microsoft.Exchange.WebServices.Data.StreamingSubscription subscription = args.Subscription;
            foreach (Microsoft.Exchange.WebServices.Data.NotificationEvent notification in args.Events)
            {
                if (!m_bIsThreadRunning)
                {
                    break;
                }

                // The switch only writes a log line. Event types it does not list are still
                // processed by the code after it.
                switch (notification.EventType)
                {
                    case Microsoft.Exchange.WebServices.Data.EventType.NewMail:
                        _logger.Log("New Email");
                        break;
                    case Microsoft.Exchange.WebServices.Data.EventType.Created:
                        _logger.Log("create item ");
                        break;
                    case Microsoft.Exchange.WebServices.Data.EventType.Deleted:
                        _logger.Log("delete item");
                        break;
                    case Microsoft.Exchange.WebServices.Data.EventType.Moved:
                        _logger.Log("Moved item");
                        break;
                    case Microsoft.Exchange.WebServices.Data.EventType.Copied:
                        _logger.Log("Copied item");
                        break;
                }

                // A new object is made for each notification, so a hidden flag or path from one
                // event cannot leak into the next.
                ExchangeEventMbList objExchangeEventMbList = new ExchangeEventMbList();
                // The mailbox address is taken from the impersonated user of the subscription's
                // service, while the lookups below go through m_objService.
                objExchangeEventMbList.strMbEmailId = subscription.Service.ImpersonatedUserId.Id;
                objExchangeEventMbList.strEventType = notification.EventType.ToString();
                // Keeps the mailbox of the most recent notification for alert handling; each later
                // notification overwrites it.
                m_strMailboxForAlert = objExchangeEventMbList.strMbEmailId;
                // Any notification that is not an ItemEvent is cast to FolderEvent.
                if (notification is Microsoft.Exchange.WebServices.Data.ItemEvent)
                {
                    Microsoft.Exchange.WebServices.Data.ItemEvent itemEvent = (Microsoft.Exchange.WebServices.Data.ItemEvent)notification;
                    MoreItemInfo(itemEvent, m_objService, objExchangeEventMbList);
                    string strItemMsg = "\nItemId: " + itemEvent.ItemId.UniqueId;
                }
                else
                {
                    Microsoft.Exchange.WebServices.Data.FolderEvent folderEvent = (Microsoft.Exchange.WebServices.Data.FolderEvent)notification;
                    String strFolderMsg = "\nFolderId: " + folderEvent.FolderId.UniqueId;
                    MoreFolderInfo(folderEvent, m_objService, objExchangeEventMbList);
                }
            }
        }

        /// <summary>
        /// Builds objSelectedMbList from the profile's share-folder entries and returns true if an
        /// entry names the mailbox "All".
        /// </summary>
        private bool IsClassifyForAllMb(XMLManager.Profile objProfile, List<DDCSharedFiles.ExchangeMailboxes> objPSMbList, ref List<DDCSharedFiles.ExchangeMailboxes> objSelectedMbList)
        {
            bool blIsAll = false;
            bool blIsMbMatch = false;
            for (int i = 0; i < objProfile.Dataset.Sharefolders.Count; i++)
            {
                if (!m_bIsThreadRunning)
                {
                    WriteErrorLog("Classification was stopped");
                    break;
                }
                string strFolderPath = objProfile.Dataset.Sharefolders[i].FolderPath;
                string strMalboxName = objProfile.Dataset.Sharefolders[i].MailboxName;
                // The replacements run before both the "All" check and the mailbox match, so names
                // containing these characters are matched in their token form.
                strMalboxName = strMalboxName.Replace("<", "LEP_SYML").Replace("> ", "LEP_SYMG");
                if (strMalboxName == "All")
                {
                    // Reaching "All" ends the scan. Entries that come before it are still in
                    // objSelectedMbList, and entries after it are never examined.
                    blIsAll = true;
                    break;
                }
                else
                {
                    string strMbName = "";
                    string strSamAccountName = "";
                    string strMicrosoftOnlineServicesID = "";
                    string strServerNameForGroupping = "";
                    string strPrimarySmtpAddress = "";

                    // IsMatchedMbForClassify fills the five ref strings that are copied into the
                    // new mailbox entry below.
                    blIsMbMatch = IsMatchedMbForClassify(strFolderPath, strMalboxName, objPSMbList, ref strMbName, ref strSamAccountName, ref strPrimarySmtpAddress, ref strMicrosoftOnlineServicesID, ref strServerNameForGroupping);
                    if (!blIsMbMatch)
                    {
                        // An unmatched mailbox is recorded on the profile and logged, but the scan
                        // continues with the next entry.
                        this.ErrorString = "One or more mailboxes could not be found.";
                        UpdateOTFErrorToProfile(this.ErrorString, this.strProfileId);
                        WriteErrorLog("Mailbox not matched : " + strMalboxName);
                    }
                    else if (objProfile.Dataset.Sharefolders[i].SiteCollectionSelected == 1)
                    {
                        DDCSharedFiles.ExchangeMailboxes objExchangeMailboxes = new DDCSharedFiles.ExchangeMailboxes();
                        objExchangeMailboxes.PrimarySmtpAddress = strPrimarySmtpAddress;
                        objExchangeMailboxes.Name = strMbName;
                        WriteErrorLog("Mailbox matched : " + strMbName);
                        objExchangeMailboxes.SamAccountName = strSamAccountName;
                        objExchangeMailboxes.MicrosoftOnlineServicesID = strMicrosoftOnlineServicesID;
                        objExchangeMailboxes.DisplayName = strMbName;
                        objExchangeMailboxes.ServerNameForGroupping = strServerNameForGroupping;
                        objSelectedMbList.Add(objExchangeMailboxes);
                    }
                }
            }

            return blIsAll;
        }

        //Hidden folders
        private List<string> FindHiddenFolders(Microsoft.Exchange.WebServices.Data.ExchangeService service, Microsoft.Exchange.WebServices.Data.Folder rootFolder)
        {
            // Returns the display names of all folders under rootFolder, at any depth, whose
            // hidden attribute is true. On an exception it returns whatever names were collected
            // before it.
            List<string> objList = new List<string>();
            try
            {
                //Create a property for the folder that will be used in a SearchFilter
                Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition pidTagAttributeHidden = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(4340, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Boolean);

                //Create a Folder view that returns all sub folders
                Microsoft.Exchange.WebServices.Data.FolderView folderView = new Microsoft.Exchange.WebServices.Data.FolderView(Int32.MaxValue);
                // Only the hidden attribute and the display name are requested, because the
                // display name is all that callers compare against.
                folderView.PropertySet = new Microsoft.Exchange.WebServices.Data.PropertySet(pidTagAttributeHidden, Microsoft.Exchange.WebServices.Data.FolderSchema.DisplayName);
                // A Deep Traversal (instead of Shallow) will also find sub/child folders
                folderView.Traversal = Microsoft.Exchange.WebServices.Data.FolderTraversal.Deep;

                // Find all folders that are flagged with a Attribute Hidden property set to true                           
                Microsoft.Exchange.WebServices.Data.FindFoldersResults response = service.FindFolders(rootFolder.Id, new Microsoft.Exchange.WebServices.Data.SearchFilter.IsEqualTo(pidTagAttributeHidden, true), folderView);
                foreach (Microsoft.Exchange.WebServices.Data.Folder curFolder in response)
                {
                    if (!m_bIsThreadRunning)
                    {
                        break;
                    }
                    objList.Add(curFolder.DisplayName);
                }

                return objList;
            }
            catch (Exception ex)
            {
                string exStr = ex.Message;
            }

            return objList;
        }

        /// <summary>
        /// Returns true when strDisplayName equals any entry in the list, ignoring case. An empty
        /// list gives false. Matching is by name only, so a visible folder that shares a name with
        /// a hidden one is also treated as hidden.
        /// </summary>
        private bool IsFolderHidden(List<string> pListString, string strDisplayName)
        {
            bool blIsExist = false;
            foreach (string lstStr in pListString)
            {
                if (!m_bIsThreadRunning)
                {
                    // A stop signal ends the scan early and returns the result found so far, which
                    // is false unless a match was already found.
                    break;
                }
                if (strDisplayName.ToLower() == lstStr.ToLower())
                {
                    blIsExist = true;
                    break;
                }
                else
                {
                    blIsExist = false;
                }
            }
            return blIsExist;
        }

        public List<MailboxFolderListWithPath> GetAllFoldersForDeClassify(Microsoft.Exchange.WebServices.Data.ExchangeService service, string MailboxEmailAddress, string MailboxName, string strFolderPath, ref string strErrorReturn)
        {
            // Only the last path segment is searched for. For example, "a@b\Inbox\Work" yields
            // "Work". A path that ends in a backslash has an empty last segment, so the whole path
            // is used instead.
            string[] strArr = strFolderPath.Split('\\');
            string strLastFolderwithoutpath = System.Linq.Enumerable.Last(strArr);
            if(string.IsNullOrEmpty(strLastFolderwithoutpath))
            {
                strLastFolderwithoutpath = strFolderPath;
            }
            List<MailboxFolderListWithPath> pMailboxFolderListWithPath = new List<MailboxFolderListWithPath>();
            // Pages of normalFolderPageSize folders are asked for from currentNormalOffSet until
            // MoreAvailable is false.
            int normalFolderPageSize = 30;
            int currentNormalOffSet = 0;
            bool hasMoreNormalFolders = true;
            // The parameter is reused as a scratch variable; its original value is no longer
            // needed after the segment is taken.
            strFolderPath = "";
            while (hasMoreNormalFolders)
            {
                if (!m_bIsThreadRunning)
                {
                    break;
                }
                strFolderPath = MailboxEmailAddress;
                Microsoft.Exchange.WebServices.Data.FolderView folderpageView = new Microsoft.Exchange.WebServices.Data.FolderView(normalFolderPageSize, currentNormalOffSet);
                folderpageView.PropertySet = new Microsoft.Exchange.WebServices.Data.PropertySet();
                folderpageView.PropertySet.Add(Microsoft.Exchange.WebServices.Data.FolderSchema.DisplayName);
                // The filter is an exact display-name match combined with a deep traversal from
                // MsgFolderRoot. Every folder with that name at any depth is returned, whatever
                // its parent path is.
                Microsoft.Exchange.WebServices.Data.SearchFilter filter = new Microsoft.Exchange.WebServices.Data.SearchFilter.IsEqualTo(Microsoft.Exchange.WebServices.Data.FolderSchema.DisplayName, strLastFolderwithoutpath);
                folderpageView.Traversal = Microsoft.Exchange.WebServices.Data.FolderTraversal.Deep;

                Microsoft.Exchange.WebServices.Data.FindFoldersResults pResultNormal = service.FindFolders(Microsoft.Exchange.WebServices.Data.WellKnownFolderName.MsgFolderRoot, filter, folderpageView);
                if (pResultNormal != null)
                {
                    // Zero matches sets the error text and returns an empty list.
                    if(pResultNormal.TotalCount == 0)
                    {
                        strErrorReturn = "Could not declassify. Selected email(s) could not be found.";
                        return pMailboxFolderListWithPath;
                    }
                    foreach (Microsoft.Exchange.WebServices.Data.Folder folder in pResultNormal)
                    {
                        if (!m_bIsThreadRunning)
                        {
                            break;
                        }
                        MailboxFolderListWithPath objMailboxFolders = new MailboxFolderListWithPath();
                        try
                        {
                            // Each folder is loaded in full before it is listed. A load failure
                            // records its message in strErrorReturn and skips just that folder.
                            folder.Load();
                        }
                        catch (Exception Ex)
                        {
                            strErrorReturn = Ex.Message;
                            continue;
                        }

                        objMailboxFolders.folder = folder;
                        strFolderPath = MailboxEmailAddress + "\\" + folder.DisplayName;
                        objMailboxFolders.strMailboxName = MailboxName;
                        objMailboxFolders.strMbEmailAddress = MailboxEmailAddress;

                        pMailboxFolderListWithPath.Add(objMailboxFolders);
                    }
                    // Paging moves on by the page size while the server reports more results. For
                    // example, 65 matches are fetched at offsets 0, 30 and 60.
                    hasMoreNormalFolders = pResultNormal.MoreAvailable;
                    if (hasMoreNormalFolders)
                    {
                        currentNormalOffSet += normalFolderPageSize;
                    }
                    
                }
            }

            return pMailboxFolderListWithPath;
        }

        // This is used to get folder sub-folder information of Mailbox
        public List<MailboxFolderListWithPath> GetAllFolders(Microsoft.Exchange.WebServices.Data.ExchangeService service, string MailboxEmailAddress, string MailboxName, ref string strErrorReturn)
        {
            // Lists the visible folders of a mailbox one root page at a time. Top-level folders
            // come from a shallow search under MsgFolderRoot, and their descendants come from
            // FindAllSubFolders.
            List<MailboxFolderListWithPath> pMailboxFolderListWithPath = new List<MailboxFolderListWithPath>();            
            int normalFolderPageSize = 30;
            int currentNormalOffSet = 0;
            bool hasMoreNormalFolders = true;
            string strFolderPath = "";
            while (hasMoreNormalFolders)
            {
                if (!m_bIsThreadRunning)
                {
                    break;
                }
                strFolderPath = MailboxEmailAddress;
                Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition pidTagAttributeHidden = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(4340,
               Microsoft.Exchange.WebServices.Data.MapiPropertyType.Boolean);                
                // Asks for one page from the current offset. For example, with a page size of 30
                // the first page is 30 folders at offset 0 and the next starts at offset 30.
                Microsoft.Exchange.WebServices.Data.FolderView folderpageView = new Microsoft.Exchange.WebServices.Data.FolderView(normalFolderPageSize, currentNormalOffSet);
                // Requests the hidden attribute, display name, id, child count, total count and
                // parent id for each folder on the page.
                folderpageView.PropertySet = new Microsoft.Exchange.WebServices.Data.PropertySet(pidTagAttributeHidden, Microsoft.Exchange.WebServices.Data.FolderSchema.DisplayName, Microsoft.Exchange.WebServices.Data.FolderSchema.Id, Microsoft.Exchange.WebServices.Data.FolderSchema.ChildFolderCount, Microsoft.Exchange.WebServices.Data.FolderSchema.TotalCount, Microsoft.Exchange.WebServices.Data.FolderSchema.ParentFolderId);
                List<Microsoft.Exchange.WebServices.Data.SearchFilter> lstSearchFilters = new List<Microsoft.Exchange.WebServices.Data.SearchFilter>();
                // Excludes folders whose hidden attribute is false-checked out on the server. The
                // And collection holds this single filter.
                lstSearchFilters.Add(new Microsoft.Exchange.WebServices.Data.SearchFilter.IsEqualTo(pidTagAttributeHidden, false));
                Microsoft.Exchange.WebServices.Data.SearchFilter.SearchFilterCollection searchFilterCollection = new Microsoft.Exchange.WebServices.Data.SearchFilter.SearchFilterCollection(Microsoft.Exchange.WebServices.Data.LogicalOperator.And, lstSearchFilters.ToArray());
                Microsoft.Exchange.WebServices.Data.Folder rootfolder = null;
                try
                {
                    // The root folder is bound again on every page. If binding fails, the method
                    // returns the folders collected so far, which on the first page is an empty
                    // list.
                    rootfolder = Microsoft.Exchange.WebServices.Data.Folder.Bind(service, Microsoft.Exchange.WebServices.Data.WellKnownFolderName.MsgFolderRoot);
                }
                catch (Exception ex)
                {
                    this.ErrorString = ex.Message;
                }
                if (rootfolder == null)
                {
                    return pMailboxFolderListWithPath;
                }
                // Shallow traversal returns only the root's direct children, so paging applies to
                // top-level folders only.
                folderpageView.Traversal = Microsoft.Exchange.WebServices.Data.FolderTraversal.Shallow;
                try
                {
                    rootfolder.Load();
                }
                catch (Exception ex)
                {
                    // A failed root load sets both strErrorReturn and ErrorString and ends the
                    // listing with the folders gathered so far.
                    strErrorReturn = ex.Message;              
                    this.ErrorString = strErrorReturn;  
                    WriteErrorLog("Rootfolder Folder loading error :" + ex.Message);
                    return pMailboxFolderListWithPath;
                }
                // The hidden-name list is rebuilt for each page and applied as a second filter by
                // display name on top of the server-side one.
                List<string> objListHiddenFolder = FindHiddenFolders(service, rootfolder);
                Microsoft.Exchange.WebServices.Data.FindFoldersResults pResultNormal = null;
                try
                {
                    pResultNormal = rootfolder.FindFolders(searchFilterCollection, folderpageView);
                }
                catch (Exception ex)
                {
                    // A failed page search ends the whole listing, returning the pages already
                    // collected.
                    strErrorReturn = ex.Message;
                    this.ErrorString = strErrorReturn;
                    WriteErrorLog("Error in rootfolder.FindFolders Error :" + ex.Message);
                    return pMailboxFolderListWithPath;
                }

                if (pResultNormal != null)
                {
                    foreach (Microsoft.Exchange.WebServices.Data.Folder folder in pResultNormal)
                    {
                        if (!m_bIsThreadRunning)
                        {
                            break;
                        }
                        MailboxFolderListWithPath objMailboxFolders = new MailboxFolderListWithPath();
                        try
                        {
                            folder.Load();
                        }
                        catch (Exception Ex)
                        {
                            // A folder that fails to load is skipped, and its message overwrites
                            // any earlier one in strErrorReturn.
                            strErrorReturn = Ex.Message;
                            continue;
                        }
                        bool blIsExist = IsFolderHidden(objListHiddenFolder, folder.DisplayName);
                        objMailboxFolders.folder = folder;
                        strFolderPath = MailboxEmailAddress + "\\" + folder.DisplayName;
                        objMailboxFolders.strMailboxName = MailboxName;
                        objMailboxFolders.strMbEmailAddress = MailboxEmailAddress;
                        // Both branches set the path and add the folder unless it is hidden by
                        // name. The only difference is that folders with children also have their
                        // subtree walked.
                        if (folder.ChildFolderCount == 0)
                        {
                            objMailboxFolders.FolderPath = strFolderPath;
                            if (!blIsExist)
                            {
                                pMailboxFolderListWithPath.Add(objMailboxFolders);
                            }
                        }
                        else
                        {
                            objMailboxFolders.FolderPath = strFolderPath;
                            if (!blIsExist)
                            {
                                pMailboxFolderListWithPath.Add(objMailboxFolders);
                            }
                            // strFolderPath already holds this folder's path, which becomes the
                            // prefix for its descendants.
                            FindAllSubFolders(service, folder.Id, pMailboxFolderListWithPath, MailboxName, MailboxEmailAddress, strFolderPath, objListHiddenFolder);
                            strFolderPath = "";
                        }
                    }
                    // Paging advances by the page size while the server reports more top-level
                    // folders, so offsets run 0, 30, 60 and so on.
                    hasMoreNormalFolders = pResultNormal.MoreAvailable;
                    if (hasMoreNormalFolders)
                    {
                        currentNormalOffSet += normalFolderPageSize;
                    }
                    
                }
            }

            return pMailboxFolderListWithPath;
        }

        /// <summary>
        /// Works like GetAllSubFolders but applies the hidden-name filter. A hidden folder is left
        /// out of the list, yet its children are still walked and can be listed under its path.
        /// </summary>
        private void FindAllSubFolders(Microsoft.Exchange.WebServices.Data.ExchangeService service, Microsoft.Exchange.WebServices.Data.FolderId parentFolderId, List<MailboxFolderListWithPath> pMailboxFolderListWithPath, string MailboxName, string MbEmailAddress, string strPath, List<string> pListHiddenFolder)
        {
            string strError = "";
            try
            {
                Boolean blIsHidden = false;
                Microsoft.Exchange.WebServices.Data.FolderView FolderView = new Microsoft.Exchange.WebServices.Data.FolderView(Int32.MaxValue);
                Microsoft.Exchange.WebServices.Data.FindFoldersResults result = service.FindFolders(parentFolderId, FolderView);
                if (result != null)
                {
                    foreach (Microsoft.Exchange.WebServices.Data.Folder folder in result)
                    {
                        if (!m_bIsThreadRunning)
                        {
                            break;
                        }

                        MailboxFolderListWithPath objMailboxFolderListWithPath = new MailboxFolderListWithPath();
                        // Checked by display name against the list from FindHiddenFolders, so any
                        // folder whose name matches a hidden one is excluded.
                        blIsHidden = IsFolderHidden(pListHiddenFolder, folder.DisplayName);
                        objMailboxFolderListWithPath.strMailboxName = MailboxName;
                        objMailboxFolderListWithPath.folder = folder;
                        objMailboxFolderListWithPath.strMbEmailAddress = MbEmailAddress;

                        string path = strPath + "\\" + folder.DisplayName;
                        objMailboxFolderListWithPath.FolderPath = path;
                        if (!blIsHidden)
                        {                            
                             pMailboxFolderListWithPath.Add(objMailboxFolderListWithPath);
                        }

                        // Recursion follows pre-order, so a folder's path always appears in the
                        // list before the paths of its descendants.
                        FindAllSubFolders(service, folder.Id, pMailboxFolderListWithPath, MailboxName, MbEmailAddress, path, pListHiddenFolder);
                        path = strPath;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors stop only the current level. They are stored in ErrorString and logged,
                // and the caller's loop moves on to the next sibling.
                strError = ex.Message;
                ErrorString = strError;
                WriteErrorLog("Failed service.FindFolders due to " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when both values are non-empty and equal ignoring case. For example,
        /// "ABC" against "abc" gives true, while an empty value on either side gives false.
        /// </summary>
        private bool CheckItemIsIncrement(string strValueFromTag, string strChecksumFromProfile)
        {
            bool blIsIncrement = false;
            if (string.IsNullOrEmpty(strChecksumFromProfile) || string.IsNullOrEmpty(strValueFromTag))
            {
                return blIsIncrement;
            }

            if (strChecksumFromProfile.Equals(strValueFromTag, StringComparison.InvariantCultureIgnoreCase))
            {
                blIsIncrement = true;
            }
            return blIsIncrement;
        }

        #endregion

        #region public Functions
        /// <summary>
        /// Plain accessor over defaultDetailPropertySet with no checks, so null can be stored and
        /// will be returned as is.
        /// </summary>
        public Microsoft.Exchange.WebServices.Data.PropertySet DefaultDetailPropertySet
        {
            get
            {
                return this.defaultDetailPropertySet;
            }
            set
            {
                this.defaultDetailPropertySet = value;
            }
        }
        #endregion        
    }
}
