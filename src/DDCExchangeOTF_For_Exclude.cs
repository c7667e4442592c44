/*
 * Classifies one Exchange item for sensitive content and records the outcome. The item is loaded
 * through the EWS managed API and given an identifier: its MAPI entry ID, or a generated "LAS"
 * GUID saved in a custom property. Its times, addresses and subject are then gathered. Text from
 * the body, OCR of inline pictures and each file attachment's extracted content goes to
 * DDEngine.DataDiscovery.GetSensitiveInfo. Findings are de-duplicated into a record committed to
 * an ".exch" file, may trigger alerts, and are saved onto the item as extended properties.
 * Instance fields pass recipients, subject and flags to the alert senders, and m_bIsThreadRunning
 * ends the loops early.
 */
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using XMLManager;

using System.Text.RegularExpressions;

namespace LansaZo
{
    public partial class DDCExchangeOTF : IDisposable
    {
        /// <summary>
        /// This method Get items to database
        /// </summary>
        /// <param name="service"></param>
        /// <param name="itemId"></param>
        /// <param name="objMailboxFolderListWithPath"></param>
        /// <param name="strErrorReturn"></param>
        private void GetItemsForDBForExclude(ExchangeService service, ItemId itemId, ExchangeEventMbList objMailboxFolderListWithPath, ref string strErrorReturn, DDEngine.DataDiscovery ObjDataDiscovery, XMLManager.Profile Objprofile)
        {


            // This call sits before the try block, so an exception thrown here reaches the caller
            // instead of being logged by the catch at the end of the method. It also runs before
            // any of the alert fields read further down (m_objListAlert, m_bIsAlertEnabled,
            // m_bIsWithoutCred) are used for this item.
            CheckIfAnyAlertInfoChangeThenUpdate();

            try
            {
                bool bWriteInDrive = true;

                // GetSensitiveInfo fills this through a ref argument. Whatever it holds after the
                // last classification call is written to the compliance tag, but only when it is
                // non-empty.
                string Reason = "";


                Dispose();



                // All four event fields must be non-empty, or the item is skipped before anything
                // is loaded from the server. Because strErrorReturn is cleared only further down,
                // an early return here or below leaves the caller's value untouched.
                if (string.IsNullOrEmpty(objMailboxFolderListWithPath.strFolderName) || string.IsNullOrEmpty(objMailboxFolderListWithPath.strEventType)
                || string.IsNullOrEmpty(objMailboxFolderListWithPath.strFolderPath) || string.IsNullOrEmpty(objMailboxFolderListWithPath.strSkipFolderPath))
                {
                    return;
                }

                // A "created" event is skipped when its folder name is inbox, outbox or drafts
                // (compared without case) and its skip path equals the folder path. For example, a
                // created event in "Inbox" whose strSkipFolderPath and strFolderPath differ only
                // in letter case returns here. The same event in a folder with any other name
                // continues, and so does any other event type in Inbox.
                if (objMailboxFolderListWithPath.strEventType.Equals("created", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (objMailboxFolderListWithPath.strFolderName.Equals("inbox", StringComparison.InvariantCultureIgnoreCase) || objMailboxFolderListWithPath.strFolderName.Equals("outbox", StringComparison.InvariantCultureIgnoreCase) || objMailboxFolderListWithPath.strFolderName.Equals("drafts", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (objMailboxFolderListWithPath.strSkipFolderPath.Equals(objMailboxFolderListWithPath.strFolderPath, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return;
                        }
                    }
                }

                // This method never classifies items whose folder is flagged hidden. The check
                // comes after the event checks, but any of these returns leaves the item
                // untouched.
                if (objMailboxFolderListWithPath.bIsFolderHidden)
                {
                    return;
                }

                int ItemFoundCount = 0;

                // Accumulates the record line for this item. It becomes non-empty only when
                // findings survive the length check, and that is the condition for the commit at
                // the end of the method.
                String strDocInfoDB = string.Empty;

                string strItemUniqueID = "";

                string strContentType = string.Empty;

                // Receives the findings markup through the last ref argument of GetSensitiveInfo.
                // After de-duplication the same markup becomes both the body of the record and the
                // value of the findings tag.
                string strContentTypeForAlert = string.Empty;

                // Receives the per-attachment findings before they are appended to
                // strContentTypeForAlert. It later holds the return value of the final
                // classification call.
                string strContentTypeForAlertSubAtt = string.Empty;

                // Filled before any attachment is read, because every DumpExchError call and the
                // record header include it.
                string strReceivedTime = string.Empty;

                // From here on this ref parameter is overwritten by each caught failure and
                // cleared again only before the Office and OpenDocument parsers. On return it
                // therefore holds whichever message was written last.
                strErrorReturn = "";

                // m_strTagGuid must parse as a GUID string. Otherwise the constructor throws, the
                // outer catch logs the exception, and this item is not processed. All extended
                // property definitions below share this property-set GUID, so a tag name always
                // refers to the same named property for both reads and writes.
                var TagGuid = new Guid(m_strTagGuid);

                int iPageSize = 300;
                Int32 nOffset = 0;

                ItemView iv = new ItemView(iPageSize + 1, nOffset);
                iv.PropertySet = new PropertySet(ItemSchema.Subject);
                iv.OrderBy.Add(ItemSchema.DateTimeReceived, SortDirection.Descending);
                iv.Traversal = ItemTraversal.Shallow;

                string strEmailPathFound = string.Empty;

                string Findings = string.Empty;

                string strChecksumFound = "";

                Item item = null;

                // The custom tags are named properties in that set: the findings markup, the
                // compliance reason, the folder path, the generated identifier and the profile
                // checksum (all strings), plus the already-alerted flag (boolean). Their names
                // come from instance fields, so changing a field's value makes tags saved under
                // the old name invisible to this code.
                ExtendedPropertyDefinition PidTagItemExcExtendedProperty = new ExtendedPropertyDefinition(TagGuid, m_strItemTagName, MapiPropertyType.String);

                ExtendedPropertyDefinition PidTagComplianceExtendedProperty = new ExtendedPropertyDefinition(TagGuid, m_strComplianceTagName, MapiPropertyType.String);

                ExtendedPropertyDefinition PidTagEmailPath = new ExtendedPropertyDefinition(TagGuid, m_strEmailPathTagName, MapiPropertyType.String);

                ExtendedPropertyDefinition PidTagGuidPropertyCustom = new ExtendedPropertyDefinition(TagGuid, m_strCustomTagName, MapiPropertyType.String);

                ExtendedPropertyDefinition PidTagProfileChecksum = new ExtendedPropertyDefinition(TagGuid, m_strProfCheckSumTagName, MapiPropertyType.String);

                ExtendedPropertyDefinition PidTagIsAlreadyAlert = new ExtendedPropertyDefinition(TagGuid, m_strIsAlreadyAlertTagName, MapiPropertyType.Boolean);



                iv.PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject, EmailMessageSchema.From, EmailMessageSchema.ToRecipients, PidTagItemExcExtendedProperty, PidTagComplianceExtendedProperty, PidTagProfileChecksum, PidTagEmailPath, PidTagInternetMessageId, PidTagGuidPropertyCustom, PidTagIsAlreadyAlert, PidTagEntryId, PidTagLastModificationTime, PidTagMessageDeliveryTime);

                // The item is actually loaded with this property set. Setting BasePropertySet to
                // FirstClassProperties after construction keeps the listed extended and MAPI
                // properties and adds the first-class ones, such as the body and the attachment
                // list, which later steps read. RequestedBodyType asks for the body as plain text
                // rather than HTML.
                PropertySet psPropset = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject, EmailMessageSchema.From, EmailMessageSchema.ToRecipients, PidTagItemExcExtendedProperty, PidTagComplianceExtendedProperty, PidTagProfileChecksum, PidTagEmailPath, PidTagInternetMessageId, PidTagGuidPropertyCustom, PidTagIsAlreadyAlert, PidTagEntryId, PidTagLastModificationTime, PidTagMessageDeliveryTime);
                psPropset.RequestedBodyType = BodyType.Text;
                psPropset.BasePropertySet = BasePropertySet.FirstClassProperties;
                bool LoadSuccess = false;
                try
                {
                    // GetItemBindIfLoadFailed fills item through its ref argument and reports
                    // whether loading succeeded. If it throws, the exception is logged and
                    // LoadSuccess stays false.
                    LoadSuccess = GetItemBindIfLoadFailed(service, itemId, psPropset, ref item, ref strErrorReturn);
                }
                catch (Exception ex)
                {

                    WriteErrorLog(string.Concat("Exception at 525" + ex.Message));
                }

                // When loading fails, the method returns with no identifier generated, no tags
                // written and no record committed.
                if (!LoadSuccess)
                {
                    return;
                }


                strItemUniqueID = "";
                Findings = "";




                // The same ErrorDetail is passed to every GetSensitiveInfo call for this item. The
                // success check after classification reads its bIsSuccess, so the last call made
                // decides whether findings are reported and tags are saved.
                DDEngine.ErrorDetail ObjErr = new DDEngine.ErrorDetail();


                try
                {
                    item.TryGetProperty(PidTagInternetMessageId, out strItemUniqueID);
                    strItemUniqueID = strItemUniqueID.TrimStart('<').TrimEnd('>');

                }
                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;
                }


                // The field is reset first, so if StopItemClassAlert throws, a value left over
                // from a previous item cannot suppress alerts for this one. A true result later
                // skips sending alerts and setting the alerted flag, but tagging still happens.
                m_bIsStopAlertItemClass = false;

                try
                {


                    // StopItemClassAlert receives only the item class string, so two items of the
                    // same class always get the same decision.
                    m_bIsStopAlertItemClass = StopItemClassAlert(item.ItemClass);
                }
                catch (Exception ex)
                {

                    WriteErrorLog(string.Concat("Exception at 3609  " + ex.Message));
                }

                try
                {
                    // From here on the identifier is the entry ID, rendered as a string by
                    // GetExtendedProp_Byte_AsString. If that call throws, the identifier stays
                    // empty and the generated fallback below takes over.
                    strItemUniqueID = "";



                    strItemUniqueID = GetExtendedProp_Byte_AsString(item, PidTagEntryId);

                }
                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;
                }
                // An item without a readable entry ID gets an identifier made of "LAS" followed by
                // a new GUID: 3 + 36 = 39 characters. Later steps check the "LAS" prefix to take
                // times from LastModifiedTime instead of MAPI properties, and to write the
                // identifier into the custom tag again before saving.
                if (string.IsNullOrEmpty(strItemUniqueID))
                {
                    bool LockTaken = false;
                    try
                    {
                        // The lock is taken with the ref flag and released in finally only if it
                        // was acquired. An exception from Bind or SetGuidInAppointement therefore
                        // still releases _MessageIdLock. Callers that reach this block at the same
                        // time are serialised while an identifier is generated and stored.
                        Monitor.Enter(_MessageIdLock, ref LockTaken);
                        strItemUniqueID = string.Concat("LAS", Guid.NewGuid().ToString());


                        if (!string.IsNullOrEmpty(strItemUniqueID))
                        {
                            // Appointments are bound again as Appointment objects and stamped
                            // through SetGuidInAppointement. Other items get the property set on
                            // them directly and are saved with AlwaysOverwrite. The set and the
                            // save are tried separately and their failures are swallowed. If the
                            // save fails, the identifier exists only in memory until the Update at
                            // the end of the method.
                            if (item.ItemClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase))
                            {
                                Appointment appointment = Appointment.Bind(service, new ItemId(item.Id.ToString()));
                                SetGuidInAppointement(appointment, PidTagGuidPropertyCustom, strItemUniqueID);

                            }
                            else
                            {

                                try
                                {
                                    item.SetExtendedProperty(PidTagGuidPropertyCustom, strItemUniqueID);
                                }
                                catch (Exception Exp)
                                {
                                    string a = Exp.Message;
                                }

                                try
                                {
                                    item.Update(ConflictResolutionMode.AlwaysOverwrite);
                                }
                                catch (Exception Exp)
                                {
                                    string a = Exp.Message;
                                }
                            }


                        }
                    }

                    finally
                    {
                        if (LockTaken)
                        {
                            Monitor.Exit(_MessageIdLock);
                        }

                    }
                }
                strChecksumFound = "";
                try
                {

                    // The checksum is first read through its typed definition. When that yields
                    // nothing, the loaded extended properties are searched by name below.
                    item.TryGetProperty(PidTagProfileChecksum, out strChecksumFound);

                }
                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;
                    WriteErrorLog(string.Concat("Failed: TryGetProperty for Profile checksum due to: ", strErrorReturn));
                }

                try
                {

                    // Fallback lookup: the first loaded extended property whose definition name is
                    // exactly "PCHK" (case-sensitive) supplies the checksum through its
                    // Value.ToString(). If m_bIsThreadRunning turns false, the scan stops early
                    // and the checksum stays empty. Exceptions inside the scan are swallowed.
                    if (string.IsNullOrEmpty(strChecksumFound))
                    {
                        if (item.ExtendedProperties.Count > 0)
                        {
                            try
                            {
                                foreach (ExtendedProperty extendedProperty in item.ExtendedProperties)
                                {
                                    if (!m_bIsThreadRunning)
                                    {
                                        break;
                                    }
                                    string strPropName = "";


                                    strPropName = extendedProperty.PropertyDefinition.Name;


                                    if (strPropName == "PCHK")
                                    {

                                        strChecksumFound = "";

                                        strChecksumFound = extendedProperty.Value.ToString();

                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                string mess = ex.Message;
                            }
                        }

                    }

                }
                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;
                    WriteErrorLog(string.Concat("Failed: TryGetProperty for Profile checksum due to: ", strErrorReturn));
                }

                try
                {


                    // The stored folder path is read with the same two steps as the checksum: a
                    // typed read first, then a name search.
                    item.TryGetProperty(PidTagEmailPath, out strEmailPathFound);

                }
                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;
                    WriteErrorLog(string.Concat("Failed: TryGetProperty for Profile checksum due to: ", strErrorReturn));
                }
                try
                {
                    // The name search looks for a property called exactly "DDCEmailPath" and takes
                    // the first match. It also stops as soon as m_bIsThreadRunning is false.
                    if (string.IsNullOrEmpty(strEmailPathFound))
                    {
                        if (item.ExtendedProperties.Count > 0)
                        {
                            foreach (ExtendedProperty extendedProperty in item.ExtendedProperties)
                            {
                                if (!m_bIsThreadRunning)
                                {
                                    break;
                                }
                                string strPropName = "";


                                strPropName = extendedProperty.PropertyDefinition.Name;


                                if (strPropName == "DDCEmailPath")
                                {

                                    strEmailPathFound = "";

                                    strEmailPathFound = extendedProperty.Value.ToString();

                                    break;
                                }
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;
                    WriteErrorLog(string.Concat("Failed: TryGetProperty for Profile checksum due to: ", strErrorReturn));
                }
                DateTime dLastModify = new DateTime();

                try
                {
                    // Items with a generated "LAS" identifier take the EWS LastModifiedTime
                    // property. All other items read the MAPI last-modification time through
                    // TryGetProperty.
                    if (strItemUniqueID.StartsWith("LAS", StringComparison.OrdinalIgnoreCase))
                    {
                        dLastModify = item.LastModifiedTime;
                    }
                    else
                    {

                        item.TryGetProperty(PidTagLastModificationTime, out dLastModify);
                    }

                    string strWebServiceDateandTime = "{0}_{1}_{2}_{3}_{4}_{5}_{6}";

                    String.Format(strWebServiceDateandTime, dLastModify.ToString("yyyy"), dLastModify.ToString("MM"), dLastModify.ToString("dd"), dLastModify.ToString("HH"), dLastModify.ToString("mm"), dLastModify.ToString("ss"), dLastModify.ToString("tt"));

                }
                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;
                    WriteErrorLog(string.Concat("Failed: TryGetProperty for datatime due to: ", strErrorReturn));

                }

                // dateReceived starts as the current UTC time and is replaced below. The received
                // time is formatted as year_month_day_hour_minute_second_designator. For example,
                // a time of 14:05:09 ends in "_14_05_09_PM" under a culture whose PM designator is
                // "PM", because "tt" follows the current culture.
                DateTime dateReceived = DateTime.UtcNow;


                bool bolRecivedTime = false;

                try
                {
                    // bolRecivedTime marks values that are formatted without time-zone conversion.
                    // Both the LastModifiedTime path and its fallback to the current UTC time set
                    // it.
                    if (strItemUniqueID.StartsWith("LAS", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            bolRecivedTime = true;
                            dateReceived = item.LastModifiedTime;
                        }
                        catch (Exception Exp)
                        {
                            string a = Exp.Message;
                            dateReceived = DateTime.UtcNow;
                            bolRecivedTime = true;

                        }
                    }
                    else
                    {
                        // Non-LAS items read the MAPI delivery time. The else branch below treats
                        // that value as UTC and converts it.
                        item.TryGetProperty(PidTagMessageDeliveryTime, out dateReceived);

                    }


                    if (bolRecivedTime)
                    {
                        string strWebServiceDateandTimeReceived = "{0}_{1}_{2}_{3}_{4}_{5}_{6}";


                        strReceivedTime = String.Format(strWebServiceDateandTimeReceived, dateReceived.ToString("yyyy"), dateReceived.ToString("MM"), dateReceived.ToString("dd"), dateReceived.ToString("HH"), dateReceived.ToString("mm"), dateReceived.ToString("ss"), dateReceived.ToString("tt"));
                    }
                    else
                    {
                        // The delivery time is converted into the system time zone whose ID
                        // matches service.TimeZone.Id. FindSystemTimeZoneById throws when that ID
                        // is not a known system zone, and ConvertTimeFromUtc throws when the
                        // value's Kind is Local. Either exception jumps to the catch below.
                        TimeZoneInfo tzi = TimeZoneInfo.FindSystemTimeZoneById(service.TimeZone.Id);
                        dateReceived = TimeZoneInfo.ConvertTimeFromUtc(dateReceived, tzi);
                        string strWebServiceDateandTimeReceived = "{0}_{1}_{2}_{3}_{4}_{5}_{6}";

                        strReceivedTime = String.Format(strWebServiceDateandTimeReceived, dateReceived.ToString("yyyy"), dateReceived.ToString("MM"), dateReceived.ToString("dd"), dateReceived.ToString("HH"), dateReceived.ToString("mm"), dateReceived.ToString("ss"), dateReceived.ToString("tt"));
                    }
                }
                catch (Exception ex)
                {

                    strErrorReturn = ex.Message;
                    // strReceivedTime is still empty here only if formatting never completed, so a
                    // time that was already formatted survives a later exception. Otherwise the
                    // current UTC time is used, formatted without conversion.
                    if (strReceivedTime == "")
                    {


                        dateReceived = DateTime.UtcNow;

                        string strWebServiceDateandTime = "{0}_{1}_{2}_{3}_{4}_{5}_{6}";


                        strReceivedTime = String.Format(strWebServiceDateandTime, dateReceived.ToString("yyyy"), dateReceived.ToString("MM"), dateReceived.ToString("dd"), dateReceived.ToString("HH"), dateReceived.ToString("mm"), dateReceived.ToString("ss"), dateReceived.ToString("tt"));

                    }
                }


                // The sender and the recipient lists go into instance fields that the alert
                // senders read. Each is reset first so values from a previous item do not carry
                // over. The cast to EmailMessage throws for other item types, such as
                // appointments, and the catch then leaves the field empty.
                m_strFromEmailaddress = "";
                m_strToRecipientEmailAddress = "";
                try
                {

                    m_strFromEmailaddress = ((EmailMessage)item).From.Address;
                }
                catch (Exception ex)
                {
                    string m = ex.Message;
                }
                try
                {
                    // Recipient addresses are joined with a comma after each one, and the last
                    // comma is removed below. For example, recipients A and B give "A,B," and then
                    // "A,B". A recipient whose Address is null adds only a comma, because
                    // string.Concat treats null as empty.
                    EmailAddress[] arrRecipients = ((EmailMessage)item).ToRecipients.ToArray();

                    for (int i = 0; i < arrRecipients.Count(); i++)
                    {
                        string strAddress = arrRecipients[i].Address;
                        m_strToRecipientEmailAddress = string.Concat(m_strToRecipientEmailAddress, strAddress, ",");
                    }
                }
                catch (Exception ex)
                {
                    string mess = ex.Message;
                }
                if (!string.IsNullOrEmpty(m_strToRecipientEmailAddress))
                {
                    // Removing one character is enough, because every address, even an empty one,
                    // was followed by exactly one comma. A list of one empty address turns ","
                    // into "".
                    m_strToRecipientEmailAddress = m_strToRecipientEmailAddress.Remove(m_strToRecipientEmailAddress.Length - 1);
                }
                m_strCCRecipientEmailAddress = "";

                try
                {

                    // CC addresses are joined the same way into m_strCCRecipientEmailAddress. With
                    // no CC recipients the field stays empty and the trailing-comma removal is
                    // skipped.
                    EmailAddress[] arrRecipients = ((EmailMessage)item).CcRecipients.ToArray();

                    for (int i = 0; i < arrRecipients.Count(); i++)
                    {
                        string strAddress = arrRecipients[i].Address;
                        m_strCCRecipientEmailAddress = string.Concat(m_strCCRecipientEmailAddress, strAddress, ",");
                    }
                }
                catch (Exception ex)
                {
                    string mess = ex.Message;
                }
                if (!string.IsNullOrEmpty(m_strCCRecipientEmailAddress))
                {
                    m_strCCRecipientEmailAddress = m_strCCRecipientEmailAddress.Remove(m_strCCRecipientEmailAddress.Length - 1);
                }

                m_strBCCRecipientEmailAddress = "";

                try
                {
                    // BCC addresses follow the same pattern into m_strBCCRecipientEmailAddress. A
                    // cast failure or a missing collection leaves the field empty.
                    EmailAddress[] arrRecipients = ((EmailMessage)item).BccRecipients.ToArray();

                    for (int i = 0; i < arrRecipients.Count(); i++)
                    {
                        string strAddress = arrRecipients[i].Address;
                        m_strBCCRecipientEmailAddress = string.Concat(m_strBCCRecipientEmailAddress, strAddress, ",");
                    }
                }
                catch (Exception ex)
                {
                    string mess = ex.Message;
                }
                if (!string.IsNullOrEmpty(m_strBCCRecipientEmailAddress))
                {
                    m_strBCCRecipientEmailAddress = m_strBCCRecipientEmailAddress.Remove(m_strBCCRecipientEmailAddress.Length - 1);
                }
                // The send time is rendered with DateTime.ToString under the current culture.
                // DateTime.ToString does not return an empty string, so the fallback below runs
                // only when reading DateTimeSent throws.
                m_strEmailSentAtForAlert = "";
                try
                {

                    m_strEmailSentAtForAlert = item.DateTimeSent.ToString();
                }
                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;
                }
                // The fallback formats dateReceived, not the current time, as
                // day-month-year-hour:minute:second:designator. For example, a received time of
                // 14:05:09 ends in "-14:05:09:PM".
                if (string.IsNullOrEmpty(m_strEmailSentAtForAlert))
                {
                    DateTime dateSent = DateTime.UtcNow;
                    m_strEmailSentAtForAlert = string.Format("{0}-{1}-{2}-{3}:{4}:{5}:{6}", dateReceived.ToString("dd"), dateReceived.ToString("MM"), dateReceived.ToString("yyyy"), dateReceived.ToString("HH"), dateReceived.ToString("mm"), dateReceived.ToString("ss"), dateReceived.ToString("tt"));
                }

                TimeZoneInfo serviceTimeZone = service.TimeZone;

                string strSubject = "";



                try
                {
                    // Leading '<' and trailing '>' characters are trimmed first. Then every
                    // remaining '<' becomes "LEP_SYML" and every "> " (a '>' followed by a space)
                    // becomes "LEP_SYMG", because the subject is later placed inside angle-bracket
                    // markup. For example, "<Re: a<b> c>" becomes "Re: aLEP_SYMLbLEP_SYMGc". A '>'
                    // not followed by a space is kept.
                    strSubject = item.Subject.TrimStart('<').TrimEnd('>');
                    strSubject = strSubject.Replace("<", "LEP_SYML").Replace("> ", "LEP_SYMG");


                    // The alert path receives the subject without trimming or substitution.
                    m_strSubjectForSendAlertOnly = item.Subject;
                }

                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;

                }


                // Inline attachments are fetched separately by item ID. Only entries with
                // bIsInLinePic set are OCR'd below, and they are read from their strFilePath on
                // disk.
                List<InLineAttachment> InLineAttachments = GetAttachmentsFromEmail(service, itemId);

                bool bHasAttachments = false;

                try
                {
                    // This flag decides between classifying only the body and subject, and the
                    // attachment path below. If reading it throws, the item is treated as having
                    // no attachments.
                    bHasAttachments = item.HasAttachments;
                }
                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;
                }

                string strItemBody = "";

                try
                {
                    // Because of RequestedBodyType, the body arrives as plain text. If reading it
                    // throws, the body stays empty and classification continues with the subject
                    // and any attachments.
                    strItemBody = item.Body;
                }
                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;

                    string strRetu = string.Concat("Failed: Reading Item Content with error:", strErrorReturn);
                    WriteErrorLog(string.Concat("Failed: Reading item body due to: ", strErrorReturn));
                }

                if (!string.IsNullOrEmpty(strItemBody))
                {
                    // A space is inserted before each "</div>", so text ending one block is
                    // separated by whitespace from the text that follows it.
                    strItemBody = strItemBody.Replace("</div>", " </div>");
                }




                // When OCR is enabled, the text recognised in each inline picture is added to the
                // body. Each picture wraps the whole body again. With pictures P1 and P2 and NL
                // for a newline, the result is NL+NL+body+NL+P1+NL+P2.
                if (InLineAttachments.Count > 0 && m_bOCREnable)
                {
                    foreach (var inLineAttachment in InLineAttachments)
                    {
                        if (inLineAttachment.bIsInLinePic)
                        {
                            if (!m_bIsThreadRunning)
                            {
                                break;
                            }
                            DistributionServer.ErrorDetail ErrOcr = new DistributionServer.ErrorDetail();
                            try
                            {
                                strItemBody = Environment.NewLine + strItemBody + Environment.NewLine + ObjOCR.OCRTesseract(inLineAttachment.strFilePath, ref ErrOcr);
                                // OCR failures are reported per picture. A message containing "End
                                // of Central Directory" becomes "can not be processed"; any other
                                // message gives "partially failed". DumpExchError receives the
                                // literal "DCEX", the agent server, folder path, message, local
                                // time, the literal "low", the first share folder's server,
                                // profile ID, identifier, subject, mailbox name and received time.
                                // Sharefolders must therefore hold at least one entry.
                                if (!ErrOcr.bIsSuccess && !string.IsNullOrEmpty(ErrOcr.strErrorMessage))
                                {
                                    string strInLineFinal = "";
                                    strInLineFinal = string.Concat("Inline picture \"", inLineAttachment.strFileName, "\"");
                                    string strFailedFileFinal = "";
                                    if (ErrOcr.strErrorMessage.Contains("End of Central Directory"))
                                    {
                                        strFailedFileFinal = string.Concat(strInLineFinal, " can not be processed.");
                                    }
                                    else
                                    {
                                        strFailedFileFinal = string.Concat(strInLineFinal, " classification partially failed as it contains unsupported images.");
                                    }

                                    WriteErrorLog(strFailedFileFinal);
                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strFailedFileFinal, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);

                                    try
                                    {
                                        // The picture file is deleted inside this failure branch,
                                        // and an IOException during deletion is ignored. Any other
                                        // exception from OCR or from reporting is swallowed by the
                                        // bare catch, and the loop goes on to the next picture.
                                        if (File.Exists(inLineAttachment.strFilePath))
                                        {
                                            File.Delete(inLineAttachment.strFilePath);
                                        }
                                    }
                                    catch (IOException exp)
                                    {
                                        string dd = exp.Message;
                                    }
                                }
                            }
                            catch
                            {

                            }

                        }
                    }
                }
                // Without attachments, the text classified is the body, a space and the processed
                // subject, with NUL and 'ÿ' (U+00FF) characters removed. This single call supplies
                // strContentType, Reason, ObjErr and the findings for the reporting stage.
                if (!bHasAttachments)
                {
                    strItemBody = string.Concat(strItemBody, " ", strSubject);
                    strItemBody = strItemBody.Replace("\0", "");
                    strItemBody = strItemBody.Replace("ÿ", "");
                    strContentType = ObjDataDiscovery.GetSensitiveInfo(strItemBody, ref ObjErr, ref Reason, ref strContentTypeForAlert);
                }
                else
                {
                    AttachmentCollection itemAttachment = null;
                    try
                    {
                        // This block handles an item reported as having attachments whose
                        // attachment collection is empty. If its body contains the OneDrive
                        // sharing phrase, the body and subject are classified here. Exceptions in
                        // this block are swallowed.
                        itemAttachment = item.Attachments;
                        int iItemAttachment = itemAttachment.Count();


                        string stroneDrive = "shared a OneDrive for Business file with you";

                        if (strItemBody.Contains(stroneDrive) && iItemAttachment == 0)
                        {
                            string strTextContentData = "";

                            strTextContentData = string.Concat(strItemBody, " ", strSubject);
                            strTextContentData = strTextContentData.Replace("\0", "");
                            strTextContentData = strTextContentData.Replace("ÿ", "");
                            strContentType = ObjDataDiscovery.GetSensitiveInfo(strTextContentData, ref ObjErr, ref Reason, ref strContentTypeForAlert);

                        }

                    }
                    catch (Exception ex)
                    {
                        string messageALert = ex.Message;
                    }
                    FileAttachment fileAttachment = null;

                    string strComplianceContent = "";

                    // Attachments are visited in order. Only FileAttachment instances have their
                    // content read; any other kind, such as an attached item, leads to a
                    // classification of the body and subject in the else branch at the end of the
                    // loop. When m_bIsThreadRunning turns false the loop breaks, but the final
                    // classification after the loop still runs with the text gathered so far.
                    foreach (Object attachment in item.Attachments)
                    {
                        if (!m_bIsThreadRunning)
                        {
                            break;
                        }

                        if (attachment is FileAttachment)
                        {
                            if (!m_bIsThreadRunning)
                            {
                                break;
                            }

                            fileAttachment = attachment as FileAttachment;

                            // GetStreamIfLoadFailed fills memoryStream with the attachment's bytes
                            // through its ref argument. The failure branch needs both a false
                            // result and a non-empty error message.
                            MemoryStream memoryStream = new MemoryStream();

                            bool bIsAttachmentLoad = GetStreamIfLoadFailed(fileAttachment, ref memoryStream, ref strErrorReturn);

                            if (!bIsAttachmentLoad && !string.IsNullOrEmpty(strErrorReturn))
                            {
                                WriteErrorLog(strErrorReturn);

                                string strFailedFinal = "";
                                // The known XML truncation message is replaced by a short generic
                                // text. Any other message is passed on after a prefix. The failure
                                // is logged, reported through DumpExchError, and the attachment
                                // adds no text.
                                if (strErrorReturn.Contains("Unexpected end of file has occurred. The following elements are not closed: "))
                                {
                                    strFailedFinal = "Failed: Error occured while loading file attachment.";
                                }
                                else
                                {
                                    strFailedFinal = string.Concat("Failed: File Attachment load due to :", strErrorReturn);
                                }



                                DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strFailedFinal, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);

                            }
                            else
                            {
                                // An attachment whose name has no '.' is skipped without
                                // classification. Otherwise the extension runs from the last dot
                                // and is lowercased. For example, "Report.Final.PDF" gives ".pdf",
                                // and a name ending in '.' gives ".".
                                if (fileAttachment.Name.LastIndexOf('.') == -1)
                                {
                                    GC.Collect();
                                    continue;
                                }
                                else
                                {
                                    string strFilename = "";
                                    strFilename = fileAttachment.Name;
                                    string strExtensionRec = "";
                                    strExtensionRec = fileAttachment.Name.Substring(fileAttachment.Name.LastIndexOf('.')).ToLower();

                                    if (!string.IsNullOrEmpty(strExtensionRec))
                                    {
                                        // When IsFileTypeExecute returns false for the extension,
                                        // the attachment itself is not read. Instead, the body and
                                        // subject are classified again and the results are
                                        // appended to strContentType and strContentTypeForAlert,
                                        // so three such attachments append three results. Content
                                        // is extracted only when IsFileTypeExecute returns true.
                                        if (!IsFileTypeExecute(strExtensionRec))
                                        {

                                            string strTextContentDataSub = "";
                                            strTextContentDataSub = string.Concat(strItemBody, " ", strSubject);
                                            strTextContentDataSub = strTextContentDataSub.Replace("\0", "");
                                            strTextContentDataSub = strTextContentDataSub.Replace("ÿ", "");
                                            strContentType += ObjDataDiscovery.GetSensitiveInfo(strTextContentDataSub, ref ObjErr, ref Reason, ref strContentTypeForAlertSubAtt);
                                            strContentTypeForAlert += strContentTypeForAlertSubAtt;

                                        }
                                        else
                                        {
                                            // Extensions in this list are read by one of the
                                            // branches below. The comparison ignores case,
                                            // although the extension is already lowercase. A
                                            // listed extension without a branch of its own, such
                                            // as ".xls", ".dot", ".inf" or ".xlsb", falls to the
                                            // last else branch and is read through IFilter with
                                            // OCR. Unlisted extensions take the outer else branch,
                                            // which also uses IFilter but never OCR.
                                            if (string.Compare(strExtensionRec, ".rtf", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".docx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".xlsm", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".ods", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".log", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".pptx", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".doc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".pptm", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".mht", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".xlsx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".csv", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".xml", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".dat", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".odt", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".txt", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".xls", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".odp", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".docm", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".css", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".ini", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".inf", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".cxx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".sln", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".udt", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".user", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".vbproj", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".vspscc", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".vsscc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".vssscc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".xsl", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".ascx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".asm", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".asp", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".aspx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".bas", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".bat", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".c", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".cls", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".cmd", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".cpp", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".cs", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".csproj", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".def", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".dic", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".docm", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".dot", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".h", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".hhc", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".hpp", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".hta", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".htm", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".htt", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".htw", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".htx", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".hxx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".ics", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".idl", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".inc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".inl", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".jav", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".java", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".js", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".lst", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".inl", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".mhtml", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".one", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".pl", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".pot", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".pps", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".pptm", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".reg", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".resx", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".viw", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".vsx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".vtx", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".wri", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".wtx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".xlb", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".xlc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".xlsm", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".xslt", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".dif", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".ots", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".ott", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".pages", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".sdc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".sdw", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".slk", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".stc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".stw", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".sxc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".sxw", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".vor", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".wpd", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".wps", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".tex", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".wks", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".vor", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".rgs", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".scc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".shtm", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".shtml", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".vdx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".rc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".udl", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".vbs", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".xlsb", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".usr", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".png", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".jpg", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".tif", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".ico", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".pcx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".wmf", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".jpc", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".pnm", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".mng", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".raw", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".bmp", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".gif", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".wbmp", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".jp2", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".ggx", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".ras", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".ska", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".psd", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".tga", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".pdf", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".jpeg", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".tiff", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".pgx", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".WEBP", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".HEIF", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".SVG", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".AI", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".EPS", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".jpe", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".jif", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".FPix", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".FPX", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".PICT", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".PCT", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".PNTG", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".QTIF", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".SGI", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".TGA", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".TPIC", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".WMF", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".WMZ", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".DDS", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".apng", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".cur", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".jfif", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".jfi", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".webp", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".arw", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".cr2", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".nrw", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".k25", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".dib", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".heif", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".heic", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".ind", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".indd", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".indt", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".j2k", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".jpf", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".jpx", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".jpm", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".mj2", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".svg", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".svgz", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".ai", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".eps", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".EMF", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(strExtensionRec, ".EMZ", StringComparison.OrdinalIgnoreCase) == 0 ||
                                               string.Compare(strExtensionRec, ".html", StringComparison.OrdinalIgnoreCase) == 0)
                                            {
                                                byte[] fileDataAttachment = null;
                                                // Disposing the StreamReader at the end of this
                                                // block also disposes memoryStream. Every use of
                                                // that stream, such as OCR image extraction and
                                                // writing to disk, therefore has to stay inside the
                                                // block. After the Seek and ToArray, the stream's
                                                // position is 0.
                                                using (StreamReader streamReader = new StreamReader(memoryStream))
                                                {
                                                    // ToArray copies only the attachment's bytes, not the
                                                    // unused tail of the stream's backing array.
                                                    memoryStream.Seek(0, SeekOrigin.Begin);
                                                    fileDataAttachment = memoryStream.ToArray();
                                                    if (fileDataAttachment == null)
                                                    { continue; }

                                                    string strOriginalContent = "";
                                                    // Word documents are parsed from a separate
                                                    // MemoryStream over the copied bytes, reading the
                                                    // "word/document.xml" part. strErrorReturn is
                                                    // cleared first, so bIsError reflects only this
                                                    // parse. When OCR is enabled, images taken from the
                                                    // attachment's memoryStream are recognised and
                                                    // appended, each after a newline.
                                                    if (strExtensionRec == ".docx" || strExtensionRec == ".docm")
                                                    {
                                                        bool bIsError = false;
                                                        bool bOcrError = false;
                                                        using (MemoryStream memoryStreamFile = new MemoryStream(fileDataAttachment))
                                                        {
                                                            strErrorReturn = "";
                                                            strOriginalContent = ParseDataForMsDocx(memoryStreamFile, "", "word/document.xml", ref strErrorReturn);

                                                            if (m_bOCREnable)
                                                            {
                                                                List<Stream> ImageStreams = ObjOCR.GetImageFromWords(memoryStream);
                                                                DistributionServer.ErrorDetail ErrorOcr = new DistributionServer.ErrorDetail();
                                                                foreach (Stream imgStreams in ImageStreams)
                                                                {
                                                                    if (!m_bIsThreadRunning)
                                                                    {
                                                                        break;
                                                                    }

                                                                    try
                                                                    {
                                                                        strOriginalContent = strOriginalContent + Environment.NewLine + ObjOCR.OCRTesseract(imgStreams, ref ErrorOcr);
                                                                        // bOcrError stays true once any image fails, even if
                                                                        // later images succeed. An exception from OCR is
                                                                        // ignored for that image, and the loop moves on.
                                                                        if (!ErrorOcr.bIsSuccess && !string.IsNullOrEmpty(ErrorOcr.strErrorMessage))
                                                                        {
                                                                            bOcrError = true;
                                                                        }
                                                                    }
                                                                    catch
                                                                    {

                                                                    }

                                                                }
                                                            }
                                                            memoryStreamFile.Dispose();

                                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                                            {
                                                                bIsError = true;
                                                            }

                                                        }
                                                        // A parse error is reported instead of an OCR error,
                                                        // never as well as one. Neither stops the extracted
                                                        // text from being added to strComplianceContent
                                                        // further down.
                                                        if (bIsError)
                                                        {
                                                            String strfileNameFail = "";
                                                            strfileNameFail = string.Concat("Attachment Name : ", strFilename);
                                                            string strFailedFileFinal = "";
                                                            strFailedFileFinal = string.Concat("Failed : ", strfileNameFail, " due to error : File can not be processed");
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strFailedFileFinal, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                        }
                                                        else if (bOcrError)
                                                        {
                                                            String strfileName = "";
                                                            strfileName = string.Concat("Attachment Name : ", strFilename);
                                                            String strstatus = "";
                                                            strstatus = string.Concat(strfileName, " classification partially failed as it contains unsupported images.");

                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strstatus, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                        }

                                                    }
                                                    else if (strExtensionRec == ".bmp" || strExtensionRec == ".png" || strExtensionRec == ".jpg" || strExtensionRec == ".tif" || strExtensionRec == ".ico" || strExtensionRec == ".pcx" || strExtensionRec == ".wmf" || strExtensionRec == ".jpc" || strExtensionRec == ".pnm" || strExtensionRec == ".mng" || strExtensionRec == ".raw" || strExtensionRec == ".bmp" || strExtensionRec == ".gif" || strExtensionRec == ".wbmp" || strExtensionRec == ".jp2" || strExtensionRec == ".ggx" || strExtensionRec == ".ras" || strExtensionRec == ".ska" || strExtensionRec == ".jpeg" || strExtensionRec == ".tiff" || strExtensionRec == ".psd" || strExtensionRec == ".pgx" ||
                                                           strExtensionRec == ".webp" || strExtensionRec == ".heif" || strExtensionRec == ".svg" || strExtensionRec == ".ai" || strExtensionRec == ".eps" || strExtensionRec == ".jpe" || strExtensionRec == ".fpix" || strExtensionRec == ".fpx" || strExtensionRec == ".pict" || strExtensionRec == ".pct" ||
                                                           strExtensionRec == ".pntg" || strExtensionRec == ".qtif" || strExtensionRec == ".sgi" || strExtensionRec == ".tga" || strExtensionRec == ".tpic" || strExtensionRec == ".wmf" || strExtensionRec == ".wmz" || strExtensionRec == ".dds" || strExtensionRec == ".apng" ||
                                                           strExtensionRec == ".cur" || strExtensionRec == ".jfif" || strExtensionRec == ".jfi" || strExtensionRec == ".webp" || strExtensionRec == ".arw" || strExtensionRec == ".cr2" || strExtensionRec == ".nrw" || strExtensionRec == ".k25" ||
                                                           strExtensionRec == ".dib" || strExtensionRec == ".heif" || strExtensionRec == ".heic" || strExtensionRec == ".ind" || strExtensionRec == ".indd" || strExtensionRec == ".indt" || strExtensionRec == ".j2k" || strExtensionRec == ".jpf" || strExtensionRec == ".jpx" || strExtensionRec == ".jpm" || strExtensionRec == ".mj2" ||
                                                           strExtensionRec == ".svg" || strExtensionRec == ".svgz" || strExtensionRec == ".eps" || strExtensionRec == ".emf" || strExtensionRec == ".emz" || strExtensionRec == ".ai" || strExtensionRec == ".jif" || strExtensionRec == ".tga")
                                                    {
                                                        // An image attachment contributes only OCR text.
                                                        // With OCR disabled, strOriginalContent stays empty
                                                        // and ErrorOcr carries no message, so the attachment
                                                        // adds nothing and nothing is reported.
                                                        DistributionServer.ErrorDetail ErrorOcr = new DistributionServer.ErrorDetail();

                                                        ByteToImage(fileDataAttachment);

                                                        if (m_bOCREnable)
                                                        {
                                                            // bWriteInDrive is always true in this method, so images
                                                            // are written to disk, OCR'd from the file path, and
                                                            // the file is then deleted.
                                                            if (bWriteInDrive)
                                                            {
                                                                string strFilePath = "";
                                                                strFilePath = WriteFileInDrive(memoryStream, m_FilePathWriteInDrive, strFilename);
                                                                strOriginalContent = ObjOCR.OCRTesseract(strFilePath, ref ErrorOcr);

                                                                try
                                                                {
                                                                    if (File.Exists(strFilePath))
                                                                    {
                                                                        File.Delete(strFilePath);
                                                                    }
                                                                }
                                                                catch (IOException exp)
                                                                {
                                                                    string s = exp.Message;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                strOriginalContent = ObjOCR.OCRTesseract(memoryStream, ref ErrorOcr);
                                                            }
                                                        }
                                                        // Only ErrorOcr.strErrorMessage is checked here, not
                                                        // bIsSuccess. The "End of Central Directory" text
                                                        // selects the short "can not be processed" message;
                                                        // any other message is reported in full, and in
                                                        // either case it is both logged and passed to
                                                        // DumpExchError.
                                                        if (!string.IsNullOrEmpty(ErrorOcr.strErrorMessage))
                                                        {
                                                            String strfileName = "";
                                                            strfileName = string.Concat("Attachment Name : ", strFilename);
                                                            string strFailedFile = "";
                                                            if (ErrorOcr.strErrorMessage.Contains("End of Central Directory"))
                                                            {
                                                                strFailedFile = string.Concat(strfileName, " can not be processed.");
                                                            }
                                                            else
                                                            {
                                                                strFailedFile = string.Concat("Failed : ", strfileName, " due to error : ", ErrorOcr.strErrorMessage);
                                                            }
                                                            WriteErrorLog(strFailedFile);
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strFailedFile, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);

                                                        }

                                                    }
                                                    else if (strExtensionRec == ".pdf")
                                                    {

                                                        // PDF text comes from ObjDDCRead.GetTextFromPDF on
                                                        // the byte array, and its error goes into the local
                                                        // strError, so strErrorReturn is not changed here.
                                                        // m_bIsThreadRunning is passed by value, so the
                                                        // callee sees the flag as it was at the moment of
                                                        // the call.
                                                        bool bIsError = false;
                                                        bool bOcrError = false;
                                                        using (MemoryStream memoryStreamFile = new MemoryStream(fileDataAttachment))
                                                        {
                                                            string strError = "";
                                                            DistributionServer.ErrorDetail ErrorOcr = new DistributionServer.ErrorDetail();
                                                            ObjDDCRead.GetTextFromPDF(fileDataAttachment, ref strOriginalContent, ref strError, m_bIsThreadRunning);


                                                            if (m_bOCREnable)
                                                            {

                                                                // OCR images come from the attachment's
                                                                // memoryStream, not from memoryStreamFile. A single
                                                                // ErrorOcr instance is reused for every image.
                                                                List<Stream> ImageStreams = ObjOCR.GetImageFromPDF(memoryStream);

                                                                foreach (Stream imgStreams in ImageStreams)
                                                                {
                                                                    if (!m_bIsThreadRunning)
                                                                    {
                                                                        break;
                                                                    }

                                                                    try
                                                                    {
                                                                        strOriginalContent = strOriginalContent + Environment.NewLine + ObjOCR.OCRTesseract(imgStreams, ref ErrorOcr);
                                                                        if (!ErrorOcr.bIsSuccess && !string.IsNullOrEmpty(ErrorOcr.strErrorMessage))
                                                                        {
                                                                            bOcrError = true;
                                                                        }
                                                                    }
                                                                    catch
                                                                    {

                                                                    }

                                                                }
                                                            }

                                                            if (!string.IsNullOrEmpty(strError))
                                                            {
                                                                bIsError = true;
                                                            }

                                                        }

                                                        // The same precedence as in the Word branch applies:
                                                        // a text-extraction error is reported instead of an
                                                        // OCR failure, and the attachment's text is added in
                                                        // either case.
                                                        if (bIsError)
                                                        {
                                                            string strfileName = "";
                                                            strfileName = string.Concat("Attachment Name : ", strFilename);
                                                            string strFailedFile = "";
                                                            strFailedFile = string.Concat("Failed : ", strfileName, " due to error : File can not be processed");
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strFailedFile, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                        }
                                                        else if (bOcrError)
                                                        {
                                                            string strfileName = "";
                                                            strfileName = string.Concat("Attachment Name : ", strFilename);
                                                            string strstatus = "";
                                                            strstatus = string.Concat(strfileName, " classification partially failed as it contains unsupported images.");
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strstatus, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                        }

                                                    }
                                                    else if (strExtensionRec == ".xlsx" || strExtensionRec == ".xlsm")
                                                    {
                                                        // Spreadsheets are parsed from the
                                                        // "xl/sharedStrings.xml" part, and OCR images come
                                                        // from GetImageFromCells. strErrorReturn is cleared
                                                        // before parsing, so bIsError reflects only this
                                                        // parse.
                                                        bool bIsError = false;
                                                        bool bOcrError = false;
                                                        using (MemoryStream memoryStreamFile = new MemoryStream(fileDataAttachment))
                                                        {
                                                            strErrorReturn = "";
                                                            strOriginalContent = ParseDataForExcel(memoryStreamFile, "", "xl/sharedStrings.xml", ref strErrorReturn);

                                                            if (m_bOCREnable)
                                                            {
                                                                List<Stream> ImageStreams = ObjOCR.GetImageFromCells(memoryStream);
                                                                DistributionServer.ErrorDetail ErrorOcr = new DistributionServer.ErrorDetail();
                                                                foreach (Stream imgStreams in ImageStreams)
                                                                {
                                                                    if (!m_bIsThreadRunning)
                                                                    {
                                                                        break;
                                                                    }

                                                                    try
                                                                    {
                                                                        strOriginalContent = strOriginalContent + Environment.NewLine + ObjOCR.OCRTesseract(imgStreams, ref ErrorOcr);
                                                                        if (!ErrorOcr.bIsSuccess && !string.IsNullOrEmpty(ErrorOcr.strErrorMessage))
                                                                        {
                                                                            bOcrError = true;
                                                                        }
                                                                    }
                                                                    catch
                                                                    {

                                                                    }

                                                                }
                                                            }
                                                            memoryStreamFile.Dispose();
                                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                                            {
                                                                bIsError = true;
                                                            }
                                                        }
                                                        // An error from the spreadsheet parse produces the
                                                        // generic "File can not be processed" message; the
                                                        // parser's own text is not included in the report.
                                                        if (bIsError)
                                                        {
                                                            String strfileNameFail = "";
                                                            strfileNameFail = string.Concat("Attachment Name : ", strFilename);
                                                            string strFailedFileFinal = "";
                                                            strFailedFileFinal = string.Concat("Failed : ", strfileNameFail, " due to error : File can not be processed");
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strFailedFileFinal, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                        }
                                                        else if (bOcrError)
                                                        {
                                                            String strfileName = "";
                                                            strfileName = string.Concat("Attachment Name : ", strFilename);
                                                            String strstatus = "";
                                                            strstatus = string.Concat(strfileName, " classification partially failed as it contains unsupported images.");

                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strstatus, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                        }

                                                    }
                                                    else if (strExtensionRec == ".pptx" || strExtensionRec == ".pptm")
                                                    {
                                                        // Presentations go through ParseDataForPptx with the
                                                        // "ppt/slides/slide1.xml" part name, and OCR images
                                                        // come from GetImageFromSlides. Errors are handled
                                                        // as in the Word branch.
                                                        bool bIsError = false;
                                                        bool bOcrError = false;
                                                        using (MemoryStream memoryStreamFile = new MemoryStream(fileDataAttachment))
                                                        {
                                                            strErrorReturn = "";
                                                            strOriginalContent = ParseDataForPptx(memoryStreamFile, "", "ppt/slides/slide1.xml", ref strErrorReturn);

                                                            if (m_bOCREnable)
                                                            {
                                                                List<Stream> ImageStreams = ObjOCR.GetImageFromSlides(memoryStream);
                                                                DistributionServer.ErrorDetail ErrorOcr = new DistributionServer.ErrorDetail();
                                                                foreach (Stream imgStreams in ImageStreams)
                                                                {
                                                                    if (!m_bIsThreadRunning)
                                                                    {
                                                                        break;
                                                                    }

                                                                    try
                                                                    {
                                                                        strOriginalContent = strOriginalContent + Environment.NewLine + ObjOCR.OCRTesseract(imgStreams, ref ErrorOcr);
                                                                        if (!ErrorOcr.bIsSuccess && !string.IsNullOrEmpty(ErrorOcr.strErrorMessage))
                                                                        {
                                                                            bOcrError = true;
                                                                        }
                                                                    }
                                                                    catch
                                                                    {

                                                                    }

                                                                }
                                                            }
                                                            memoryStreamFile.Dispose();
                                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                                            {
                                                                bIsError = true;
                                                            }
                                                        }
                                                        // Parse errors again take precedence over OCR
                                                        // failures, and only one DumpExchError call is made
                                                        // for the attachment.
                                                        if (bIsError)
                                                        {
                                                            String strfileNameFail = "";
                                                            strfileNameFail = string.Concat("Attachment Name : ", strFilename);
                                                            string strFailedFileFinal = "";
                                                            strFailedFileFinal = string.Concat("Failed : ", strfileNameFail, " due to error : File can not be processed");
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strFailedFileFinal, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                        }
                                                        else if (bOcrError)
                                                        {
                                                            String strfileName = "";
                                                            strfileName = string.Concat("Attachment Name : ", strFilename);
                                                            String strstatus = "";
                                                            strstatus = string.Concat(strfileName, " classification partially failed as it contains unsupported images.");

                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strstatus, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                        }

                                                    }
                                                    else if (strExtensionRec == ".odt" || strExtensionRec == ".ott" || strExtensionRec == ".ods" || strExtensionRec == ".ots" || strExtensionRec == ".odp")
                                                    {
                                                        // OpenDocument text, spreadsheet and presentation
                                                        // files, and the two template extensions, are parsed
                                                        // from "content.xml". OCR uses GetImageFromWords on
                                                        // the attachment's stream, as in the Word branch.
                                                        bool bIsError = false;
                                                        bool bOcrError = false;
                                                        using (MemoryStream memoryStreamFile = new MemoryStream(fileDataAttachment))
                                                        {
                                                            strErrorReturn = "";
                                                            strOriginalContent = ParseDataForODTAndODS(memoryStreamFile, "", "content.xml", ref strErrorReturn);

                                                            if (m_bOCREnable)
                                                            {
                                                                List<Stream> ImageStreams = ObjOCR.GetImageFromWords(memoryStream);
                                                                DistributionServer.ErrorDetail ErrorOcr = new DistributionServer.ErrorDetail();
                                                                foreach (Stream imgStreams in ImageStreams)
                                                                {
                                                                    if (!m_bIsThreadRunning)
                                                                    {
                                                                        break;
                                                                    }

                                                                    try
                                                                    {
                                                                        strOriginalContent = strOriginalContent + Environment.NewLine + ObjOCR.OCRTesseract(imgStreams, ref ErrorOcr);
                                                                        if (!ErrorOcr.bIsSuccess && !string.IsNullOrEmpty(ErrorOcr.strErrorMessage))
                                                                        {
                                                                            bOcrError = true;
                                                                        }
                                                                    }
                                                                    catch
                                                                    {

                                                                    }

                                                                }
                                                            }
                                                            memoryStreamFile.Dispose();
                                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                                            {
                                                                bIsError = true;
                                                            }
                                                        }
                                                        if (bIsError)
                                                        {
                                                            String strfileNameFail = "";
                                                            strfileNameFail = string.Concat("Attachment Name : ", strFilename);
                                                            string strFailedFileFinal = "";
                                                            strFailedFileFinal = string.Concat("Failed : ", strfileNameFail, " due to error : File can not be processed");
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strFailedFileFinal, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                        }
                                                        else if (bOcrError)
                                                        {
                                                            String strfileName = "";
                                                            strfileName = string.Concat("Attachment Name : ", strFilename);
                                                            String strstatus = "";
                                                            strstatus = string.Concat(strfileName, " classification partially failed as it contains unsupported images.");

                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strstatus, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                        }

                                                    }
                                                    else if (strExtensionRec == ".vor")
                                                    {
                                                        // Only ".vor" reaches ParseDataForVorAndWps. The
                                                        // ".wps" extension matches the plain-text branch
                                                        // further down instead.
                                                        bool bIsError = false;
                                                        bool bOcrError = false;
                                                        using (MemoryStream memoryStreamFile = new MemoryStream(fileDataAttachment))
                                                        {
                                                            strErrorReturn = "";
                                                            strOriginalContent = ParseDataForVorAndWps(memoryStreamFile, "", "content.xml", ref strErrorReturn);

                                                            if (m_bOCREnable)
                                                            {
                                                                List<Stream> ImageStreams = ObjOCR.GetImageFromWords(memoryStream);
                                                                DistributionServer.ErrorDetail ErrorOcr = new DistributionServer.ErrorDetail();
                                                                foreach (Stream imgStreams in ImageStreams)
                                                                {
                                                                    if (!m_bIsThreadRunning)
                                                                    {
                                                                        break;
                                                                    }

                                                                    try
                                                                    {
                                                                        strOriginalContent = strOriginalContent + Environment.NewLine + ObjOCR.OCRTesseract(imgStreams, ref ErrorOcr);
                                                                        if (!ErrorOcr.bIsSuccess && !string.IsNullOrEmpty(ErrorOcr.strErrorMessage))
                                                                        {
                                                                            bOcrError = true;
                                                                        }
                                                                    }
                                                                    catch
                                                                    {

                                                                    }

                                                                }
                                                            }
                                                            memoryStreamFile.Dispose();
                                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                                            {
                                                                bIsError = true;
                                                            }
                                                        }
                                                        if (bIsError)
                                                        {
                                                            String strfileNameFail = "";
                                                            strfileNameFail = string.Concat("Attachment Name : ", strFilename);
                                                            string strFailedFileFinal = "";
                                                            strFailedFileFinal = string.Concat("Failed : ", strfileNameFail, " due to error : File can not be processed");
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strFailedFileFinal, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                        }
                                                        else if (bOcrError)
                                                        {
                                                            String strfileName = "";
                                                            strfileName = string.Concat("Attachment Name : ", strFilename);
                                                            String strstatus = "";
                                                            strstatus = string.Concat(strfileName, " classification partially failed as it contains unsupported images.");

                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strstatus, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                        }

                                                    }
                                                    else if (strExtensionRec == ".sdc" || strExtensionRec == ".sdw" || strExtensionRec == ".stc" || strExtensionRec == ".stw" || strExtensionRec == ".slk" || strExtensionRec == ".sxc" || strExtensionRec == ".sxw")
                                                    {
                                                        // These formats share ParseDataForSdcAll, also
                                                        // reading "content.xml". OCR and error reporting
                                                        // match the branches above, with GetImageFromWords
                                                        // supplying the images.
                                                        bool bIsError = false;
                                                        bool bOcrError = false;
                                                        using (MemoryStream memoryStreamFile = new MemoryStream(fileDataAttachment))
                                                        {
                                                            strErrorReturn = "";
                                                            strOriginalContent = ParseDataForSdcAll(memoryStreamFile, "", "content.xml", ref strErrorReturn);

                                                            if (m_bOCREnable)
                                                            {
                                                                List<Stream> ImageStreams = ObjOCR.GetImageFromWords(memoryStream);
                                                                DistributionServer.ErrorDetail ErrorOcr = new DistributionServer.ErrorDetail();
                                                                foreach (Stream imgStreams in ImageStreams)
                                                                {
                                                                    if (!m_bIsThreadRunning)
                                                                    {
                                                                        break;
                                                                    }

                                                                    try
                                                                    {
                                                                        strOriginalContent = strOriginalContent + Environment.NewLine + ObjOCR.OCRTesseract(imgStreams, ref ErrorOcr);
                                                                        if (!ErrorOcr.bIsSuccess && !string.IsNullOrEmpty(ErrorOcr.strErrorMessage))
                                                                        {
                                                                            bOcrError = true;
                                                                        }
                                                                    }
                                                                    catch
                                                                    {

                                                                    }

                                                                }
                                                            }
                                                            memoryStreamFile.Dispose();
                                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                                            {
                                                                bIsError = true;
                                                            }
                                                        }
                                                        if (bIsError)
                                                        {
                                                            String strfileNameFail = "";
                                                            strfileNameFail = string.Concat("Attachment Name : ", strFilename);
                                                            string strFailedFileFinal = "";
                                                            strFailedFileFinal = string.Concat("Failed : ", strfileNameFail, " due to error : File can not be processed");
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strFailedFileFinal, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                        }
                                                        else if (bOcrError)
                                                        {
                                                            String strfileName = "";
                                                            strfileName = string.Concat("Attachment Name : ", strFilename);
                                                            String strstatus = "";
                                                            strstatus = string.Concat(strfileName, " classification partially failed as it contains unsupported images.");

                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strstatus, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                        }
                                                    }
                                                    else if (strExtensionRec == ".txt")
                                                    {
                                                        if (fileDataAttachment != null)
                                                        {
                                                            // Text files are decoded as UTF-8, and NULs are
                                                            // removed.
                                                            strOriginalContent = System.Text.Encoding.UTF8.GetString(fileDataAttachment);
                                                            strOriginalContent = strOriginalContent.Replace("\0", string.Empty);
                                                        }
                                                    }
                                                    else if (strExtensionRec == ".rtf" || strExtensionRec == ".log" || strExtensionRec == ".doc" || strExtensionRec == ".mht" || strExtensionRec == ".csv" || strExtensionRec == ".xml" || strExtensionRec == ".dat" || strExtensionRec == ".css" || strExtensionRec == ".ini" || strExtensionRec == ".cxx" ||
                                                    strExtensionRec == ".sln" || strExtensionRec == ".udt" || strExtensionRec == ".user" || strExtensionRec == ".vbproj" || strExtensionRec == ".vspscc" || strExtensionRec == ".vsscc" || strExtensionRec == ".vssscc" || strExtensionRec == ".xsl" ||
                                                         strExtensionRec == ".ascx" || strExtensionRec == ".asm" || strExtensionRec == ".asp" || strExtensionRec == ".aspx" || strExtensionRec == ".bas" || strExtensionRec == ".bat" || strExtensionRec == ".c" || strExtensionRec == ".cls" || strExtensionRec == ".cmd" ||
                                                          strExtensionRec == ".cpp" || strExtensionRec == ".cs" || strExtensionRec == ".csproj" || strExtensionRec == ".def" || strExtensionRec == ".dic" || strExtensionRec == ".h" || strExtensionRec == ".hhc" || strExtensionRec == ".hpp" ||
                                                           strExtensionRec == ".hta" || strExtensionRec == ".htm" || strExtensionRec == ".htt" || strExtensionRec == ".htw" || strExtensionRec == ".htx" || strExtensionRec == ".hxx" || strExtensionRec == ".ics" || strExtensionRec == ".idl" ||
                                                            strExtensionRec == ".inc" || strExtensionRec == ".inl" || strExtensionRec == ".jav" || strExtensionRec == ".java" || strExtensionRec == ".js" || strExtensionRec == ".lst" || strExtensionRec == ".inl" || strExtensionRec == ".mhtml" ||
                                                             strExtensionRec == ".one" || strExtensionRec == ".pl" || strExtensionRec == ".pps" || strExtensionRec == ".reg" || strExtensionRec == ".resx" || strExtensionRec == ".viw" || strExtensionRec == ".vsx" ||
                                                              strExtensionRec == ".vtx" || strExtensionRec == ".wri" || strExtensionRec == ".wtx" || strExtensionRec == ".xlb" || strExtensionRec == ".xlc" || strExtensionRec == ".xslt" || strExtensionRec == ".dif" ||
                                                               strExtensionRec == ".pages" || strExtensionRec == ".wpd" || strExtensionRec == ".wps" || strExtensionRec == ".tex" || strExtensionRec == ".wks" || strExtensionRec == ".rgs" || strExtensionRec == ".scc" || strExtensionRec == ".shtm" ||
                                                                strExtensionRec == ".shtml" || strExtensionRec == ".vdx" || strExtensionRec == ".rc" || strExtensionRec == ".udl" || strExtensionRec == ".usr" || strExtensionRec == ".html")
                                                    {
                                                        Byte[] trimmedByteArray = fileDataAttachment.TakeWhile(b => b != 0).ToArray();
                                                        // The other text-like formats are decoded as UTF-8,
                                                        // as .txt is, so non-ASCII text is kept.
                                                        strOriginalContent = System.Text.Encoding.UTF8.GetString(fileDataAttachment);
                                                        // OCR runs in this branch only when OCR is enabled
                                                        // and OCRFileExtention contains the extension.
                                                        // Formats such as ".doc" are decoded from their raw
                                                        // bytes just like plain text, so their content is
                                                        // whatever that decoding yields. Any NULs it
                                                        // contains are removed later, when the combined text
                                                        // is cleaned.
                                                        bool bOcrError = false;
                                                        if (m_bOCREnable && OCRFileExtention.Contains(strExtensionRec))
                                                        {
                                                            List<Stream> ImageStreams = ObjOCR.GetImageFromWords(memoryStream);
                                                            DistributionServer.ErrorDetail ErrorOcr = new DistributionServer.ErrorDetail();
                                                            foreach (Stream imgStreams in ImageStreams)
                                                            {
                                                                if (!m_bIsThreadRunning)
                                                                {
                                                                    break;
                                                                }

                                                                try
                                                                {

                                                                    strOriginalContent = strOriginalContent + Environment.NewLine + ObjOCR.OCRTesseract(imgStreams, ref ErrorOcr);
                                                                    if (!ErrorOcr.bIsSuccess && !string.IsNullOrEmpty(ErrorOcr.strErrorMessage))
                                                                    {
                                                                        bOcrError = true;
                                                                    }

                                                                }
                                                                catch
                                                                {

                                                                }

                                                            }
                                                        }
                                                        // Only OCR failures are reported here.
                                                        // UTF8.GetString replaces invalid bytes instead of
                                                        // throwing, so this branch has no parse-error
                                                        // message.
                                                        if (bOcrError)
                                                        {
                                                            String strfileName = "";
                                                            strfileName = string.Concat("Attachment Name : ", strFilename);
                                                            String strstatus = "";
                                                            strstatus = string.Concat(strfileName, " classification partially failed as it contains unsupported images.");

                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strstatus, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                        }

                                                    }

                                                    else
                                                    {
                                                        // Any other listed extension, such as ".xls" or
                                                        // ".dot", is written to a file under
                                                        // m_FilePathWriteInDrive and read by
                                                        // ObjDDCRead.ReadFileByIFilter. An exception from
                                                        // the reader is stored as the error message.
                                                        string strFilePath = WriteFileInDrive(memoryStream, m_FilePathWriteInDrive, strFilename);

                                                        try
                                                        {
                                                            strOriginalContent = ObjDDCRead.ReadFileByIFilter(strFilePath, ref strErrorReturn);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            strErrorReturn = ex.Message;
                                                        }

                                                        // OCR in this branch also requires the extension to
                                                        // be present in OCRFileExtention. Its failure is
                                                        // reported separately from the IFilter error below,
                                                        // so one attachment can produce two reports.
                                                        if (m_bOCREnable)
                                                        {
                                                            bool bOcrError = false;
                                                            if (OCRFileExtention.Contains(strExtensionRec))
                                                            {
                                                                List<Stream> ImageStreams = ObjOCR.GetImageFromWords(memoryStream);
                                                                DistributionServer.ErrorDetail ErrorOcr = new DistributionServer.ErrorDetail();
                                                                foreach (Stream imgStreams in ImageStreams)
                                                                {
                                                                    if (!m_bIsThreadRunning)
                                                                    {
                                                                        break;
                                                                    }

                                                                    try
                                                                    {
                                                                        strOriginalContent = strOriginalContent + Environment.NewLine + ObjOCR.OCRTesseract(imgStreams, ref ErrorOcr);
                                                                        if (!ErrorOcr.bIsSuccess && !string.IsNullOrEmpty(ErrorOcr.strErrorMessage))
                                                                        {
                                                                            bOcrError = true;
                                                                        }
                                                                    }
                                                                    catch
                                                                    {

                                                                    }

                                                                }
                                                            }
                                                            if (bOcrError)
                                                            {
                                                                String strfileName = "";
                                                                strfileName = string.Concat("Attachment Name : ", strFilename);
                                                                String strstatus = "";
                                                                strstatus = string.Concat(strfileName, " classification partially failed as it contains unsupported images.");

                                                                DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strstatus, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                            }

                                                        }

                                                        // The IFilter error text is mapped to a report: "End
                                                        // of Central Directory" becomes "can not be
                                                        // processed", "No IFilter defined for" becomes "file
                                                        // type is not supported", and anything else is
                                                        // reported in full. Each message is both logged and
                                                        // passed to DumpExchError.
                                                        if (!string.IsNullOrEmpty(strErrorReturn))
                                                        {
                                                            String strfileNameFail = "";
                                                            strfileNameFail = string.Concat("Attachment Name : ", strFilename);
                                                            string strFileFail = "";

                                                            if (strErrorReturn.Contains("End of Central Directory"))
                                                            {
                                                                strFileFail = string.Concat(strfileNameFail, " can not be processed.");
                                                            }
                                                            else if (strErrorReturn.Contains("No IFilter defined for"))
                                                            {
                                                                strFileFail = string.Concat(strfileNameFail, " file type is not supported.");
                                                            }
                                                            else
                                                            {
                                                                strFileFail = string.Concat("Failed : ", strfileNameFail, " due to error : ", strErrorReturn);
                                                            }
                                                            WriteErrorLog(strFileFail);
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strFileFail, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);
                                                        }


                                                        // The temporary file is deleted whether or not
                                                        // reading succeeded. Any failure to delete it is
                                                        // ignored, so a locked file stays on disk.
                                                        try
                                                        {
                                                            if (File.Exists(strFilePath))
                                                            {
                                                                File.Delete(strFilePath);
                                                            }
                                                        }
                                                        catch (IOException exp)
                                                        {
                                                            string dd = exp.Message;
                                                        }
                                                        catch
                                                        {
                                                        }
                                                    }
                                                    // Each attachment's text is appended with a trailing
                                                    // space. For example, attachments yielding "x" and
                                                    // "y" give "x y ", and the body and subject are
                                                    // added after the loop.
                                                    strComplianceContent += strOriginalContent + " ";


                                                    if (fileDataAttachment != null)
                                                    {
                                                        fileDataAttachment = null;
                                                    }
                                                    if (fileAttachment != null)
                                                    {
                                                        fileAttachment = null;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Extensions outside the list take this branch. The
                                                // file is written to disk and read through IFilter,
                                                // with the same error mapping and cleanup as above
                                                // but no OCR. Here too, disposing the StreamReader
                                                // disposes memoryStream.
                                                byte[] fileDataAttachment = null;
                                                using (StreamReader streamReader = new StreamReader(memoryStream))
                                                {
                                                    memoryStream.Seek(0, SeekOrigin.Begin);
                                                    fileDataAttachment = memoryStream.ToArray();
                                                    if (fileDataAttachment == null)
                                                    { continue; }

                                                    string strFilePath = WriteFileInDrive(memoryStream, m_FilePathWriteInDrive, strFilename);

                                                    string strOriginalContent = "";

                                                    try
                                                    {
                                                        strOriginalContent = ObjDDCRead.ReadFileByIFilter(strFilePath, ref strErrorReturn);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        strErrorReturn = ex.Message;
                                                    }

                                                    // The same three-way mapping of the IFilter error is
                                                    // applied here.
                                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                                    {
                                                        String strfileNameFail = "";
                                                        strfileNameFail = string.Concat("Attachment Name : ", strFilename);
                                                        string strFileFail = "";

                                                        if (strErrorReturn.Contains("End of Central Directory"))
                                                        {
                                                            strFileFail = string.Concat(strfileNameFail, " can not be processed.");
                                                        }
                                                        else if (strErrorReturn.Contains("No IFilter defined for"))
                                                        {
                                                            strFileFail = string.Concat(strfileNameFail, " file type is not supported.");
                                                        }
                                                        else
                                                        {
                                                            strFileFail = string.Concat("Failed : ", strfileNameFail, " due to error : ", strErrorReturn);
                                                        }
                                                        WriteErrorLog(strFileFail);
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strFileFail, System.DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strSubject, objMailboxFolderListWithPath.strMbName, strReceivedTime);

                                                    }

                                                    try
                                                    {
                                                        if (File.Exists(strFilePath))
                                                        {
                                                            File.Delete(strFilePath);
                                                        }
                                                    }
                                                    catch (IOException exp)
                                                    {
                                                        string dd = exp.Message;
                                                    }
                                                    catch
                                                    {
                                                    }

                                                    // The text is appended even when the IFilter read
                                                    // failed; in that case it is whatever the reader
                                                    // returned, or empty after an exception.
                                                    strComplianceContent += strOriginalContent + " ";
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A non-file attachment, such as an attached item, causes the body and
                            // subject to be classified here. strContentType is assigned rather
                            // than appended to, so this result replaces what earlier attachments
                            // added.
                            string strTextContentDataItem = "";
                            strTextContentDataItem = string.Concat(strItemBody, " ", strSubject);
                            strTextContentDataItem = strTextContentDataItem.Replace("\0", "");
                            strTextContentDataItem = strTextContentDataItem.Replace("ÿ", "");
                            strContentType = ObjDataDiscovery.GetSensitiveInfo(strTextContentDataItem, ref ObjErr, ref Reason, ref strContentTypeForAlert);
                        }
                    }

                    // After the loop, all gathered attachment text, the body and the subject are
                    // joined, NUL and 'ÿ' characters are removed, and the result is classified in
                    // one more call. Reason is cleared first, so no reason from the earlier calls
                    // is carried into this one. This call's ObjErr decides the success check
                    // below.
                    strComplianceContent = string.Concat(strComplianceContent, " ", strItemBody, " ", strSubject);
                    Reason = "";
                    strComplianceContent = strComplianceContent.Replace("\0", "");
                    strComplianceContent = strComplianceContent.Replace("ÿ", "");

                    // The return value is only stored in strContentTypeForAlertSubAtt. The
                    // findings used below arrive through the last ref argument,
                    // strContentTypeForAlert.
                    strContentTypeForAlertSubAtt = ObjDataDiscovery.GetSensitiveInfo(strComplianceContent, ref ObjErr, ref Reason, ref strContentTypeForAlert);
                }


                // The report, alert and tag stage runs only when the last classification reported
                // success. Otherwise nothing is committed and the item gets no tags, apart from a
                // generated identifier that may already have been saved.
                if (ObjErr.bIsSuccess)
                {
                    // Findings markup shorter than 10 characters counts as no finding; for
                    // example, "<ps></ps>" has 9 characters. An empty strContentTypeForAlert then
                    // suppresses the record, the alert and the findings tag below.
                    if (string.IsNullOrEmpty(strContentTypeForAlert))
                    {
                        strContentTypeForAlert = "";
                    }
                    else if (strContentTypeForAlert.Length < 10)
                    {
                        strContentTypeForAlert = "";
                    }
                    else
                    {

                        // The report date uses local time in the same underscore pattern as the
                        // received time.
                        DateTime dtDateReportedDateTime;
                        dtDateReportedDateTime = System.DateTime.Now;

                        string strWebDateandTimeReceivedNow = "{0}_{1}_{2}_{3}_{4}_{5}_{6}";

                        string strReportDate = String.Format(strWebDateandTimeReceivedNow, dtDateReportedDateTime.ToString("yyyy"), dtDateReportedDateTime.ToString("MM"), dtDateReportedDateTime.ToString("dd"), dtDateReportedDateTime.ToString("HH"), dtDateReportedDateTime.ToString("mm"), dtDateReportedDateTime.ToString("ss"), dtDateReportedDateTime.ToString("tt"));

                        // Findings are de-duplicated by splitting on "</p>". For example,
                        // "<ps><p>A</p><p>B</p><p>A</p></ps>" loses its <ps> wrapper and splits
                        // into "<p>A", "<p>B", "<p>A" and "". Only "<p>A" and "<p>B" are kept, and
                        // the empty last part is dropped because every string contains "". The
                        // kept text "</p><p>A</p><p>B" loses its leading "</p>" through
                        // Substring(4), and the closing tag and wrapper are added back:
                        // "<ps><p>A</p><p>B</p></ps>".
                        strContentTypeForAlert = strContentTypeForAlert.Replace("<ps>", "").Replace("</ps>", "");
                        string[] arrFindingParts = System.Text.RegularExpressions.Regex.Split(strContentTypeForAlert, "</p>");


                        string strStoreFinal = "";
                        string strKeptFindings = "";

                        foreach (var strFindingPart in arrFindingParts)
                        {
                            // The test is a substring search over everything kept so far, so a
                            // part such as "<p>A" is also dropped when an earlier kept part was
                            // "<p>AB".
                            if (!strStoreFinal.Contains(strFindingPart))
                            {
                                strStoreFinal = strStoreFinal + "</p>" + strFindingPart;
                                strKeptFindings += strFindingPart;
                            }
                        }

                        // Findings is the kept parts joined without separators, for example
                        // "<p>A<p>B". This is what GetContentForAlert receives to build the alert
                        // text.
                        Findings = strKeptFindings;
                        strContentTypeForAlert = strStoreFinal.Substring(4) + "</p>";
                        strContentTypeForAlert = "<ps>" + strContentTypeForAlert + "</ps>";

                        strItemUniqueID = strItemUniqueID.TrimStart('<').TrimEnd('>');

                        // The record header opens with <ps> and lists, in order: the folder path
                        // (with the same LEP_SYML/LEP_SYMG substitution as the subject), report
                        // time, received time, first share folder server, profile ID, subject,
                        // mailbox name and identifier. Replacing the findings' single leading <ps>
                        // with this header puts these fields in front of the de-duplicated <p>
                        // entries, under the findings' own closing </ps>.
                        string strCommonHeaderNew = string.Format("<ps><mp>{0}</mp><lmdt>{1}</lmdt><lat>{2}</lat><srv>{3}</srv><pr>{4}</pr><sub>{5}</sub><mbn>{6}</mbn><guid>{7}</guid>",
                     objMailboxFolderListWithPath.strFolderPath.Replace("<", "LEP_SYML").Replace("> ", "LEP_SYMG"), strReportDate, strReceivedTime, Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strSubject, objMailboxFolderListWithPath.strMbName, strItemUniqueID);

                        WriteErrorLog(string.Concat("Pattern Found  : ", strCommonHeaderNew));

                        // Records are separated by Environment.NewLine. The findings tag saved on
                        // the item below keeps the markup without this header.
                        strDocInfoDB = string.Concat(strDocInfoDB, strContentTypeForAlert.Replace("<ps>", strCommonHeaderNew), Environment.NewLine);
                        ItemFoundCount++;



                    }


                    // When alerts are enabled, the already-alerted flag saved by an earlier run is
                    // read first. An exception while reading it is logged with the checksum
                    // failure text and leaves the flag false.
                    if (m_bIsAlertEnabled)
                    {
                        bool bIsAlreadyAlerted = false;

                        try
                        {
                            item.TryGetProperty(PidTagIsAlreadyAlert, out bIsAlreadyAlerted);
                        }
                        catch (Exception ex)
                        {
                            strErrorReturn = ex.Message;
                            WriteErrorLog(string.Concat("Failed: TryGetProperty for Profile checksum due to: ", strErrorReturn));
                        }

                        // No alert is sent for Copied or Moved events, or when no findings remain
                        // after the length check.
                        if ((!objMailboxFolderListWithPath.strEventType.Equals("Copied", StringComparison.InvariantCultureIgnoreCase)) && (!objMailboxFolderListWithPath.strEventType.Equals("Moved", StringComparison.InvariantCultureIgnoreCase)) && (!string.IsNullOrEmpty(strContentTypeForAlert)))
                        {
                            // The alert body is built from Findings into the
                            // m_strContentTypeForAlert field that the senders read.
                            m_strContentTypeForAlert = ""; m_strContentTypeForAlert = GetContentForAlert(Findings);

                            bool bIsAlertSend = false;

                            if (!m_bIsStopAlertItemClass)
                            {
                                // objDBInfo is filled by the sender through its ref argument and
                                // stored by InsertSendAlertInformationInDB. The same instance is
                                // reused for every entry in the list.
                                ExchangeAlertInfoDB objDBInfo = new ExchangeAlertInfoDB();
                                if (!bIsAlreadyAlerted)
                                {
                                    // One alert is sent per entry of m_objListAlert.
                                    // GetStringAndUpdate prepares the shared fields for that
                                    // entry, m_bIsWithoutCred chooses the sender, and every
                                    // attempt is recorded whether or not it succeeded.
                                    // m_bIsAlertEnabled is checked before each entry, so if it
                                    // turns false during the loop, the remaining entries are
                                    // skipped.
                                    if (m_bIsWithoutCred == true)
                                    {
                                        foreach (var strAlert in m_objListAlert)
                                        {
                                            if (m_bIsAlertEnabled)
                                            {
                                                GetStringAndUpdate(strAlert);

                                                bIsAlertSend = SendWithOutCred(ref objDBInfo);
                                                InsertSendAlertInformationInDB(objDBInfo);
                                            }

                                        }
                                    }
                                    else
                                    {
                                        foreach (var strAlert in m_objListAlert)
                                        {
                                            if (m_bIsAlertEnabled)
                                            {
                                                string strOutput = "";
                                                GetStringAndUpdate(strAlert);
                                                bIsAlertSend = SendWitCredUsingSMTP(ref objDBInfo, ref strOutput);
                                                InsertSendAlertInformationInDB(objDBInfo);
                                            }

                                        }
                                    }
                                }

                                // bIsAlertSend holds only the result of the last send. For
                                // example, with two entries where the first send succeeds and the
                                // second fails, it ends false and the alerted flag is not set.
                                if (bIsAlertSend)
                                {
                                    // The alerted flag is saved by the Update call below, or
                                    // for appointments by SetPropInAppointement.
                                    item.SetExtendedProperty(PidTagIsAlreadyAlert, true);
                                }

                            }
                        }
                    }



                    // Appointments are bound afresh, and all tags are written through
                    // SetGuidInAppointement and SetPropInAppointement. This includes the
                    // identifier, the alerted flag copied from item, the findings, the reason, the
                    // folder path and m_strProfilechecksum. item itself is not updated on this
                    // path.
                    if (item.ItemClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase))
                    {

                        Appointment appointment = Appointment.Bind(service, new ItemId(item.Id.ToString()));
                        SetGuidInAppointement(appointment, PidTagGuidPropertyCustom, strItemUniqueID);
                        bool bIsAlerted;
                        if (item.TryGetProperty(PidTagIsAlreadyAlert, out bIsAlerted) && bIsAlerted)
                        {
                            appointment.SetExtendedProperty(PidTagIsAlreadyAlert, true);
                        }
                        SetPropInAppointement(appointment, PidTagItemExcExtendedProperty, PidTagComplianceExtendedProperty, PidTagEmailPath, PidTagProfileChecksum, strContentTypeForAlert, Reason, objMailboxFolderListWithPath.strFolderPath, m_strProfilechecksum);

                    }
                    else
                    {
                        // For other items, each tag is set only when its value is non-empty, each
                        // in its own try so one failure does not stop the rest. A single Update
                        // then saves them all, together with any alerted flag. An empty findings
                        // string therefore leaves an existing findings tag unchanged rather than
                        // clearing it.
                        if (strItemUniqueID.StartsWith("LAS", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                // A generated identifier is set again here, so the Update below
                                // saves it even if the save made when it was generated failed.
                                item.SetExtendedProperty(PidTagGuidPropertyCustom, strItemUniqueID);
                            }
                            catch (Exception Exp)
                            {
                                string a = Exp.Message;
                            }
                        }
                        if (!string.IsNullOrEmpty(strContentTypeForAlert))
                        {
                            try
                            {
                                // The findings tag receives the de-duplicated <ps> markup without
                                // the record header.
                                item.SetExtendedProperty(PidTagItemExcExtendedProperty, strContentTypeForAlert);
                            }
                            catch (Exception Exp)
                            {
                                string a = Exp.Message;
                            }
                        }
                        if (!string.IsNullOrEmpty(Reason))
                        {
                            try
                            {
                                // The compliance tag receives Reason as the final classification
                                // call left it.
                                item.SetExtendedProperty(PidTagComplianceExtendedProperty, Reason);
                            }
                            catch (Exception Exp)
                            {
                                string a = Exp.Message;
                            }
                        }
                        if (!string.IsNullOrEmpty(objMailboxFolderListWithPath.strFolderPath))
                        {
                            try
                            {
                                // The guard at the top of the method already requires a non-empty
                                // strFolderPath, so this tag is set whenever the earlier steps
                                // succeed, and each write is logged.
                                item.SetExtendedProperty(PidTagEmailPath, objMailboxFolderListWithPath.strFolderPath);
                                WriteErrorLog(string.Concat("Mailbox Path : ", objMailboxFolderListWithPath.strFolderPath));

                            }
                            catch (Exception Exp)
                            {
                                string a = Exp.Message;
                            }
                        }

                        if (!string.IsNullOrEmpty(m_strProfilechecksum))
                        {
                            try
                            {
                                item.SetExtendedProperty(PidTagProfileChecksum, m_strProfilechecksum);
                            }
                            catch (Exception Exp)
                            {
                                string a = Exp.Message;
                            }
                        }
                        try
                        {
                            // AlwaysOverwrite saves the pending tag changes even if the item
                            // changed on the server since it was loaded. A failure is logged, and
                            // the tags and alerted flag set above are then not stored.
                            item.Update(ConflictResolutionMode.AlwaysOverwrite);
                        }
                        catch (Exception Exp)
                        {
                            WriteErrorLog(string.Concat("Failed: Saving the item's tags due to: ", Exp.Message));
                        }

                    }




                    if (item != null)
                    {
                        item = null;
                    }


                    // The record is committed through CommitToFileSuccess with the ".exch"
                    // extension and the Name of the m_ObjProfile field, not the Objprofile
                    // parameter. Up to three attempts are made, one second apart, retrying only on
                    // IOException. Any other exception goes to the outer catch, and if all three
                    // attempts throw IOException the record is not written.
                    if (strDocInfoDB != "")
                    {
                        for (int nAtmpt = 1; nAtmpt <= 3; nAtmpt++)
                        {
                            try
                            {
                                ItemFoundCount = 0;
                                if (!string.IsNullOrEmpty(strDocInfoDB))
                                {
                                    CommitToFileSuccess(strDocInfoDB, ".exch", m_ObjProfile.Name);
                                    strDocInfoDB = string.Empty;
                                    GC.Collect();
                                    GC.WaitForPendingFinalizers();
                                    break;
                                }
                            }
                            catch (System.IO.IOException exp)
                            {
                                string exc = exp.Message;
                                Thread.Sleep(1000);
                            }
                        }
                    }

                }

                // Dispose runs here only when the try block completes; the early returns above and
                // any exception caught below skip it.
                Dispose();
            }
            catch (Exception ex)
            {
                // An exception that escapes the steps above is logged three times, as message,
                // full text and stack trace, and is not rethrown. The method therefore returns
                // normally to its caller.
                WriteErrorLog(String.Concat("GetItemsForDBForExclude" + ex.Message));

                WriteErrorLog(String.Concat("GetItemsForDBForExclude" + ex.ToString()));

                WriteErrorLog(String.Concat("GetItemsForDBForExclude" + ex.StackTrace.ToString()));
            }

        }


    }
}
