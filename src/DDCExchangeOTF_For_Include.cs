/*
 * Scans one Exchange item, reported by a mailbox event, for sensitive content, then records,
 * alerts on and tags what it finds. GetItemsForDBForInclude filters the event and binds the item
 * with a property set that includes its custom extended properties. It makes sure the item carries
 * an id, either its entry id or a generated "LAS" one, and gathers dates, sender and recipients
 * into instance fields that the alert code reads. It then collects text from the body, the
 * subject, OCR'd inline pictures and each file attachment, choosing a reader by extension, and
 * runs one combined discovery scan whose findings become an .exch record line, optional alerts and
 * extended properties saved back with Update. Dispose resets per-item state before and after, a
 * lock guards id generation because threads share the instance, and GetAttachmentLeafName keeps
 * temp file names inside the working folder.
 */
namespace LansaZo
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Serialization;
    using System.Text;
    using System.Linq.Expressions;
    using System.Data.SqlClient;
    using System.Data;
    using System.Text.RegularExpressions;
    using XMLManager;
    using DistributionServer;
    using Microsoft.Exchange.WebServices.Data;

    public partial class DDCExchangeOTF : IDisposable
    {
        #region    *****  Pattern Alert *****

        /// <summary>
        /// Get Items from DB and Checked for Content
        /// </summary>
        private void GetItemsForDBForInclude(ExchangeService service, ItemId itemId, ExchangeEventMbList objMailboxFolderListWithPath, ref string strErrorReturn, DDEngine.DataDiscovery ObjDataDiscovery, Profile Objprofile)
        {
            // Alert settings are refreshed before each item, so recipient or enable changes take
            // effect on the next event.
            CheckIfAnyAlertInfoChangeThenUpdate();
            // CheckIfAnyAlertInfoChangeThenUpdate runs before this try, so an exception thrown
            // there reaches the caller instead of the catch at the end of this method.
            try
            {
                // Chooses, for image attachments, between OCR of a temp file written with
                // WriteFileInDrive and OCR of the in-memory stream.
                bool bWriteInDrive = true;
                // Receives the pattern names reported by GetSensitiveInfo through ref. It is
                // written to the compliance extended property only when it is non-empty after the
                // combined scan at the end.
                string strEntities = "";
                // Dispose is called at the start as well as the end, which resets per-item state
                // left by a previous call on this shared instance.
                Dispose();
                // Each of the four fields is required. Missing any one of them means the event is
                // ignored.
                if (string.IsNullOrEmpty(objMailboxFolderListWithPath.strFolderName) || string.IsNullOrEmpty(objMailboxFolderListWithPath.strEventType) || string.IsNullOrEmpty(objMailboxFolderListWithPath.strFolderPath) || string.IsNullOrEmpty(objMailboxFolderListWithPath.strSkipFolderPath))
                {
                    // Returning here leaves the item unread and untagged and writes no record. It
                    // also skips the Dispose call at the end of the try, though the Dispose above
                    // has already run for this item.
                    return;
                }

                // A "created" event in inbox, outbox or drafts is skipped when its folder path
                // equals the configured skip path.
                if (objMailboxFolderListWithPath.strEventType.Equals("created", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Folder names are compared without regard to case, so "Inbox" and "INBOX"
                    // both match. A created event in any other folder always passes this filter.
                    if (objMailboxFolderListWithPath.strFolderName.Equals("inbox", StringComparison.InvariantCultureIgnoreCase) || objMailboxFolderListWithPath.strFolderName.Equals("outbox", StringComparison.InvariantCultureIgnoreCase) || objMailboxFolderListWithPath.strFolderName.Equals("drafts", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Both tests must hold for the event to be skipped. An inbox, outbox or
                        // drafts event whose folder path differs from strSkipFolderPath is still
                        // scanned, and the path comparison also ignores case.
                        if (objMailboxFolderListWithPath.strSkipFolderPath.Equals(objMailboxFolderListWithPath.strFolderPath, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return;
                        }
                    }
                }
                // Hidden folders are never scanned.
                if (objMailboxFolderListWithPath.bIsFolderHidden)
                {
                    return;
                }

                // Counts record lines added to strFullLine. It reaches at most 1 for an item and
                // goes back to 0 just before the commit.
                int iCountLine = 0;
                // Holds the .exch record line for this item. It stays empty when there are no
                // findings, and then no commit is attempted.
                string strFullLine = string.Empty;
                // Holds the entry id as text or a generated "LAS" id. It is written into every
                // error record and into the <guid> field of the result line.
                string strGuid = "";
                // Holds the subject with its angle brackets escaped for records. The raw subject
                // goes separately to m_strSubjectForSendAlertOnly for alerts.
                string strItemSubject = string.Empty;
                // The ref argument is cleared only after the early returns, so an event skipped
                // above leaves the caller's strErrorReturn exactly as it was passed in.
                strErrorReturn = "";
                // new Guid throws a FormatException when m_strTagGuid is not a valid GUID string.
                // That exception ends in the outer catch, and the item is abandoned before it is
                // bound.
                Guid propertyGuid = new Guid(m_strTagGuid);
                int nPageSize = 300;
                int nOffset = 0;
                // The view asks for nPageSize + 1 (301) items so that a further page can be
                // detected. The property set assigned below replaces the Subject-only one given
                // here.
                ItemView iv = new ItemView(nPageSize + 1, nOffset)
                {
                    // Add properties.
                    PropertySet = new PropertySet(ItemSchema.Subject),
                    OrderBy = { { ItemSchema.DateTimeReceived, SortDirection.Descending } },
                    Traversal = ItemTraversal.Shallow
                };
                
                // Starts as the Internet message id of the item. It is later replaced by the value
                // returned from GetSensitiveInfo, so it does not hold the message id when the item
                // is tagged.
                string strSensitiveGuid = string.Empty;
                // Takes the de-duplicated findings parts joined without their "</p>" separators.
                // GetContentForAlert receives it to build the alert content.
                string strContentFound = string.Empty;
                // Collects findings from the body-and-subject scans done for attachments that
                // IsFileTypeExecute rejects. After each such scan its text is appended to
                // strContentToSave.
                string strBodyFindings = string.Empty;
                // Holds the tagged findings text filled by GetSensitiveInfo through ref. It is
                // rebuilt into the record line and also stored in the item's tag property.
                string strContentToSave = string.Empty;
                string strEmailPathFound = string.Empty;
                string strChecksumFound = string.Empty;
                // Item time in the seven-part underscore format. It is used in every DumpExchError
                // call and in the <lat> field, and the date step always sets it before the first
                // of those calls.
                string strDate = string.Empty;
                // Filled through ref by GetItemBindIfLoadFailed. The method goes on only when that
                // call reports success, so it is non-null from then on.
                Item objItem = null;
                // The six definitions share one property-set GUID and are told apart by name.
                // Reads and writes on the item must use the same name and MAPI type, so changing a
                // name or type here changes which stored value is seen.
                ExtendedPropertyDefinition extendedPropertyDefinition = new ExtendedPropertyDefinition(propertyGuid, m_strItemTagName, MapiPropertyType.String);
                ExtendedPropertyDefinition extendedCompliancePropertyDefinition = new ExtendedPropertyDefinition(propertyGuid, m_strComplianceTagName, MapiPropertyType.String);
                ExtendedPropertyDefinition extendedPropertyDefinitionProfileCheckSum = new ExtendedPropertyDefinition(propertyGuid, m_strProfCheckSumTagName, MapiPropertyType.String);
                ExtendedPropertyDefinition extendedPropertyEmailPath = new ExtendedPropertyDefinition(propertyGuid, m_strEmailPathTagName, MapiPropertyType.String);
                ExtendedPropertyDefinition CustomPidTag = new ExtendedPropertyDefinition(propertyGuid, m_strCustomTagName, MapiPropertyType.String);
                // The already-alerted flag is the only Boolean definition, which is why
                // TryGetProperty reads it into a bool further down.
                ExtendedPropertyDefinition AlreadyAlertProp = new ExtendedPropertyDefinition(propertyGuid, m_strIsAlreadyAlertTagName, MapiPropertyType.Boolean);

                iv.PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject, EmailMessageSchema.From, EmailMessageSchema.ToRecipients, extendedPropertyDefinition, extendedCompliancePropertyDefinition, extendedPropertyDefinitionProfileCheckSum, extendedPropertyEmailPath, PidTagInternetMessageId, CustomPidTag, AlreadyAlertProp, PidTagEntryId, PidTagLastModificationTime, PidTagMessageDeliveryTime);
                // The bind uses first-class properties with a plain-text body, so Body.ToString()
                // yields text for matching rather than HTML.
                PropertySet itempropertyset = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject, EmailMessageSchema.From, EmailMessageSchema.ToRecipients, extendedPropertyDefinition, extendedCompliancePropertyDefinition, extendedPropertyDefinitionProfileCheckSum, extendedPropertyEmailPath, PidTagInternetMessageId, CustomPidTag, AlreadyAlertProp, PidTagEntryId, PidTagLastModificationTime, PidTagMessageDeliveryTime)
                {
                    RequestedBodyType = BodyType.Text, // Request body source for the items.
                    BasePropertySet = BasePropertySet.FirstClassProperties
                };

                // Only GetItemBindIfLoadFailed sets this flag. Its false default means the item is
                // skipped unless the bind reports success.
                bool bItemFoundAndAccessible = false;


                // A failed bind returns here silently. Because of this, the logging check that
                // follows never runs.
                bItemFoundAndAccessible = GetItemBindIfLoadFailed(service, itemId, itempropertyset, ref objItem, ref strErrorReturn);

                if (!bItemFoundAndAccessible)
                {
                    return;
                }

                if (!bItemFoundAndAccessible)
                {
                    WriteErrorLog("Item Laod Failed due to : " + strErrorReturn);
                    return;
                }

                strContentToSave = "";
                strGuid = "";
                strChecksumFound = "";
                strSensitiveGuid = "";
                strBodyFindings = "";

                // One ErrorDetail is shared by every GetSensitiveInfo call on this item. The
                // bIsSuccess check before recording therefore reads whatever the last call left in
                // it.
                DDEngine.ErrorDetail objErrorDetail = new DDEngine.ErrorDetail();

                try
                {
                    // When the item has no Internet message id, TryGetProperty returns false and
                    // leaves strSensitiveGuid null. The trim below then throws, and only the
                    // message is kept in strErrorReturn.
                    objItem.TryGetProperty(PidTagInternetMessageId, out strSensitiveGuid);
                    // The Internet message id is stored without its surrounding angle brackets.
                    strSensitiveGuid = strSensitiveGuid.TrimStart('<').TrimEnd('>');
                }
                catch (Exception ex1)
                {
                    strErrorReturn = ex1.Message;
                }

                // The field is shared across items. Clearing it first means a throw from
                // StopItemClassAlert leaves false here, not the previous item's value.
                m_bIsStopAlertItemClass = false;
                // This flag is set per item from the item class. It suppresses alerts only;
                // tagging and the output record still happen.
                m_bIsStopAlertItemClass = StopItemClassAlert(objItem.ItemClass);


                try
                {
                    // Cleared first so that a throw from GetExtendedProp_Byte_AsString leaves the
                    // id empty. An empty id sends the item into the id generation below.
                    strGuid = "";
                    strGuid = GetExtendedProp_Byte_AsString(objItem, PidTagEntryId);
                }
                catch (Exception ex3)
                {
                    strErrorReturn = ex3.Message;
                }

                // When the item has no PR_ENTRYID, a fresh GUID prefixed "LAS" is generated and
                // stored on the item. Later steps use that prefix to tell generated ids from real
                // ones (see the "LAS" checks on the item date and before tagging).
                if (string.IsNullOrEmpty(strGuid))
                {
                    // The lock serialises id generation and the write-back across threads that
                    // share this instance.
                    lock (_MessageIdLock)
                    {
                        // Guid.ToString() gives 36 characters in five hyphenated hex groups of 8,
                        // 4, 4, 4 and 12, so the generated id is 39 characters long including the
                        // "LAS" prefix.
                        strGuid = "LAS" + Guid.NewGuid().ToString();
                        if (!string.IsNullOrEmpty(strGuid))
                        {
                            // Appointments are re-bound as Appointment and tagged through
                            // SetGuidInAppointement. Every other item class is updated through
                            // objItem.
                            if (objItem.ItemClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase))
                            {
                                // Binding as Appointment issues a second request by the item's id
                                // string. The property is written through that new object, so
                                // objItem itself does not hold the generated id in memory.
                                Appointment app = Appointment.Bind(service, new ItemId(objItem.Id.ToString()));
                                SetGuidInAppointement(app, CustomPidTag, strGuid);
                            }
                            else
                            {
                                try
                                {
                                    // SetExtendedProperty changes only the local copy of the item.
                                    // The value reaches the server through the Update call that
                                    // follows.
                                    objItem.SetExtendedProperty(CustomPidTag, strGuid);
                                }
                                catch (Exception ExSetExtendedProperty)
                                {
                                    string strError = ExSetExtendedProperty.Message;
                                }
                                try
                                {
                                    // AlwaysOverwrite replaces the stored value even if the item
                                    // changed since it was bound. A failure is ignored and the
                                    // item is still scanned.
                                    objItem.Update(ConflictResolutionMode.AlwaysOverwrite);
                                }
                                catch (Exception exUpdate)
                                {
                                    string strError = exUpdate.Message;
                                }
                            }
                        }
                    }
                }
                #region Get profilechecksum value

                // If the checksum property is absent, TryGetProperty returns false and leaves
                // strChecksumFound null. The IsNullOrEmpty test below treats null like empty and
                // starts the name search.
                try
                {
                    objItem.TryGetProperty(extendedPropertyDefinitionProfileCheckSum, out strChecksumFound);
                }
                catch (Exception ex4)
                {
                    strErrorReturn = ex4.Message;
                    WriteErrorLog("Failed: TryGetProperty for Profile checksum due to: " + strErrorReturn);
                }

                try
                {
                    // The typed read failed or was empty, so the loaded extended properties are
                    // searched by name "PCHK" instead.
                    if (string.IsNullOrEmpty(strChecksumFound) && objItem.ExtendedProperties.Count > 0)
                    {
                        try
                        {
                            // Walks the extended properties returned with the bound item, which
                            // come from the definitions listed in itempropertyset.
                            foreach (var ExtendedProperty in objItem.ExtendedProperties)
                            {
                                // Property scans and all attachment and OCR loops stop early once
                                // m_bIsThreadRunning turns false. The item is then finished with
                                // whatever text was collected.
                                if (!m_bIsThreadRunning)
                                {
                                    break;
                                }
                                string namePropSet = "";
                                namePropSet = ExtendedProperty.PropertyDefinition.Name;

                                // The name match uses ==, so it is exact and case-sensitive. A
                                // property named "pchk" is not taken.
                                if (namePropSet == "PCHK")
                                {
                                    strChecksumFound = "";
                                    // Value.ToString() returns the stored text for a string
                                    // property, and the loop ends at the first match.
                                    strChecksumFound = (ExtendedProperty.Value).ToString();
                                    break;
                                }
                            }
                        }
                        catch (Exception exProp)
                        {
                            string strErr = exProp.Message;
                        }
                    }
                }
                catch (Exception ex5)
                {
                    strErrorReturn = ex5.Message;
                    WriteErrorLog("Failed: TryGetProperty for Profile checksum due to: " + strErrorReturn);
                }

                #endregion

                #region GetExtendeed Prop of DDCEmailPath
                try
                {
                    // An absent path property makes TryGetProperty return false and leave
                    // strEmailPathFound null. That leads to the name search below.
                    objItem.TryGetProperty(extendedPropertyEmailPath, out strEmailPathFound);
                }
                catch (Exception ex6)
                {
                    strErrorReturn = ex6.Message;
                    WriteErrorLog("Failed: TryGetProperty for Profile checksum due to: " + strErrorReturn);
                }

                try
                {
                    // As for the profile checksum above, this falls back to matching the extended property named
                    // "DDCEmailPath".
                    if (string.IsNullOrEmpty(strEmailPathFound) && objItem.ExtendedProperties.Count > 0)
                    {
                        foreach (var ExtendedProperty in objItem.ExtendedProperties)
                        {
                            if (!m_bIsThreadRunning)
                            {
                                break;
                            }
                            string namePropSet = "";
                            namePropSet = ExtendedProperty.PropertyDefinition.Name;

                            // As for "PCHK", the match on "DDCEmailPath" is exact and
                            // case-sensitive, and the loop stops at the first hit.
                            if (namePropSet == "DDCEmailPath")
                            {
                                strEmailPathFound = "";
                                strEmailPathFound = (ExtendedProperty.Value).ToString();
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex7)
                {
                    strErrorReturn = ex7.Message;
                    WriteErrorLog("Failed: TryGetProperty for Profile checksum due to: " + strErrorReturn);
                }

                #endregion

                // Set only in the "LAS" branch. It selects the formatting path that skips the
                // time-zone conversion.
                bool bHasCopied = false;
                // This starting value is replaced in both branches below. The "LAS" branch assigns
                // LastModifiedTime or UtcNow, and the other branch passes the variable as an out
                // argument, which the call always reassigns.
                DateTime dtemailreceived = DateTime.UtcNow;

                try
                {
                    // Items carrying a generated "LAS" id use LastModifiedTime without time-zone
                    // conversion. All other items use the delivery time converted from UTC into
                    // the service's zone.
                    if (strGuid.StartsWith("LAS", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // bHasCopied is set before the read, so both a successful read and the
                            // catch lead to the unconverted formatting below.
                            bHasCopied = true;
                            dtemailreceived = objItem.LastModifiedTime;
                        }
                        catch (Exception ex8)
                        {
                            string strErrorLocal = ex8.Message;
                            // A failed LastModifiedTime read falls back to the current UTC time,
                            // which is then formatted without conversion.
                            dtemailreceived = DateTime.UtcNow;
                            bHasCopied = true;
                        }
                    }
                    else
                    {
                        // The delivery time is taken as UTC here. The else branch below converts
                        // it with ConvertTimeFromUtc into the zone named by service.TimeZone.
                        objItem.TryGetProperty(PidTagMessageDeliveryTime, out dtemailreceived);
                    }

                    // For a time of 14:05:09 the last four fields read "14_05_09_PM". The "tt"
                    // part follows the current culture and can be empty where the culture has no
                    // designator, which leaves a trailing underscore.
                    if (bHasCopied)
                    {
                        // strDate takes the form yyyy_MM_dd_HH_mm_ss_tt, using a 24-hour hour plus
                        // the AM/PM designator. It is written as the item time in every error and
                        // result record.
                        strDate = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}",
                        dtemailreceived.ToString("yyyy"), dtemailreceived.ToString("MM"), dtemailreceived.ToString("dd"),
                        dtemailreceived.ToString("HH"), dtemailreceived.ToString("mm"), dtemailreceived.ToString("ss"),
                        dtemailreceived.ToString("tt"));
                    }

                    else
                    {
                        // FindSystemTimeZoneById throws if the service zone id is unknown on this
                        // machine. The catch below then falls back to the current UTC time.
                        TimeZoneInfo timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(service.TimeZone.Id);
                        // The converted value also feeds m_strEmailSentAtForAlert further down
                        // when DateTimeSent cannot be read.
                        dtemailreceived = TimeZoneInfo.ConvertTimeFromUtc(dtemailreceived, timeZoneInfo);

                        // Uses the same seven fields as the "LAS" branch, so both branches produce
                        // one format and differ only in the time base.
                        strDate = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}",
                           dtemailreceived.ToString("yyyy"), dtemailreceived.ToString("MM"), dtemailreceived.ToString("dd"),
                           dtemailreceived.ToString("HH"), dtemailreceived.ToString("mm"), dtemailreceived.ToString("ss"),
                           dtemailreceived.ToString("tt"));
                    }


                }


                catch (Exception ex10)
                {
                    // The exception text replaces any earlier message in strErrorReturn.
                    strErrorReturn = ex10.Message;
                    // The fallback is used only when no date was built before the exception, so a
                    // date that was already formatted is kept.
                    if (strDate == "")
                    {
                        // UtcNow already has Kind Utc, so ToUniversalTime returns the same
                        // instant. This fallback time is UTC and is not converted to the service
                        // zone.
                        dtemailreceived = DateTime.UtcNow.ToUniversalTime();
                        strDate = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}",
                            dtemailreceived.ToString("yyyy"), dtemailreceived.ToString("MM"), dtemailreceived.ToString("dd"),
                            dtemailreceived.ToString("HH"), dtemailreceived.ToString("mm"), dtemailreceived.ToString("ss"),
                            dtemailreceived.ToString("tt"));
                    }
                }

                // These instance fields carry the sender and recipients to the alert code later in
                // this method. They are cleared first so that a failed read here leaves them empty
                // instead of holding the previous item's addresses.
                m_strFromEmailaddress = "";
                m_strToRecipientEmailAddress = "";
                try
                {
                    // For item classes other than EmailMessage the cast throws, so the From, To,
                    // Cc and Bcc fields stay empty for the alert.
                    m_strFromEmailaddress = ((EmailMessage)objItem).From.Address;
                }
                catch (Exception e)
                {
                    string strerr = e.Message;
                }

                try
                {
                    // ToArray takes the To collection as an array, which the index loop then
                    // walks.
                    EmailAddress[] _arrTemp = ((EmailMessage)objItem).ToRecipients.ToArray();
                    for (int i = 0, arrTempCount = _arrTemp.Count(); i < arrTempCount; i++)
                    {
                        string _strTempTorecipientemailaddress = _arrTemp[i].Address;

                        // Each address is followed by a comma, so two recipients "a@x" and "b@y"
                        // give "a@x,b@y," before the trim below.
                        m_strToRecipientEmailAddress = m_strToRecipientEmailAddress + _strTempTorecipientemailaddress + ",";

                    }
                }
                catch (Exception exTo)
                {
                    string strerr = exTo.Message;
                }

                if (!string.IsNullOrEmpty(m_strToRecipientEmailAddress))
                {
                    // The trailing comma left by the loop is removed, for example "a@x,b@y,"
                    // becomes "a@x,b@y". An empty list stays empty.
                    m_strToRecipientEmailAddress = m_strToRecipientEmailAddress.Remove(m_strToRecipientEmailAddress.Length - 1);
                }

                // The Cc list is built the same way as the To list, including the trailing comma
                // that is removed afterwards.
                m_strCCRecipientEmailAddress = "";
                try
                {
                    EmailAddress[] _arrTemp = ((EmailMessage)objItem).CcRecipients.ToArray();
                    for (int i = 0, arrTempCount = _arrTemp.Count(); i < arrTempCount; i++)
                    {
                        string _strTempCCRecipientemailaddress = _arrTemp[i].Address;
                        m_strCCRecipientEmailAddress = m_strCCRecipientEmailAddress + _strTempCCRecipientemailaddress + ",";
                    }
                }
                catch (Exception exCc)
                {
                    string strerr = exCc.Message;
                }

                if (!string.IsNullOrEmpty(m_strCCRecipientEmailAddress))
                {
                    // Removes the last character, so "c@x,d@y," becomes "c@x,d@y". The
                    // IsNullOrEmpty guard keeps Remove from running on an empty string, where
                    // Length - 1 would be -1.
                    m_strCCRecipientEmailAddress = m_strCCRecipientEmailAddress.Remove(m_strCCRecipientEmailAddress.Length - 1);
                }

                // Bcc addresses are gathered the same way and, like To and Cc, stay empty for
                // items that are not EmailMessage.
                m_strBCCRecipientEmailAddress = "";
                try
                {
                    EmailAddress[] _arrTemp = ((EmailMessage)objItem).BccRecipients.ToArray();
                    for (int i = 0, arrTempCount = _arrTemp.Count(); i < arrTempCount; i++)
                    {

                        string _strTempBCCRecipientemailaddress = _arrTemp[i].Address;
                        m_strBCCRecipientEmailAddress = m_strBCCRecipientEmailAddress + _strTempBCCRecipientemailaddress + ",";

                    }
                }
                catch (Exception exBcc)
                {
                    string strerr = exBcc.Message;
                }

                if (!string.IsNullOrEmpty(m_strBCCRecipientEmailAddress))
                {
                    // This is the same trailing-comma trim as for To and Cc.
                    m_strBCCRecipientEmailAddress = m_strBCCRecipientEmailAddress.Remove(m_strBCCRecipientEmailAddress.Length - 1);
                }

                // Cleared first so that the previous item's sent time never reaches this item's
                // alert.
                m_strEmailSentAtForAlert = "";
                try
                {
                    // DateTime.ToString() with no format uses the current culture, so this text
                    // can differ in layout from the dd-MM-yyyy fallback below.
                    m_strEmailSentAtForAlert = objItem.DateTimeSent.ToString();
                }
                catch (Exception ex11)
                {
                    strErrorReturn = ex11.Message;
                }

                if (string.IsNullOrEmpty(m_strEmailSentAtForAlert))
                {
                    DateTime dtSentDate = DateTime.UtcNow;
                    // Used only if DateTimeSent could not be read. The format is
                    // dd-MM-yyyy-HH:mm:ss:tt and is taken from the item time above, not from
                    // dtSentDate.
                    m_strEmailSentAtForAlert = string.Format("{0}-{1}-{2}-{3}:{4}:{5}:{6}",
                    dtemailreceived.ToString("dd"), dtemailreceived.ToString("MM"), dtemailreceived.ToString("yyyy"),
                    dtemailreceived.ToString("HH"), dtemailreceived.ToString("mm"), dtemailreceived.ToString("ss"),
                    dtemailreceived.ToString("tt"));

                }

                TimeZoneInfo _timeZoneInfo = service.TimeZone;
                // Cleared here so that a failed subject read leaves an empty subject in all
                // records rather than a value from earlier code.
                strItemSubject = "";
                try
                {
                    // Only one leading '<' and one trailing '>' are trimmed from the subject.
                    strItemSubject = objItem.Subject.TrimStart('<').TrimEnd('>');
                    // Only "<" and "> " (with its trailing space) are replaced. The subject goes
                    // into the angle-bracket .exch record built below, where raw brackets would break
                    // the tags.
                    strItemSubject = strItemSubject.Replace("<", "LEP_SYML").Replace("> ", "LEP_SYMG");
                    // The alert uses the subject exactly as stored, without the trim or the
                    // LEP_SYML and LEP_SYMG replacements applied for records.
                    m_strSubjectForSendAlertOnly = objItem.Subject;
                }
                catch (Exception ex12)
                {
                    strErrorReturn = ex12.Message;
                }


                // Stays false when HasAttachments cannot be read. Such an item is then scanned as
                // body and subject only.
                bool bhasAttachment = false;

                try
                {
                    bhasAttachment = objItem.HasAttachments;

                }
                catch (Exception ex13)
                {
                    strErrorReturn = ex13.Message;
                }


                // The list is fetched with the service and itemId rather than from objItem. Here
                // it is used only to OCR the entries marked as inline pictures.
                List<InLineAttachment> listInLineAttachment = GetAttachmentsFromEmail(service, itemId);

                // Starts empty so the concatenations below still work when the body cannot be
                // read.
                string Item_Body = "";
                try
                {
                    // A body read failure is logged but does not stop the item. Attachments and
                    // the subject are still scanned.
                    Item_Body = objItem.Body.ToString();
                }
                catch (Exception ex99)
                {
                    strErrorReturn = ex99.Message;
                    string strEr = "Failed: Reading Item Content with error:" + strErrorReturn;
                    WriteErrorLog("Failed: Reading item body due to: " + strErrorReturn);

                }
                if (!string.IsNullOrEmpty(Item_Body))
                {
                    // A space is inserted before each "</div>" so text from adjacent blocks does
                    // not fuse into one token and hide or create a pattern match.
                    Item_Body = Item_Body.Replace("</div>", " </div>");
                }


                // Inline pictures are OCR'd only when OCR is enabled. Their text is added to the
                // body so it is scanned together with it.
                if ((listInLineAttachment.Count > 0) && m_bOCREnable)
                {
                    // Each inline picture wraps the text again. For two pictures the result is
                    // NewLine, NewLine, body, NewLine, text 1, NewLine, text 2, because every pass
                    // puts a NewLine before the whole text and a NewLine plus the new OCR text
                    // after it.
                    foreach (InLineAttachment objAttachment in listInLineAttachment)
                    {
                        if (objAttachment.bIsInLinePic)
                        {
                            if (!m_bIsThreadRunning)
                            {
                                break;
                            }

                            // A new ErrorDetail for each picture keeps one picture's failure from
                            // being reported for the next one.
                            DistributionServer.ErrorDetail ObjErrorDetail = new DistributionServer.ErrorDetail();
                            try
                            {
                                // If OCRTesseract throws, this assignment never completes.
                                // Item_Body then keeps the text it had before this picture, and
                                // the empty catch below moves on.
                                Item_Body = Environment.NewLine + Item_Body + Environment.NewLine + ObjOCR.OCRTesseract(objAttachment.strFilePath, ref ObjErrorDetail);

                                // Both tests must hold, so an unsuccessful result with no message
                                // is not reported.
                                if ((!ObjErrorDetail.bIsSuccess) && (!string.IsNullOrEmpty(ObjErrorDetail.strErrorMessage)))
                                {
                                    string strErrInlineMsg1 = "";
                                    strErrInlineMsg1 = "Inline picture \"" + objAttachment.strFileName + "\"";
                                    string strErrInlineMsg = "";
                                    // An "End of Central Directory" message maps to "can not be
                                    // processed". Any other failure is reported as a partial
                                    // classification.
                                    if (ObjErrorDetail.strErrorMessage.Contains("End of Central Directory"))
                                    {
                                        strErrInlineMsg = strErrInlineMsg1 + " can not be processed.";
                                    }
                                    else
                                    {
                                        strErrInlineMsg = strErrInlineMsg1 + " classification partially failed as it contains unsupported images.";
                                    }

                                    WriteErrorLog(strErrInlineMsg);

                                    // Per-attachment problems are recorded as "low" severity
                                    // against the item's entry id, subject and mailbox, and
                                    // processing continues.
                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strErrInlineMsg, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                    // The picture's file is deleted after a failed OCR, and an
                                    // IOException from the delete is ignored.
                                    try
                                    {
                                        if (File.Exists(objAttachment.strFilePath))
                                        {
                                            File.Delete(objAttachment.strFilePath);
                                        }

                                    }
                                    catch (IOException exio)
                                    {
                                        string str = exio.Message;
                                    }
                                }
                            }
                            catch
                            {

                            }
                        }
                    }
                }



                // Without attachments only the body and subject are scanned. NUL and 'ÿ'
                // characters are stripped first, in every scan path.
                if (!bhasAttachment)
                {
                    // The subject is appended after a space so that its first word cannot join the
                    // body's last word.
                    Item_Body = Item_Body + " " + strItemSubject;

                    Item_Body = Item_Body.Replace("\0", "");
                    Item_Body = Item_Body.Replace("ÿ", "");

                    // strContentToSave and strEntities are filled through ref. The return value
                    // replaces the message id held in strSensitiveGuid.
                    strSensitiveGuid = ObjDataDiscovery.GetSensitiveInfo(Item_Body, ref objErrorDetail, ref strEntities, ref strContentToSave);

                }
                else
                {
                    // ac stays null if reading Attachments throws. The catch below then skips the
                    // share-notice check.
                    AttachmentCollection ac = null;

                    try
                    {
                        ac = objItem.Attachments;
                        // Count() is the LINQ extension over the collection and gives the number
                        // of attachment objects.
                        int AttachmentCount = ac.Count();
                        // The body is searched for this exact phrase. Contains is case-sensitive,
                        // so wording or case that differs does not match.
                        string strMatch = "shared a OneDrive for Business file with you";

                        // A OneDrive-for-Business share notice has HasAttachments set but no
                        // attachment objects, so the body and subject are scanned here on their
                        // own.
                        if ((Item_Body.Contains(strMatch)) && (AttachmentCount == 0))
                        {
                            string strItemBodyAndItemSubject;
                            strItemBodyAndItemSubject = Item_Body + " " + strItemSubject;
                            strItemBodyAndItemSubject = strItemBodyAndItemSubject.Replace("\0", "");
                            strItemBodyAndItemSubject = strItemBodyAndItemSubject.Replace("ÿ", "");

                            strSensitiveGuid = ObjDataDiscovery.GetSensitiveInfo(strItemBodyAndItemSubject, ref objErrorDetail, ref strEntities, ref strContentToSave);
                        }
                    }
                    catch (Exception exAttachments)
                    {
                        // A failure here only skips the share-notice check. The attachment loop
                        // below still runs.
                        string strcoll = exAttachments.Message;
                    }


                    // Reused across loop passes and set back to null after each parsed attachment.
                    FileAttachment fileAttachment = null;
                    // Request the attachments.
                    string contentDoc = "";
                    // Gathers text from every parsed attachment, each followed by a space, for the
                    // combined scan at the end.
                    string strAttachmentText = "";
                    // The loop reads objItem.Attachments again, so it runs even when the check
                    // above failed. A throw while enumerating ends in the outer catch.
                    foreach (Attachment attachment in objItem.Attachments)
                    {
                        if (!m_bIsThreadRunning)
                        {
                            break;
                        }
                        // Attachments that are not FileAttachment, such as attached items, go to
                        // the else at the bottom of the loop. That branch scans the body and
                        // subject.
                        if (attachment is FileAttachment)
                        {
                            if (!m_bIsThreadRunning)
                            {
                                break;
                            }

                            // The as cast cannot give null here, because the is test above
                            // succeeded.
                            fileAttachment = attachment as FileAttachment;

                            // Load the item with the attachment
                            MemoryStream memoryStream = new MemoryStream();

                            // GetStreamIfLoadFailed fills memoryStream through ref and returns
                            // false on failure, putting the reason in strErrorReturn.
                            bool itemfileAttachmentLoaded = GetStreamIfLoadFailed(fileAttachment, ref memoryStream, ref strErrorReturn);

                            // An attachment that fails to load is recorded as a low-severity error
                            // and skipped. The rest of the item is still scanned.
                            if (!itemfileAttachmentLoaded && !string.IsNullOrEmpty(strErrorReturn))
                            {
                                // The record gets a shortened error text, while the log line below
                                // keeps the full text.
                                string strErrAttach = "";
                                // This XML error text is replaced by a generic message.
                                if (strErrorReturn.Contains("Unexpected end of file has occurred. The following elements are not closed: "))
                                {
                                    strErrAttach = "Failed: Error occured while loading file attachment.";
                                }
                                else
                                {
                                    strErrAttach = "Failed: File Attachment load due to :" + strErrorReturn;
                                }

                                DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strErrAttach, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                WriteErrorLog(strErrorReturn);

                                // continue moves on to the next attachment, so this one adds no
                                // text.
                                continue;
                            }

                            // An attachment name with no '.' has no extension to route on, so it
                            // is skipped without being scanned.
                            if (fileAttachment.Name.LastIndexOf('.') == -1)
                            {
                                // The stream is dropped and a collection is forced before moving
                                // on. The attachment adds no text.
                                memoryStream = null;
                                GC.Collect();
                                WriteErrorLog("No Extension in Attachment file...");
                                continue;
                            }


                            string FileName = "";
                            // FileName keeps the full attachment name for error messages. The temp
                            // file name uses only its leaf part.
                            FileName = fileAttachment.Name;


                            string _extEmailExt = "";
                            // The extension keeps its leading dot and is lower-cased. The exact ==
                            // comparisons below depend on this, so their literals are lower-case.
                            _extEmailExt = fileAttachment.Name.Substring(fileAttachment.Name.LastIndexOf('.')).ToLower();

                            if (string.IsNullOrEmpty(_extEmailExt))
                            {
                                WriteErrorLog("No Extension in Attachment file...");
                                continue;
                            }

                            // When IsFileTypeExecute returns false, the attachment content is not
                            // read at all. Only the body and subject are scanned, and the findings
                            // from that scan are appended to strContentToSave.
                            if (!IsFileTypeExecute(_extEmailExt))
                            {

                                // The scan text is the same body-and-subject text used for an item
                                // without attachments.
                                string strBodyAndSubject;
                                strBodyAndSubject = Item_Body + " " + strItemSubject;
                                strBodyAndSubject = strBodyAndSubject.Replace("\0", "");
                                strBodyAndSubject = strBodyAndSubject.Replace("ÿ", "");

                                // += appends each result to strSensitiveGuid. The body is scanned
                                // once for every rejected attachment, so three rejected
                                // attachments give three body scans.
                                strSensitiveGuid += ObjDataDiscovery.GetSensitiveInfo(strBodyAndSubject, ref objErrorDetail, ref strEntities, ref strBodyFindings);
                                strContentToSave = strContentToSave + strBodyFindings;
                                // The rejected attachment itself adds nothing to
                                // strAttachmentText.
                                continue;

                            }

                            // Extensions in this list are read in-process, either by a
                            // format-specific parser, by OCR or by plain byte decoding. Any other
                            // extension falls to the else branch below, which writes the file to
                            // disk and reads it through an IFilter.
                            if ((string.Compare(_extEmailExt, ".rtf", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".docx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".xlsm", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".ods", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".log", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".pptx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".doc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".pptm", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".mht", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".xlsx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".csv", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".xml", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".dat", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".odt", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".txt", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".xls", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".odp", StringComparison.OrdinalIgnoreCase) == 0) ||
                                        (string.Compare(_extEmailExt, ".docm", StringComparison.OrdinalIgnoreCase) == 0) ||
                        (string.Compare(_extEmailExt, ".css", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".ini", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".inf", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".cxx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".sln", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".udt", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".user", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".vbproj", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".vspscc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".vsscc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".vssscc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".xsl", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".ascx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".asm", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".asp", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".aspx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".bas", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".bat", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".c", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".cls", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".cmd", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".cpp", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".cs", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".csproj", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".def", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".dic", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".docm", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".dot", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".h", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".hhc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".hpp", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".hta", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".htm", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".htt", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".htw", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".htx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".hxx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".ics", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".idl", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".inc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".inl", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".jav", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".java", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".js", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".lst", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".inl", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".mhtml", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".one", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".pl", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".pot", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".pps", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".pptm", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".reg", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".resx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".viw", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".vsx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".vtx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".wri", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".wtx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".xlb", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".xlc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".xlsm", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".xslt", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".dif", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".ots", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".ott", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".pages", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".sdc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".sdw", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".slk", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".stc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".stw", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".sxc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".sxw", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".vor", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".wpd", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".wps", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".tex", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".wks", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".vor", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".rgs", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".scc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".shtm", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".shtml", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".vdx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".rc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".udl", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".vbs", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".xlsb", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".usr", StringComparison.OrdinalIgnoreCase) == 0) ||
                                /***PNG,.jpg,tiff,ico, pcx, wmf, jpc, pnm, mng, raw, bmp, gif, wbmp, jp2, ggx, ras, ska, psd, pdf, TGA format file***/
                                (string.Compare(_extEmailExt, ".png", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".jpg", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".tif", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".ico", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".pcx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".wmf", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".jpc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".pnm", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".mng", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".raw", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".bmp", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".gif", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".wbmp", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".jp2", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".ggx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".ras", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".ska", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".psd", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".tga", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".pdf", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".jpeg", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".tiff", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".pgx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".WEBP", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".HEIF", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".SVG", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".AI", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".EPS", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".jpe", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".jif", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".FPix", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".FPX", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".PICT", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".PCT", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".PNTG", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".QTIF", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".SGI", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".TGA", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".TPIC", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".WMF", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".WMZ", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".DDS", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".apng", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".cur", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".jfif", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".jfi", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".webp", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".arw", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".cr2", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".nrw", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".k25", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".dib", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".heif", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".heic", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".ind", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".indd", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".indt", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".j2k", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".jpf", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".jpx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".jpm", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".mj2", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".svg", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".svgz", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".ai", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".eps", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".EMF", StringComparison.OrdinalIgnoreCase) == 0) ||
                                (string.Compare(_extEmailExt, ".EMZ", StringComparison.OrdinalIgnoreCase) == 0) ||
                                 (string.Compare(_extEmailExt, ".html", StringComparison.OrdinalIgnoreCase) == 0)
                                )
                            {
                                // Each attachment gets its own byte array, which is released at
                                // the end of the branch.
                                byte[] contentDataArray = null;
                                // Disposing the StreamReader at the end of this block also
                                // disposes memoryStream, so no code after the block can read it.
                                using (StreamReader sr = new StreamReader(memoryStream))
                                {
                                    // The stream is rewound because GetStreamIfLoadFailed left the
                                    // position at the end of the written content. The OCR image
                                    // extractors read memoryStream directly.
                                    memoryStream.Seek(0, SeekOrigin.Begin);
                                    // ToArray copies only the bytes written, not the unused tail of
                                    // the stream's buffer.
                                    contentDataArray = memoryStream.ToArray();
                                    if (contentDataArray == null)
                                    {
                                        continue;
                                    }
                                    // contentDoc is shared across attachments, so each one starts
                                    // from empty text. An image with OCR off therefore adds
                                    // nothing rather than repeating the previous attachment's
                                    // text.
                                    contentDoc = "";


                                    // Word documents are read from their "word/document.xml" part.
                                    // With OCR on, images embedded in the document are OCR'd and
                                    // appended to the text.
                                    if ((_extEmailExt == ".docx") || (_extEmailExt == ".docm"))
                                    {
                                        // Both flags are set inside the using block and reported
                                        // after it, with the parse error checked first.
                                        bool bIsParseError = false;
                                        bool bIsPartialOcr = false;
                                        // The parser reads a new stream over the byte array. The
                                        // image extractor reads memoryStream, which is still at
                                        // position 0 because ToArray does not move it.
                                        using (MemoryStream _ms = new MemoryStream(contentDataArray))
                                        {
                                            strErrorReturn = "";
                                            contentDoc = ParseDataForMsDocx(_ms, "", "word/document.xml", ref strErrorReturn);
                                            if (m_bOCREnable)
                                            {
                                                // The extracted image streams are OCR'd one by one,
                                                // and their text is appended after the document
                                                // text.
                                                List<Stream> lImages = ObjOCR.GetImageFromWords(memoryStream);
                                                // One ErrorDetail serves all images of this
                                                // document. bIsPartialOcr stays true once any image
                                                // fails with a message.
                                                DistributionServer.ErrorDetail ObjErrorDetail = new DistributionServer.ErrorDetail();
                                                foreach (Stream img in lImages)
                                                {
                                                    if (!m_bIsThreadRunning)
                                                    {
                                                        break;
                                                    }
                                                    try
                                                    {

                                                        // If OCRTesseract throws, contentDoc keeps its
                                                        // earlier text and the empty catch moves on to the
                                                        // next image.
                                                        contentDoc = contentDoc + Environment.NewLine + ObjOCR.OCRTesseract(img, ref ObjErrorDetail);
                                                        if ((!ObjErrorDetail.bIsSuccess) && (!string.IsNullOrEmpty(ObjErrorDetail.strErrorMessage)))
                                                        {
                                                            bIsPartialOcr = true;
                                                        }
                                                    }
                                                    catch
                                                    {

                                                    }
                                                }

                                            }


                                            // strErrorReturn was cleared before ParseDataForMsDocx, so any text here
                                            // came from ParseDataForMsDocx. A failed parse is
                                            // reported as "can not be processed", taking
                                            // precedence over the partial-OCR message.
                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                            {
                                                bIsParseError = true;
                                            }
                                        }
                                        // Only one of the two messages is recorded for each
                                        // attachment. Either way, the text read so far is still
                                        // added to strAttachmentText.
                                        if (bIsParseError)
                                        {
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";

                                            // The raw parser error is left out of the record,
                                            // which carries the generic "File can not be
                                            // processed" text instead.
                                            strMsgExt = "Failed : " + strErrExtract + " due to error : File can not be processed";
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                        }

/**************Partial Error Part ***********/
                                        else if (bIsPartialOcr)
                                        {
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";
                                            strMsgExt = strErrExtract + " classification partially failed as it contains unsupported images.";
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                        }
/**************Partial Error Part ***********/
                                    }

                                    else if ((_extEmailExt == ".bmp") || (_extEmailExt == ".png") || (_extEmailExt == ".jpg") || (_extEmailExt == ".tif") || (_extEmailExt==".ico")
                                      || (_extEmailExt == ".pcx") || (_extEmailExt == ".wmf") || (_extEmailExt == ".jpc") || (_extEmailExt == ".pnm") || (_extEmailExt == ".mng") || (_extEmailExt == ".raw")
                                      || (_extEmailExt == ".bmp") || (_extEmailExt == ".gif") || (_extEmailExt == ".wbmp") || (_extEmailExt == ".jp2") || (_extEmailExt == ".ggx") || (_extEmailExt == ".ras")
                                      || (_extEmailExt == ".ska") || (_extEmailExt == ".jpeg") || (_extEmailExt == ".tiff") || (_extEmailExt == ".psd") || (_extEmailExt == ".pgx") || (_extEmailExt == ".webp")
                                      || (_extEmailExt == ".heif") || (_extEmailExt == ".svg") || (_extEmailExt == ".ai") || (_extEmailExt == ".eps") || (_extEmailExt == ".jpe") || (_extEmailExt == ".fpix") || (_extEmailExt == ".fpx") || (_extEmailExt == ".pict") || (_extEmailExt == ".pct")
                                      || (_extEmailExt == ".pntg") || (_extEmailExt == ".qtif") || (_extEmailExt == ".sgi") || (_extEmailExt == ".tga") || (_extEmailExt == ".tpic") || (_extEmailExt == ".wmf")
                                      || (_extEmailExt == ".wmz") || (_extEmailExt == ".dds") || (_extEmailExt == ".apng") || (_extEmailExt == ".cur") || (_extEmailExt == ".jfif") || (_extEmailExt == ".jfi")
                                      || (_extEmailExt == ".webp") || (_extEmailExt == ".arw") || (_extEmailExt == ".cr2") || (_extEmailExt == ".nrw") || (_extEmailExt == ".k25") || (_extEmailExt == ".dib")
                                      || (_extEmailExt == ".heif") || (_extEmailExt == ".heic") || (_extEmailExt == ".ind") || (_extEmailExt == ".indd") || (_extEmailExt == ".indt") || (_extEmailExt == ".j2k")
                                      || (_extEmailExt == ".jpf") || (_extEmailExt == ".jpx") || (_extEmailExt == ".jpm") || (_extEmailExt == ".mj2") || (_extEmailExt == ".svg") || (_extEmailExt == ".svgz")
                                      || (_extEmailExt == ".eps") || (_extEmailExt == ".emf") || (_extEmailExt == ".emz") || (_extEmailExt == ".ai") || (_extEmailExt == ".jif") || (_extEmailExt == ".tga")
                                      )
                                    {

                                        // This ErrorDetail is passed only to the OCR calls below.
                                        // With OCR off, nothing but its initial state reaches the
                                        // message check.
                                        DistributionServer.ErrorDetail ObjErrorDetail = new DistributionServer.ErrorDetail();
                                        // With OCR off, image attachments add no text.
                                        ByteToImage(contentDataArray);

                                        if (m_bOCREnable)
                                        {

                                            // bWriteInDrive is set to true at the top and never
                                            // changed in this method, so images are always OCR'd
                                            // from a temp file, which is deleted right after.
                                            if (bWriteInDrive)
                                            {
                                                // MemoryToFile
                                                string strTempFilePath = WriteFileInDrive(memoryStream, m_FilePathWriteInDrive, GetAttachmentLeafName(FileName));
                                                // WriteFileInDrive receives the folder
                                                // m_FilePathWriteInDrive and the leaf name and
                                                // returns the path, which is OCR'd and then deleted.
                                                contentDoc = ObjOCR.OCRTesseract(strTempFilePath, ref ObjErrorDetail);
                                                try
                                                {
                                                    // The temp file is removed right after OCR. An
                                                    // IOException from the delete is ignored, and the
                                                    // OCR text is still used.
                                                    if (File.Exists(strTempFilePath))
                                                    {
                                                        File.Delete(strTempFilePath);
                                                    }

                                                }
                                                catch (IOException exio)
                                                {
                                                    string str = exio.Message;
                                                }
                                            }
                                            else
                                            {
                                                contentDoc = ObjOCR.OCRTesseract(memoryStream, ref ObjErrorDetail);
                                            }
                                        }

                                        // Here any message counts, even when bIsSuccess is true.
                                        // The document branches require both a failure and a
                                        // message.
                                        if (!string.IsNullOrEmpty(ObjErrorDetail.strErrorMessage))
                                        {
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";
                                            // A ZIP-style "End of Central Directory" error is
                                            // reported as "can not be processed" rather than with
                                            // the raw error text.
                                            if (ObjErrorDetail.strErrorMessage.Contains("End of Central Directory"))
                                            {
                                                strMsgExt = strErrExtract + " can not be processed.";
                                            }
                                            else
                                            {
                                                // Other errors carry the raw message after the
                                                // attachment name.
                                                strMsgExt = "Failed : " + strErrExtract + " due to error : " + ObjErrorDetail.strErrorMessage;
                                            }
                                            // The raw message is logged in full, while the record
                                            // gets the mapped text.
                                            WriteErrorLog(ObjErrorDetail.strErrorMessage);
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                        }


                                    }
                                    else if (_extEmailExt == ".pdf")
                                    {
                                        // As in the Word branch, the PDF error is checked before
                                        // partial OCR, so only one message is recorded.
                                        bool bIsErrorPdf = false;
                                        bool bIsPartialOcr = false;
                                        using (MemoryStream _mspdf = new MemoryStream(contentDataArray))
                                        {
                                            // GetTextFromPDF fills contentDoc and str_error_pdf
                                            // through ref. It receives m_bIsThreadRunning by
                                            // value, so it sees the flag as it was at the moment
                                            // of the call.
                                            string str_error_pdf = "";
                                            DistributionServer.ErrorDetail ObjErrorDetail = new DistributionServer.ErrorDetail();
                                            // PDF text is extracted first and OCR text from
                                            // embedded images is appended after it. Here any
                                            // unsuccessful OCR result counts as partial, even one
                                            // without an error message.
                                            ObjDDCRead.GetTextFromPDF(contentDataArray, ref contentDoc, ref str_error_pdf, m_bIsThreadRunning);


                                            if (m_bOCREnable)
                                            {
                                                // Images are taken from memoryStream, while text
                                                // extraction used contentDataArray.
                                                List<Stream> lImages = ObjOCR.GetImageFromPDF(memoryStream);
                                                foreach (Stream img in lImages)
                                                {
                                                    if (!m_bIsThreadRunning)
                                                    {
                                                        break;
                                                    }
                                                    try
                                                    {
                                                        contentDoc = contentDoc + Environment.NewLine + ObjOCR.OCRTesseract(img, ref ObjErrorDetail);
                                                        if ((!ObjErrorDetail.bIsSuccess))
                                                        {
                                                            bIsPartialOcr = true;
                                                        }
                                                    }
                                                    catch
                                                    {

                                                    }
                                                }

                                            }

                                            // A non-empty error from GetTextFromPDF marks the file
                                            // as failed, even if OCR added text.
                                            if (!string.IsNullOrEmpty(str_error_pdf))
                                            {
                                                bIsErrorPdf = true;

                                            }
                                        }
                                        if (bIsErrorPdf)
                                        {
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";
                                            strMsgExt = "Failed : " + strErrExtract + " due to error : File can not be processed";
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                        }

 /**************Partial Error Part ***********/
                                        else if (bIsPartialOcr)
                                        {
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";
                                            strMsgExt = strErrExtract + " classification partially failed as it contains unsupported images.";
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                        }
/**************Partial Error Part ***********/
                                    }

                                    else if ((_extEmailExt == ".xlsx") || (_extEmailExt == ".xlsm"))
                                    {
                                        // Excel files follow the same flow as the Word branch, and
                                        // parse errors take precedence over partial OCR in the
                                        // record.
                                        bool bIsParseError = false;
                                        bool bIsPartialOcr = false;
                                        using (MemoryStream _ms = new MemoryStream(contentDataArray))
                                        {
                                            strErrorReturn = "";
                                            // Excel text comes from the first worksheet's values
                                            // and the "xl/sharedStrings.xml" part.
                                            contentDoc = ParseDataForExcel(_ms, "", "xl/sharedStrings.xml", ref strErrorReturn);

                                            if (m_bOCREnable)
                                            {
                                                // Cell images come from GetImageFromCells over
                                                // memoryStream. The OCR text of each one is appended
                                                // after the sheet text.
                                                List<Stream> lImages = ObjOCR.GetImageFromCells(memoryStream);
                                                DistributionServer.ErrorDetail ObjErrorDetail = new DistributionServer.ErrorDetail();
                                                foreach (Stream img in lImages)
                                                {
                                                    if (!m_bIsThreadRunning)
                                                    {
                                                        break;
                                                    }
                                                    try
                                                    {
                                                        contentDoc = contentDoc + Environment.NewLine + ObjOCR.OCRTesseract(img, ref ObjErrorDetail);

                                                        if ((!ObjErrorDetail.bIsSuccess) && (!string.IsNullOrEmpty(ObjErrorDetail.strErrorMessage)))
                                                        {
                                                            bIsPartialOcr = true;
                                                        }
                                                    }
                                                    catch
                                                    {

                                                    }
                                                }

                                            }

                                            // strErrorReturn was cleared before ParseDataForExcel,
                                            // so only that parser's error sets bIsParseError.
                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                            {
                                                bIsParseError = true;

                                            }
                                        }
                                        if (bIsParseError)
                                        {
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";

                                            strMsgExt = "Failed : " + strErrExtract + " due to error : File can not be processed";
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                        }
               /**************Partial Error Part ***********/
                                        else if (bIsPartialOcr)
                                        {
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";
                                            strMsgExt = strErrExtract + " classification partially failed as it contains unsupported images.";
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                        }
               /**************Partial Error Part ***********/


                                    }
                                    else if ((_extEmailExt == ".pptx") || (_extEmailExt == ".pptm"))
                                    {
                                        // PowerPoint files also follow the Word flow, with slide
                                        // images taken from GetImageFromSlides.
                                        bool bIsParseError = false;
                                        bool bIsPartialOcr = false;
                                        using (MemoryStream _ms = new MemoryStream(contentDataArray))
                                        {
                                            strErrorReturn = "";
                                            // Only "ppt/slides/slide1.xml" is named here. Text
                                            // from any other slide is included only if
                                            // ParsDataForPptx reads beyond that part.
                                            contentDoc = ParseDataForPptx(_ms, "", "ppt/slides/slide1.xml", ref strErrorReturn);

                                            if (m_bOCREnable)
                                            {
                                                // The OCR text of each slide image is appended after
                                                // the slide text.
                                                List<Stream> lImages = ObjOCR.GetImageFromSlides(memoryStream);
                                                DistributionServer.ErrorDetail ObjErrorDetail = new DistributionServer.ErrorDetail();
                                                foreach (Stream img in lImages)
                                                {
                                                    if (!m_bIsThreadRunning)
                                                    {
                                                        break;
                                                    }
                                                    try
                                                    {
                                                        contentDoc = contentDoc + Environment.NewLine + ObjOCR.OCRTesseract(img, ref ObjErrorDetail);
                                                        if ((!ObjErrorDetail.bIsSuccess) && (!string.IsNullOrEmpty(ObjErrorDetail.strErrorMessage)))
                                                        {
                                                            bIsPartialOcr = true;
                                                        }
                                                    }
                                                    catch
                                                    {

                                                    }
                                                }

                                            }

                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                            {
                                                bIsParseError = true;
                                            }
                                        }
                                        if (bIsParseError)
                                        {
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";
                                            strMsgExt = "Failed : " + strErrExtract + " due to error : File can not be processed";
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                        }

 /**************Partial Error Part ***********/
                                        else if (bIsPartialOcr)
                                        {
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";
                                            strMsgExt = strErrExtract + " classification partially failed as it contains unsupported images.";
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                        }
               /**************Partial Error Part ***********/
                                    }
                                    else if ((_extEmailExt == ".odt") || (_extEmailExt == ".ott") || (_extEmailExt == ".ods") || (_extEmailExt == ".ots") || (_extEmailExt == ".odp"))
                                    {
                                        // The five OpenDocument extensions share one parser and
                                        // one image extractor.
                                        bool bIsParseError = false;
                                        bool bIsPartialOcr = false;
                                        using (MemoryStream _ms = new MemoryStream(contentDataArray))
                                        {
                                            strErrorReturn = "";
                                            // OpenDocument text, spreadsheet and presentation
                                            // files are all read from their "content.xml" part.
                                            contentDoc = ParseDataForODTAndODS(_ms, "", "content.xml", ref strErrorReturn);

                                            if (m_bOCREnable)
                                            {
                                                // GetImageFromWords is used for OpenDocument files
                                                // as well as for Word files.
                                                List<Stream> lImages = ObjOCR.GetImageFromWords(memoryStream);
                                                DistributionServer.ErrorDetail ObjErrorDetail = new DistributionServer.ErrorDetail();
                                                foreach (Stream img in lImages)
                                                {
                                                    if (!m_bIsThreadRunning)
                                                    {
                                                        break;
                                                    }
                                                    try
                                                    {

                                                        contentDoc = contentDoc + Environment.NewLine + ObjOCR.OCRTesseract(img, ref ObjErrorDetail);

                                                        if ((!ObjErrorDetail.bIsSuccess) && (!string.IsNullOrEmpty(ObjErrorDetail.strErrorMessage)))
                                                        {
                                                            bIsPartialOcr = true;
                                                        }
                                                    }
                                                    catch
                                                    {

                                                    }
                                                }

                                            }

                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                            {
                                                bIsParseError = true;
                                            }
                                        }
                                        if (bIsParseError)
                                        {
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";
                                            strMsgExt = "Failed : " + strErrExtract + " due to error : File can not be processed";
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                        }

 /**************Partial Error Part ***********/
                                        else if (bIsPartialOcr)
                                        {
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";
                                            strMsgExt = strErrExtract + " classification partially failed as it contains unsupported images.";
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                        }
               /**************Partial Error Part ***********/

                                    }
                                    else if (_extEmailExt == ".vor")
                                    {
                                        // .vor is the only extension sent to ParseDataForVorAndWps
                                        // here. .wps is listed in the text-like branch below
                                        // instead.
                                        bool bIsParseError = false;
                                        bool bIsPartialOcr = false;

                                        using (MemoryStream _ms = new MemoryStream(contentDataArray))
                                        {
                                            strErrorReturn = "";
                                            // The part name "content.xml" is passed as it is for
                                            // OpenDocument files.
                                            contentDoc = ParseDataForVorAndWps(_ms, "", "content.xml", ref strErrorReturn);

                                            if (m_bOCREnable)
                                            {
                                                List<Stream> lImages = ObjOCR.GetImageFromWords(memoryStream);
                                                DistributionServer.ErrorDetail ObjErrorDetail = new DistributionServer.ErrorDetail();
                                                foreach (Stream img in lImages)
                                                {
                                                    if (!m_bIsThreadRunning)
                                                    {
                                                        break;
                                                    }
                                                    try
                                                    {

                                                        contentDoc = contentDoc + Environment.NewLine + ObjOCR.OCRTesseract(img, ref ObjErrorDetail);

                                                        if ((!ObjErrorDetail.bIsSuccess) && (!string.IsNullOrEmpty(ObjErrorDetail.strErrorMessage)))
                                                        {
                                                            bIsPartialOcr = true;
                                                        }
                                                    }
                                                    catch
                                                    {

                                                    }
                                                }

                                            }


                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                            {
                                                bIsParseError = true;
                                            }
                                        }
                                        if (bIsParseError)
                                        {
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";
                                            strMsgExt = "Failed : " + strErrExtract + " due to error : File can not be processed";
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                        }

       /**************Partial Error Part ***********/
                                        else if (bIsPartialOcr)
                                        {
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";
                                            strMsgExt = strErrExtract + " classification partially failed as it contains unsupported images.";
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                        }
               /**************Partial Error Part ***********/

                                    }
                                    else if ((_extEmailExt == ".sdc") || (_extEmailExt == ".sdw") || (_extEmailExt == ".stc") ||
                                        (_extEmailExt == ".stw") || (_extEmailExt == ".slk") || (_extEmailExt == ".sxc") || (_extEmailExt == ".sxw"))
                                    {
                                        // These seven extensions share ParseDataForSdcAll and the
                                        // Word image extractor.
                                        bool bIsParseError = false;
                                        bool bIsPartialOcr = false;

                                        using (MemoryStream _ms = new MemoryStream(contentDataArray))
                                        {
                                            strErrorReturn = "";
                                            // As in the other parser branches, strErrorReturn was
                                            // cleared just before, so only this parser's error
                                            // counts.
                                            contentDoc = ParseDataForSdcAll(_ms, "", "content.xml", ref strErrorReturn);

                                            if (m_bOCREnable)
                                            {
                                                List<Stream> lImages = ObjOCR.GetImageFromWords(memoryStream);
                                                DistributionServer.ErrorDetail ObjErrorDetail = new DistributionServer.ErrorDetail();
                                                foreach (Stream img in lImages)
                                                {
                                                    if (!m_bIsThreadRunning)
                                                    {
                                                        break;
                                                    }
                                                    try
                                                    {

                                                        contentDoc = contentDoc + Environment.NewLine + ObjOCR.OCRTesseract(img, ref ObjErrorDetail);
                                                        if ((!ObjErrorDetail.bIsSuccess) && (!string.IsNullOrEmpty(ObjErrorDetail.strErrorMessage)))
                                                        {
                                                            bIsPartialOcr = true;
                                                        }
                                                    }
                                                    catch
                                                    {

                                                    }
                                                }

                                            }

                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                            {
                                                bIsParseError = true;
                                            }
                                        }
                                        if (bIsParseError)
                                        {
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";
                                            strMsgExt = "Failed : " + strErrExtract + " due to error : File can not be processed";
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                        }

                  /**************Partial Error Part ***********/
                                        else if (bIsPartialOcr)
                                        {
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";
                                            strMsgExt = strErrExtract + " classification partially failed as it contains unsupported images.";
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                        }
               /**************Partial Error Part ***********/


                                    }
                                    else if (_extEmailExt == ".txt")
                                    {
                                        // .txt has its own branch, which does no OCR.
                                        if (contentDataArray != null)
                                        {
                                            // .txt content is decoded as UTF-8, and NUL characters
                                            // are removed.
                                            contentDoc = System.Text.Encoding.UTF8.GetString(contentDataArray);
                                            // NUL characters decoded from zero bytes are removed
                                            // so they do not sit between words in the scan text.
                                            contentDoc = contentDoc.Replace("\0", string.Empty);
                                        }
                                    }

                                    else if ((_extEmailExt == ".rtf") || (_extEmailExt == ".log") || (_extEmailExt == ".doc") || (_extEmailExt == ".mht") || (_extEmailExt == ".csv") || (_extEmailExt == ".xml") || (_extEmailExt == ".dat") || (_extEmailExt == ".css") || (_extEmailExt == ".ini") || (_extEmailExt == ".cxx") || (_extEmailExt == ".sln") || (_extEmailExt == ".udt") || (_extEmailExt == ".user") || (_extEmailExt == ".vbproj") || (_extEmailExt == ".vspscc") || (_extEmailExt == ".vsscc") || (_extEmailExt == ".vssscc") || (_extEmailExt == ".xsl") || (_extEmailExt == ".ascx") || (_extEmailExt == ".asm") || (_extEmailExt == ".asp") || (_extEmailExt == ".aspx") || (_extEmailExt == ".bas") || (_extEmailExt == ".bat") || (_extEmailExt == ".c") || (_extEmailExt == ".cls") || (_extEmailExt == ".cmd") || (_extEmailExt == ".cpp") || (_extEmailExt == ".cs") || (_extEmailExt == ".csproj") || (_extEmailExt == ".def") || (_extEmailExt == ".dic") || (_extEmailExt == ".h") || (_extEmailExt == ".hhc") || (_extEmailExt == ".hpp") || (_extEmailExt == ".hta") || (_extEmailExt == ".htm") || (_extEmailExt == ".htt") || (_extEmailExt == ".htw") || (_extEmailExt == ".htx") || (_extEmailExt == ".hxx") || (_extEmailExt == ".ics") || (_extEmailExt == ".idl") || (_extEmailExt == ".inc") || (_extEmailExt == ".inl") || (_extEmailExt == ".jav") || (_extEmailExt == ".java") || (_extEmailExt == ".js") || (_extEmailExt == ".lst") || (_extEmailExt == ".mhtml") || (_extEmailExt == ".one") || (_extEmailExt == ".pl") || (_extEmailExt == ".pps") || (_extEmailExt == ".reg") || (_extEmailExt == ".resx") || (_extEmailExt == ".viw") || (_extEmailExt == ".vsx") || (_extEmailExt == ".vtx") || (_extEmailExt == ".wri") || (_extEmailExt == ".wtx") || (_extEmailExt == ".xlb") || (_extEmailExt == ".xlc") || (_extEmailExt == ".xslt") || (_extEmailExt == ".dif") || (_extEmailExt == ".pages") || (_extEmailExt == ".wpd") || (_extEmailExt == ".wps") || (_extEmailExt == ".tex") || (_extEmailExt == ".wks") || (_extEmailExt == ".rgs") || (_extEmailExt == ".scc") || (_extEmailExt == ".shtm") || (_extEmailExt == ".shtml") || (_extEmailExt == ".vdx") || (_extEmailExt == ".rc") || (_extEmailExt == ".udl") || (_extEmailExt == ".usr") || (_extEmailExt == ".html"))

                                    {
                                        byte[] trimmedByteArray = contentDataArray.TakeWhile(b => b != 0x00).ToArray();
                                        // These text-like formats are decoded as UTF-8, as .txt is,
                                        // so non-ASCII characters are kept for pattern matching.
                                        contentDoc = System.Text.Encoding.UTF8.GetString(contentDataArray);

                                        // Partial OCR is the only failure recorded for these
                                        // formats, because decoding reports no error.
                                        bool bIsPartialOcr = false;
                                        // OCR runs on these text-like formats only when the
                                        // extension is in OCRFileExtention.
                                        if (m_bOCREnable && (OCRFileExtention.Contains(_extEmailExt)))
                                        {
                                            // OCRFileExtention decides which text-like extensions
                                            // also have images extracted, here with the Word
                                            // extractor.
                                            List<Stream> lImages = ObjOCR.GetImageFromWords(memoryStream);
                                       
                                        // One ErrorDetail is shared by all images of this
                                        // attachment, so one failing image with a message marks
                                        // the whole attachment.
                                        DistributionServer.ErrorDetail ObjErrorDetail = new DistributionServer.ErrorDetail();
                                        foreach (Stream img in lImages)
                                        {
                                            if (!m_bIsThreadRunning)
                                            {
                                                break;
                                            }
                                            try
                                            {

                                                contentDoc = contentDoc + Environment.NewLine + ObjOCR.OCRTesseract(img, ref ObjErrorDetail);
                                                if ((!ObjErrorDetail.bIsSuccess) && (!string.IsNullOrEmpty(ObjErrorDetail.strErrorMessage)))
                                                {
                                                    bIsPartialOcr = true;
                                                }
                                            }
                                            catch
                                            {

                                            }
                                        }
                                        }

                                        // Only the partial-OCR message is possible here, since the
                                        // UTF-8 decoding sets no error.
                                        if (bIsPartialOcr)
                                        {
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";

                                            strMsgExt = strErrExtract + " classification partially failed as it contains unsupported images.";
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);

                                        }

                                    }
                                    else
                                    {
                                        // Formats not handled above are written to disk so the
                                        // IFilter reader can open them by path. The temp file is
                                        // deleted afterwards, whether the read succeeded or
                                        // failed.
                                        string strTempFilePath = WriteFileInDrive(memoryStream, m_FilePathWriteInDrive, GetAttachmentLeafName(FileName));
                                        // Of the extensions accepted above, this branch receives
                                        // those that no earlier branch names, such as .xls, .xlsb,
                                        // .pot and .inf.
                                        try
                                        {
                                            // ReadFileByIFilter fills strErrorReturn through ref.
                                            // An exception replaces that value with the exception
                                            // text, and either one is reported below.
                                            contentDoc = ObjDDCRead.ReadFileByIFilter(strTempFilePath, ref strErrorReturn);
                                        }
                                        catch (Exception ex14)
                                        {
                                            strErrorReturn = ex14.Message;
                                        }

                                        // OCR in this branch also needs the extension to be listed
                                        // in OCRFileExtention.
                                        if(m_bOCREnable)
                                        {

                                            bool bIsPartialOcr = false;
                                            if (OCRFileExtention.Contains(_extEmailExt))
                                            {
                                                List<Stream> lImages = ObjOCR.GetImageFromWords(memoryStream);


                                                DistributionServer.ErrorDetail ObjErrorDetail = new DistributionServer.ErrorDetail();
                                                foreach (Stream img in lImages)
                                                {
                                                    if (!m_bIsThreadRunning)
                                                    {
                                                        break;
                                                    }
                                                    try
                                                    {

                                                        contentDoc = contentDoc + Environment.NewLine + ObjOCR.OCRTesseract(img, ref ObjErrorDetail);
                                                        if ((!ObjErrorDetail.bIsSuccess) && (!string.IsNullOrEmpty(ObjErrorDetail.strErrorMessage)))
                                                        {
                                                            bIsPartialOcr = true;
                                                        }
                                                    }
                                                    catch
                                                    {

                                                    }
                                                }
                                            }

                                            // The partial-OCR record is written before any IFilter
                                            // error record for the same attachment.
                                            if (bIsPartialOcr)
                                            {
                                                string strErrExtract = "";
                                                strErrExtract = "Attachment Name : " + FileName;
                                                string strMsgExt = "";

                                                strMsgExt = strErrExtract + " classification partially failed as it contains unsupported images.";
                                                DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);

                                            }

                                        }

                                        // The raw error is logged in full, and the record gets the
                                        // mapped text chosen below.
                                        if (!string.IsNullOrEmpty(strErrorReturn))
                                        {
                                            WriteErrorLog(strErrorReturn);
                                            string strErrExtract = "";
                                            strErrExtract = "Attachment Name : " + FileName;
                                            string strMsgExt = "";
                                            // Error texts map to user messages: a ZIP
                                            // central-directory error becomes "can not be
                                            // processed", a missing IFilter becomes "file type is
                                            // not supported", and anything else is passed through
                                            // with the raw error.
                                            if (strErrorReturn.Contains("End of Central Directory"))
                                            {
                                                strMsgExt = strErrExtract + " can not be processed.";
                                            }
                                            else if (strErrorReturn.Contains("No IFilter defined for"))
                                            {
                                                strMsgExt = strErrExtract + " file type is not supported.";
                                            }
                                            else
                                            {
                                                strMsgExt = "Failed : " + strErrExtract + " due to error : " + strErrorReturn;
                                            }

                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                        }
                                        try
                                        {
                                            if (File.Exists(strTempFilePath))
                                            {
                                                File.Delete(strTempFilePath);
                                            }

                                        }
                                        catch (IOException exio)
                                        {
                                            string str = exio.Message;
                                        }
                                        catch
                                        {

                                        }
                                    }

                                    // Text from each parsed attachment is joined with a space so
                                    // that words at the end of one file and the start of the next
                                    // do not merge before the combined scan.
                                    strAttachmentText = strAttachmentText + contentDoc + " ";
                                    // The byte array and the attachment reference are dropped so
                                    // they can be collected before the next attachment is read.
                                    if (contentDataArray != null)
                                    {
                                        contentDataArray = null;
                                    }
                                    if (fileAttachment != null)
                                    {
                                        fileAttachment = null;

                                    }
                                }
                            }
                            else
                            {

                                // Extensions not in the list above are always read through the
                                // IFilter from a temp file. No OCR is done on them.
                                byte[] contentDataArray = null;
                                using (StreamReader sr = new StreamReader(memoryStream))
                                {


                                    // The stream is rewound before the copy, as in the
                                    // listed-extension branch.
                                    memoryStream.Seek(0, SeekOrigin.Begin);
                                    contentDataArray = memoryStream.ToArray();

                                    if (contentDataArray == null)
                                    {
                                        continue;
                                    }
                                    // The temp file, IFilter read and error mapping steps of the
                                    // inner else branch follow here, without the OCR step.
                                    string strTempFilePath = WriteFileInDrive(memoryStream, m_FilePathWriteInDrive, GetAttachmentLeafName(FileName));

                                    // Initialised so that the append below always has a string,
                                    // even after an exception.
                                    string strtempcontent = "";
                                    try
                                    {
                                        strtempcontent = ObjDDCRead.ReadFileByIFilter(strTempFilePath, ref strErrorReturn);
                                    }
                                    catch (Exception ex15)
                                    {
                                        strErrorReturn = ex15.Message;
                                    }

                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                    {
                                        WriteErrorLog(strErrorReturn);
                                        string strErrExtract = "";
                                        strErrExtract = "Attachment Name : " + FileName;
                                        string strMsgExt = "";
                                        if (strErrorReturn.Contains("End of Central Directory"))
                                        {
                                            strMsgExt = strErrExtract + " can not be processed.";
                                        }
                                        else if (strErrorReturn.Contains("No IFilter defined for"))
                                        {
                                            strMsgExt = strErrExtract + " file type is not supported.";
                                        }
                                        else
                                        {
                                            strMsgExt = "Failed : " + strErrExtract + " due to error : " + strErrorReturn;
                                        }

                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMsgExt, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strGuid, strItemSubject, objMailboxFolderListWithPath.strMbName, strDate);
                                    }
                                    try
                                    {
                                        if (File.Exists(strTempFilePath))
                                        {
                                            File.Delete(strTempFilePath);
                                        }

                                    }
                                    catch (IOException exio)
                                    {
                                        string str = exio.Message;
                                    }
                                    catch
                                    {

                                    }

                                    // The text is appended even when the read failed, and then it
                                    // adds only the separating space.
                                    strAttachmentText = strAttachmentText + strtempcontent + " ";
                                }
                            }
                        }
                        else
                        {
                            // Non-file attachments add no text of their own. Instead the body and
                            // subject are scanned, the result replaces strSensitiveGuid, and
                            // strContentToSave is filled.
                            string strBodyAndSubject;
                            strBodyAndSubject = Item_Body;
                            strBodyAndSubject = strBodyAndSubject + " " + strItemSubject;
                            strBodyAndSubject = strBodyAndSubject.Replace("\0", "");
                            strBodyAndSubject = strBodyAndSubject.Replace("ÿ", "");
                            strSensitiveGuid = ObjDataDiscovery.GetSensitiveInfo(strBodyAndSubject, ref objErrorDetail, ref strEntities, ref strContentToSave);
                        }
                    }

                    // The final scan covers all attachment text plus body plus subject together.
                    // Its result overwrites strSensitiveGuid and strContentToSave from the
                    // per-attachment or OneDrive calls above, so what gets tagged is decided by
                    // this combined pass.
                    strAttachmentText = strAttachmentText + " " + Item_Body + " " + strItemSubject;
                    // strEntities is cleared so that only this combined scan's pattern names are written
                    // to the compliance property below.
                    strEntities = "";
                    // NUL and 'ÿ' are stripped from the whole combined text, including attachment
                    // text that had not been through this step before.
                    strAttachmentText = strAttachmentText.Replace("\0", "");
                    strAttachmentText = strAttachmentText.Replace("ÿ", "");
                    strSensitiveGuid = ObjDataDiscovery.GetSensitiveInfo(strAttachmentText, ref objErrorDetail, ref strEntities, ref strContentToSave);
                }


 
                // Results are recorded, alerted on and tagged only when the discovery call
                // reported success. On failure the item is left untouched and no output line is
                // written.
                if (objErrorDetail.bIsSuccess)
                {
                    // A findings text shorter than 10 characters counts as none. For example,
                    // "<ps></ps>" is 9 characters and is cleared, so no record, alert or tag value
                    // follows from it.
                    if (string.IsNullOrEmpty(strContentToSave))
                    {
                        strContentToSave = "";
                    }
                    else if (strContentToSave.Length < 10)
                    {
                        strContentToSave = "";
                    }
                    else
                    {
                        // The local processing time goes into the <lmdt> field, in the same
                        // seven-part format as strDate.
                        DateTime dtDateReportedDateTime = DateTime.Now;
                        string strDateLocal = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}",
                         dtDateReportedDateTime.ToString("yyyy"), dtDateReportedDateTime.ToString("MM"), dtDateReportedDateTime.ToString("dd"),
                            dtDateReportedDateTime.ToString("HH"), dtDateReportedDateTime.ToString("mm"), dtDateReportedDateTime.ToString("ss"),
                            dtDateReportedDateTime.ToString("tt"));

                            // The outer <ps> wrapper is removed before splitting on "</p>" and put
                            // back below, so each finding is split and de-duplicated on its own.
                            strContentToSave = strContentToSave.Replace("<ps>", "").Replace("</ps>", "");
                            // Splitting on "</p>" leaves a trailing empty part when the text ends
                            // with "</p>". The empty string is contained in any string, so it is
                            // never added once strTemp1 is non-empty.
                            String[] arrInput = Regex.Split(strContentToSave, "</p>");
                            // strTemp1 keeps the kept parts with "</p>" before each one, and
                            // strTemp2 keeps the same parts with no separators.
                            string strTemp1 = "";
                            string strTemp2 = "";
                            // For example, "<p>X</p><p>X</p>" splits into "<p>X", "<p>X" and "".
                            // The first part is kept, the second is already contained and the
                            // empty part is skipped, so strContentToSave becomes
                            // "<ps><p>X</p></ps>".
                            foreach (string str1 in arrInput)
                            {
                                // This drops a part already contained in the text built so far.
                                // The check is a substring match, so a part that happens to appear
                                // inside an earlier kept part is dropped as well, not only exact
                                // duplicates.
                                if (!strTemp1.Contains(str1))
                                {
                                    strTemp1 = strTemp1 + "</p>" + str1;
                                    strTemp2 = strTemp2 + str1;
                                }
                            }
                       
                            // strContentFound gets the kept parts joined directly, for example
                            // "<p>X<p>Y", and this is what GetContentForAlert receives.
                            strContentFound = strTemp2;

                        // strTemp1 was built as "</p>" + part for each kept part, so Substring(4)
                        // drops the leading "</p>" (4 characters) and the closing "</p>" is added
                        // back. Example: parts "A","B" give strTemp1 "</p>A</p>B", which becomes
                        // "A</p>B</p>".
                        strContentToSave = strTemp1.Substring(4) + "</p>";
                        // The outer wrapper is restored so that the text keeps the <ps>...</ps>
                        // shape that the Replace below depends on.
                        strContentToSave = "<ps>" + strContentToSave + "</ps>";

                            // Any leading '<' and trailing '>' are removed so the id cannot break
                            // the <guid> tag.
                            strGuid = strGuid.TrimStart('<').TrimEnd('>');
                            // This is the record header written ahead of the findings: folder
                            // path, local processing time, item time (strDate), share server,
                            // profile id, subject, mailbox name and entry id. The folder path gets
                            // the same LEP_SYML/LEP_SYMG replacement as the subject, so its angle
                            // brackets cannot be confused with the record's own tags.
                            string strTemp = string.Format("<ps><mp>{0}</mp><lmdt>{1}</lmdt><lat>{2}</lat><srv>{3}</srv><pr>{4}</pr><sub>{5}</sub><mbn>{6}</mbn><guid>{7}</guid>",
                           objMailboxFolderListWithPath.strFolderPath.Replace("<", "LEP_SYML").Replace("> ", "LEP_SYMG"), strDateLocal, strDate, Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemSubject, objMailboxFolderListWithPath.strMbName, strGuid);

                            // The log gets only the header, while the findings themselves go to
                            // the .exch line.
                            WriteErrorLog("Pattern Found  : " + strTemp);
                            // Replacing "<ps>" splices the header in front of the de-duplicated
                            // findings, so each item produces exactly one line in the .exch
                            // output.
                            strFullLine = strFullLine + strContentToSave.Replace("<ps>", strTemp) + Environment.NewLine;
                        iCountLine++;
                    }

                    // Alerts are considered only while m_bIsAlertEnabled is set. The tagging below
                    // runs either way.
                    if (m_bIsAlertEnabled)
                    {
                        // Stays false when the item has no already-alerted property, so the first
                        // finding on a message is alerted.
                        bool bAlready = false;

                        try
                        {
                            objItem.TryGetProperty(AlreadyAlertProp, out bAlready);
                        }
                        catch (Exception ex16)
                        {
                            strErrorReturn = ex16.Message;
                            WriteErrorLog("Failed: TryGetProperty for Profile checksum due to: " + strErrorReturn);
                        }
                        // Copied and Moved events are tagged but never alerted on, so relocating
                        // an item does not re-alert. An empty finding also sends nothing.
                        if (!objMailboxFolderListWithPath.strEventType.Equals("Copied", StringComparison.InvariantCultureIgnoreCase) && !objMailboxFolderListWithPath.strEventType.Equals("Moved", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(strContentToSave))
                        {
                            m_strContentTypeForAlert = "";
                            // GetContentForAlert receives the findings without "</p>" separators,
                            // and its result goes to m_strContentTypeForAlert for the alert code.
                            m_strContentTypeForAlert = GetContentForAlert(strContentFound);

                            #region Alert Send Code
                            ExchangeAlertInfoDB objAlertDB;
                            bool bIssendSuccess = false;
                            if (!m_bIsStopAlertItemClass)
                            {
                                // One ExchangeAlertInfoDB is created for each item, passed by ref
                                // to every send and logged after each one.
                                objAlertDB = new ExchangeAlertInfoDB();
                                // The AlreadyAlert property on the item blocks repeat alerts for
                                // the same message.
                                if (!bAlready)
                                {

                                    // m_bIsWithoutCred selects SendWithOutCred. Otherwise
                                    // SendWitCredUsingSMTP is used, which also returns text
                                    // through output.
                                    if (m_bIsWithoutCred)
                                    {
                                        // Each configured recipient is alerted separately, and
                                        // every attempt is logged to the database whether it
                                        // succeeds or fails. bIssendSuccess reflects only the last
                                        // recipient.
                                        foreach (string strperTo in m_objListAlert)
                                        {
                                            // The flag is read again for every recipient, so if it
                                            // is cleared while the loop runs, the remaining
                                            // recipients are skipped.
                                            if (m_bIsAlertEnabled)
                                            {
                                                // GetStringAndUpdate is called with each recipient
                                                // just before that recipient's send.
                                                GetStringAndUpdate(strperTo);
                                                bIssendSuccess = SendWithOutCred(ref objAlertDB);
                                                InsertSendAlertInformationInDB(objAlertDB);
                                            }
                                        }
                                    }
                                    else
                                    {

                                        foreach (string strperTo in m_objListAlert)
                                        {
                                            if (m_bIsAlertEnabled)
                                            {
                                                string output = "";
                                                GetStringAndUpdate(strperTo);
                                                bIssendSuccess = SendWitCredUsingSMTP(ref objAlertDB, ref output);
                                                InsertSendAlertInformationInDB(objAlertDB);
                                            }
                                        }
                                    }
                                }
                                // The flag is saved by the Update below, or for appointments
                                // by SetPropInAppointement.
                                if (bIssendSuccess)
                                {
                                    // The flag is set on objItem only when the last send
                                    // succeeded, and once saved it keeps later events on this item
                                    // from alerting again.
                                    objItem.SetExtendedProperty(AlreadyAlertProp, true);

                                }
                            }

                            #endregion

                        }
                    }

                    // Appointments are re-bound and tagged through their own helpers. The else
                    // branch writes the same properties onto objItem and saves them in a single
                    // Update.
                    if (objItem.ItemClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase))
                    {
                        // This is a separate bind, so the already-alerted flag set on objItem
                        // above has to be carried over to app by hand.
                        Appointment app = Appointment.Bind(service, new ItemId(objItem.Id.ToString()));
                        SetGuidInAppointement(app, CustomPidTag, strGuid);
                        bool bAlerted;
                        // TryGetProperty reads objItem's in-memory value, which includes a true
                        // set after a successful send.
                        if (objItem.TryGetProperty(AlreadyAlertProp, out bAlerted) && bAlerted)
                        {
                            app.SetExtendedProperty(AlreadyAlertProp, true);
                        }
                        // The content, entities, folder path and m_strProfilechecksum are handed
                        // to SetPropInAppointement to write onto the appointment.
                        SetPropInAppointement(app, extendedPropertyDefinition, extendedCompliancePropertyDefinition, extendedPropertyEmailPath, extendedPropertyDefinitionProfileCheckSum, strContentToSave, strEntities, objMailboxFolderListWithPath.strFolderPath, m_strProfilechecksum);
                    }
                    else
                    {
                        // The generated "LAS" id is set again here because the write-back when
                        // the id was generated may have failed silently.
                        if (strGuid.StartsWith("LAS", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                // A failure here is ignored. The other properties are still set
                                // and saved.
                                objItem.SetExtendedProperty(CustomPidTag, strGuid);
                            }
                            catch (Exception ex17)
                            {
                                string strerr = ex17.Message;
                            }
                        }
                        // Empty findings leave the tag property on the item as it was. The
                        // property is not cleared.
                        if (!string.IsNullOrEmpty(strContentToSave))
                        {
                            try
                            {
                                objItem.SetExtendedProperty(extendedPropertyDefinition, strContentToSave);
                            }
                            catch (Exception ex18)
                            {
                                string strerr = ex18.Message;
                            }

                        }

                        // In the same way, empty entities leave any earlier compliance value in
                        // place.
                        if (!string.IsNullOrEmpty(strEntities))
                        {
                            try
                            {
                                objItem.SetExtendedProperty(extendedCompliancePropertyDefinition, strEntities);
                            }
                            catch (Exception ex19)
                            {
                                string strerr = ex19.Message;
                            }
                        }

                        // The path was required to be non-empty at the start, so this property is
                        // set on every tagged item that is not an appointment.
                        if (!string.IsNullOrEmpty(objMailboxFolderListWithPath.strFolderPath))
                        {
                            try
                            {
                                objItem.SetExtendedProperty(extendedPropertyEmailPath, objMailboxFolderListWithPath.strFolderPath);
                                WriteErrorLog("Mailbox Path : " + objMailboxFolderListWithPath.strFolderPath);
                            }
                            catch (Exception ex20)
                            {
                                string strerr = ex20.Message;
                            }
                        }

                        // The profile checksum is stored so that later passes can read it back as
                        // "PCHK".
                        if (!string.IsNullOrEmpty(m_strProfilechecksum))
                        {
                            try
                            {
                                objItem.SetExtendedProperty(extendedPropertyDefinitionProfileCheckSum, m_strProfilechecksum);
                            }
                            catch (Exception ex21)
                            {
                                string strerr = ex21.Message;
                            }
                        }
                        try
                        {
                            // All property changes for non-appointments are saved here in one
                            // call. A failure is logged, and the item keeps its old tags.
                            objItem.Update(ConflictResolutionMode.AlwaysOverwrite);
                        }
                        catch (Exception e)
                        {
                            WriteErrorLog("Failed: Saving the item's tags due to: " + e.Message);
                        }

                    }
                    // objItem is released before the commit so that it is not held during the
                    // retries.
                    if (objItem != null)
                    {
                        objItem = null;
                    }

                    // Reached only when findings produced a line. An item without findings ends
                    // here with its path and checksum tags but no record.
                    if (strFullLine != "")
                    {
                        // Writing the result file is tried up to 3 times, with a 1 s pause after
                        // each IOException. After the third failure the line is lost.
                        for (int i = 1; i <= 3; i++)
                        {
                            try
                            {
                                if (!string.IsNullOrEmpty(strFullLine))
                                {
                                    // iCountLine goes back to 0 before the write, because the line
                                    // is handed over in one piece.
                                    iCountLine = 0;
                                    // CommitToFileSuccess is named by m_ObjProfile, not by the
                                    // Objprofile parameter used for every record field above.
                                    CommitToFileSuccess(strFullLine, ".exch", m_ObjProfile.Name);
                                    // Clearing strFullLine and breaking out ends the retry loop
                                    // after the first successful write.
                                    strFullLine = string.Empty;
                                    GC.Collect();
                                    GC.WaitForPendingFinalizers();
                                    break;
                                }
                            }
                            catch (IOException exio)
                            {
                                // Only IOException is retried. Any other exception leaves the loop
                                // through the outer catch, and the final Dispose is not called.
                                string str = exio.Message;
                                // Each IOException is followed by a 1 s pause, so three failures
                                // take about 3 s before the line is given up.
                                Thread.Sleep(1000);
                            }
                        }
                    }
                }
                // This final Dispose clears per-item state. It is skipped when an exception
                // reaches the outer catch.
                Dispose();
            }
            catch (Exception ex22)
            {
                // Any unhandled failure is logged three times (message, full text, stack trace)
                // and the item is abandoned without a result record.
                WriteErrorLog("GetItemsForDBForInclude" + ex22.Message);
                // The full ToString text repeats the message and also includes any inner
                // exceptions.
                WriteErrorLog("GetItemsForDBForInclude" + ex22.ToString());
                WriteErrorLog("GetItemsForDBForInclude" + ex22.StackTrace.ToString());
            }
        }
        #endregion    *****  Pattern Alert *****

        /// <summary>
        /// Returns only the file name part of an attachment name, without any folder or drive part
        /// </summary>
        private static string GetAttachmentLeafName(string strName)
        {
            // A null or empty name is returned as it is, because LastIndexOfAny would throw on
            // null.
            if (string.IsNullOrEmpty(strName))
            {
                return strName;
            }
            // LastIndexOfAny gives -1 when the name holds no '/', '\\' or ':', so adding 1 yields
            // 0 and the whole name is kept. Otherwise only the text after the last separator
            // remains. For example, "a/b\\c.pdf" gives "c.pdf" and "C:report.pdf" gives
            // "report.pdf". This keeps an attachment name from steering the temp file into another
            // folder when it is joined to m_FilePathWriteInDrive.
            return strName.Substring(strName.LastIndexOfAny(new[] { '/', '\\', ':' }) + 1);
        }

    }

}
