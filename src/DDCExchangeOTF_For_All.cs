/*
 * Classifies one mailbox item for sensitive content and records what it finds. GetItemsForDB binds
 * the item with a property set that includes six custom tags from one GUID-keyed set. It reads the
 * item's ID, timestamps, sender and recipients into instance fields, then builds text from the
 * body, the subject, OCR of inline pictures and each file attachment, and passes it to
 * ObjDataDiscovery.GetSensitiveInfo. When classification succeeds, the findings are de-duplicated
 * into one record, alerts go to each configured address, tags are saved with Update, and the
 * record is committed to a ".exch" file. Two calls running at once on one instance would overwrite
 * each other's fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Exchange.WebServices.Data;
using DDEngine;
using XMLManager;
using DistributionServer;
using DDCSharedFiles;
using ErrorDetail = DistributionServer.ErrorDetail;


namespace LansaZo
{
    public partial class DDCExchangeOTF : IDisposable
    {
        #region SendAlert
        /// <summary>
        /// Processes one mailbox item end to end: it loads the item, reads the body, subject and
        /// attachments, classifies the text, tags the item with its findings, sends alerts when
        /// enabled and commits a record of what was found. Every failure is either logged or
        /// swallowed, and nothing is thrown to the caller. strErrorReturn is overwritten many times
        /// along the way, so on return it holds only the most recent error message.
        /// </summary>
        private void GetItemsForDB(ExchangeService service, ItemId itemId, ExchangeEventMbList objMailboxFolderListWithPath, ref string strErrorReturn, DDEngine.DataDiscovery ObjDataDiscovery, XMLManager.Profile Objprofile)
        {
            // Alert settings are refreshed before any other work, so this item is alerted against
            // the current recipient list and flags.
            CheckIfAnyAlertInfoChangeThenUpdate();

            // Everything after the alert refresh runs inside this try. Any exception that escapes
            // an inner handler, such as a failed Appointment.Bind or a failed SetExtendedProperty
            // for the alert flag, jumps to the catch at the end. That catch writes three log lines
            // and returns, so the closing Dispose call, the tag save and the record commit are all
            // skipped for that item.
            try
            {
                // This is the switch the image and PDF branches consult to choose between a
                // temporary file on disk and the in-memory stream. It is only assigned here.
                var bWriteInDrive = false;

                // This receives the entity list from GetSensitiveInfo by ref. It is cleared before
                // each classification pass, so only the last pass's entities reach the compliance
                // tag. That tag is written only when this string is non-empty.
                var strEntities = "";

                // This call resets instance state before work begins. The same Dispose is called
                // again at the end of the successful path, so the object can be reused for the
                // next item.
                Dispose();

                // All four folder fields are required. If any of them is null or empty, the item
                // is skipped without logging.
                if (string.IsNullOrEmpty(objMailboxFolderListWithPath.strFolderName) || string.IsNullOrEmpty(objMailboxFolderListWithPath.strEventType) || string.IsNullOrEmpty(objMailboxFolderListWithPath.strFolderPath) || string.IsNullOrEmpty(objMailboxFolderListWithPath.strSkipFolderPath))
                {
                    // This return happens before strErrorReturn is cleared further down. The
                    // caller therefore gets back whatever value it passed in, not an empty string.
                    return;
                }

                // A "created" event in the inbox, outbox or drafts folder is skipped only when the
                // folder path equals the configured skip path. Other event types, and other
                // folders, are not checked against the skip path here.
                if (objMailboxFolderListWithPath.strEventType.Equals("created", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The folder names are compared case-insensitively with the invariant culture,
                    // so "Inbox", "INBOX" and "inbox" all match. Any other folder name skips the
                    // skip-path test completely.
                    if (objMailboxFolderListWithPath.strFolderName.Equals("inbox", StringComparison.InvariantCultureIgnoreCase) == true || objMailboxFolderListWithPath.strFolderName.Equals("outbox", StringComparison.InvariantCultureIgnoreCase) == true || objMailboxFolderListWithPath.strFolderName.Equals("drafts", StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        // This is whole-string equality, not a prefix test. For example, a skip
                        // path of "\Inbox" matches the folder path "\Inbox" but not "\Inbox\Sub",
                        // so items in a subfolder of the skip path are still processed here.
                        if (objMailboxFolderListWithPath.strSkipFolderPath.Equals(objMailboxFolderListWithPath.strFolderPath, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // As with the other early returns, nothing is logged and
                            // strErrorReturn keeps the caller's value.
                            return;
                        }
                    }
                }

                // Items in hidden folders are never classified or tagged.
                if (objMailboxFolderListWithPath.bIsFolderHidden == true)
                {
                    // Because this check comes after the event-type filter, a hidden folder is
                    // skipped for every event type, including copies and moves.
                    return;
                }

                // This counter is raised once when classification succeeds and again when a record
                // is built, so it can reach 2. It is set back to 0 just before the commit, and no
                // decision in this method reads it.
                int nItemCount = 0;

                // This is cleared again before the subject is read. The per-error log strings
                // further down use their own locals instead.
                string strExchLogData = string.Empty;

                // This holds the plain-text body. The OCR pass can later grow it, and it then
                // feeds every classification call along with the subject.
                string strEmailBodHeaderContent = "";
                string strEmailSubject = "";
                // This holds the body-plus-subject text used when the item has no attachments. NUL
                // and 'ÿ' characters are removed before it is classified.
                string strDecodedContent = string.Empty;

                // From here on, almost every caught failure writes its message into this ref
                // parameter. After the call, the caller sees only the last message, or an empty
                // string if nothing failed after this point.
                strErrorReturn = "";
                // m_strTagGuid must parse as a GUID. If it does not, the constructor throws and
                // the outer catch logs the failure and ends the call.
                Guid MyPropSetId = new Guid(m_strTagGuid);

                int nPageSize = 300;
                // The offset and the page size are used only to build the ItemView below.
                int nOffset = 0;

                // This view asks for nPageSize + 1 items at offset 0, which is 301 with a page
                // size of 300. The view is configured here, but no FindItems call in
                // this method uses it; the item is loaded through GetItemBindIfLoadFailed instead.
                ItemView ivCustomViewItems = new ItemView(nPageSize + 1, nOffset);
                // This subject-only set is replaced a few lines below by a larger property set
                // assigned to the same view.
                ivCustomViewItems.PropertySet = new PropertySet(ItemSchema.Subject);
                ivCustomViewItems.OrderBy.Add(ItemSchema.DateTimeReceived, SortDirection.Descending);
                // Shallow traversal limits a search with this view to the folder itself, leaving
                // out subfolders and soft-deleted items.
                ivCustomViewItems.Traversal = ItemTraversal.Shallow;

                // This key goes into the tags, the record's guid element and every error record
                // for the item. It is filled in stages: first the Internet message ID, then the
                // entry ID, and finally a generated value when both are empty.
                var strItemUniqueID = string.Empty;
                var strContentToSave = string.Empty;
                // This receives the de-duplicated findings without the "</p>" separators. It is
                // what GetContentForAlert reads when building the alert content type.
                var strContentToSaveWithOutDD = string.Empty;
               
                // This accumulates the finished record line for the item. The commit loop writes
                // it only when it is non-empty, and then clears it.
                var strItemDetailContent = string.Empty;
                var strLastModifiedTime = string.Empty;
                // This is filled in the year_month_day format from the delivery time, or from the
                // current UTC time when the delivery time cannot be read. It is passed to every
                // DumpExchError call and written into the record's lat element.
                var strEmailDeliveryTime = string.Empty;

                // GetItemBindIfLoadFailed fills this by ref. All later code dereferences it
                // without a null check, which is valid only because the method returns whenever
                // that helper reports failure.
                Microsoft.Exchange.WebServices.Data.Item objItem = null;

                // All six custom properties live in one property set identified by m_strTagGuid. A
                // property is matched by the pair of set GUID and name, so changing the GUID or
                // any of the names makes tags written earlier unreadable.
                ExtendedPropertyDefinition MapiPropDefinientionNormalTag = new ExtendedPropertyDefinition(MyPropSetId, m_strItemTagName, MapiPropertyType.String);
                // The compliance tag stores the entity string returned by GetSensitiveInfo, and
                // only when that string is non-empty.
                ExtendedPropertyDefinition MapiPropDefinientionComplianceTag = new ExtendedPropertyDefinition(MyPropSetId, m_strComplianceTagName, MapiPropertyType.String);
                // The email-path tag stores the folder path from the event, and is rewritten on
                // every successful classification.
                ExtendedPropertyDefinition MapiPropDefinientionEmailPathTag = new ExtendedPropertyDefinition(MyPropSetId, m_strEmailPathTagName, MapiPropertyType.String);
                ExtendedPropertyDefinition MapiPropDefinientionCustomTag = new ExtendedPropertyDefinition(MyPropSetId, m_strCustomTagName, MapiPropertyType.String);
                // The checksum tag is written from the instance field m_strProfilechecksum, not
                // from the value read back from the item in this method.
                ExtendedPropertyDefinition MapiPropDefinientionProfCheckSumTag = new ExtendedPropertyDefinition(MyPropSetId, m_strProfCheckSumTagName, MapiPropertyType.String);
                // This is the only Boolean tag. It is read into a bool with TryGetProperty, so an
                // item that never had it set reads as false and can be alerted on.
                ExtendedPropertyDefinition MapiPropDefinientionIsAlreadyAlert = new ExtendedPropertyDefinition(MyPropSetId, m_strIsAlreadyAlertTagName, MapiPropertyType.Boolean);

                // This list matches the one used to load the item, but keeps the IdOnly base, so a
                // search with this view would return only the ID plus these properties.
                ivCustomViewItems.PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject,
                EmailMessageSchema.From, EmailMessageSchema.ToRecipients, MapiPropDefinientionNormalTag,
                MapiPropDefinientionComplianceTag, MapiPropDefinientionProfCheckSumTag, MapiPropDefinientionEmailPathTag, PidTagInternetMessageId, MapiPropDefinientionCustomTag, MapiPropDefinientionIsAlreadyAlert, PidTagEntryId, PidTagLastModificationTime, PidTagMessageDeliveryTime);

                // This property set is the one actually used to load the item. It requests
                // first-class properties so that Body, Attachments, HasAttachments and the
                // recipient lists are available, plus the custom tags and MAPI properties listed.
                // The body is requested as plain text so the classifier receives text rather than
                // HTML.
                PropertySet _objIdAndPropertiesPropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject,
                                                        EmailMessageSchema.From, EmailMessageSchema.ToRecipients, MapiPropDefinientionNormalTag,
                                                        MapiPropDefinientionComplianceTag, MapiPropDefinientionProfCheckSumTag, MapiPropDefinientionEmailPathTag, PidTagInternetMessageId, MapiPropDefinientionCustomTag, MapiPropDefinientionIsAlreadyAlert, PidTagEntryId, PidTagLastModificationTime, PidTagMessageDeliveryTime);

                _objIdAndPropertiesPropertySet.RequestedBodyType = BodyType.Text;
                // Setting BasePropertySet after construction changes only the base. The additional
                // properties listed in the constructor stay requested alongside the first-class
                // ones.
                _objIdAndPropertiesPropertySet.BasePropertySet = BasePropertySet.FirstClassProperties;

                // This is true only when the helper both loaded the item and set objItem.
                bool bIsPropsetSuceed = false;
                // If the item cannot be loaded, the method returns at once. In that case
                // strErrorReturn carries the reason set by the helper.
                bIsPropsetSuceed = GetItemBindIfLoadFailed(service, itemId, _objIdAndPropertiesPropertySet, ref objItem, ref strErrorReturn);

                // No tag or record is written for an item that cannot be bound. The caller has to
                // rely on strErrorReturn to learn why.
                if (!bIsPropsetSuceed)
                {
                    return;
                }
                    
                

                // These identifiers and buffers are still empty at this point, so the reset
                // changes nothing on the normal path.
                strItemUniqueID = "";
                strContentToSave = "";
                strContentToSaveWithOutDD = "";


                strItemDetailContent = "";


                // This is DDEngine.ErrorDetail, not the DistributionServer alias used for the OCR
                // calls. Its bIsSuccess after the last GetSensitiveInfo call decides whether the
                // item is tagged at all. When classification runs more than once, only the last
                // call's result counts.
                DDEngine.ErrorDetail err = new DDEngine.ErrorDetail();
             

                // If the Internet message ID property is missing, the out value is null and the
                // trim throws. The catch records the message, and the ID is then read again from
                // the entry ID below.
                try
                {
                    // The Internet message ID read here, with its angle brackets trimmed, is
                    // overwritten a few lines below by the entry ID. It only remains in effect if
                    // the entry-ID lookup throws.
                    objItem.TryGetProperty(PidTagInternetMessageId, out strItemUniqueID);
                    strItemUniqueID = strItemUniqueID.TrimStart(new char[] { '<' }).TrimEnd(new char[] { '>' });
                }
                catch (Exception ex)
                {
                    // This message can be overwritten by the next failure. It is not logged here.
                    strErrorReturn = ex.Message;
                }

                // This flag is set here and checked later, before any alert is sent. It decides
                // whether items of this class are excluded from alerting.
                m_bIsStopAlertItemClass = false;
                m_bIsStopAlertItemClass = StopItemClassAlert(objItem.ItemClass);
                try
                {
                    // The ID is cleared before the entry-ID read, so a failing read leaves it
                    // empty rather than holding the Internet message ID. An empty ID sends the
                    // item down the generated-ID branch.
                    strItemUniqueID = "";
                    // The entry ID read as a string becomes the item's key in the findings record
                    // and in error records.
                    strItemUniqueID = GetExtendedProp_Byte_AsString(objItem, PidTagEntryId);
                }
                catch (Exception ex)
                {
                    // When the entry ID cannot be read, the item falls through to the generated-ID
                    // branch below, which writes a new ID onto the server item.
                    strErrorReturn = ex.Message;
                }

                // When no ID can be read, a new one is made from "LAS" plus a fresh GUID and
                // stored on the item in the custom tag. The "LAS" prefix is checked further down
                // to choose which timestamps to use and to write the tag again, so it must stay
                // exactly that value.
                if (String.IsNullOrEmpty(strItemUniqueID))
                {

                    // Monitor.Enter with the ref flag sets lockTaken only once the lock is held.
                    // The finally block then releases it only in that case, even if Bind or the
                    // helper throws.
                    bool lockTaken = false;
                    try
                    {
                        // The lock serialises ID generation and the write-back to the server
                        // across threads that share _MessageIdLock.
                        Monitor.Enter(_MessageIdLock, ref lockTaken);
                        // Guid.ToString uses the default hyphenated 36-character form, so the
                        // result is 39 characters: "LAS", then eight hex digits, a hyphen, and so
                        // on.
                        strItemUniqueID = string.Concat("LAS", Guid.NewGuid().ToString());
                        // The value always starts with "LAS", so this check passes whenever the
                        // concatenation ran.
                        if (!string.IsNullOrEmpty(strItemUniqueID))
                        {
                            // Appointments are re-bound as Appointment objects and given the ID
                            // through their own helper. Every other item class gets the property
                            // set on the loaded item and saved with AlwaysOverwrite.
                            if (objItem.ItemClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase) == true)
                            {
                                // A second server round trip binds the item as an Appointment.
                                // This call has no catch of its own, so a failure leaves through
                                // the finally, releasing the lock, and ends the whole item in the
                                // outer catch.
                                var objAppoinment = Appointment.Bind(service, new Microsoft.Exchange.WebServices.Data.ItemId(objItem.Id.ToString()));
                                SetGuidInAppointement(objAppoinment, MapiPropDefinientionCustomTag, strItemUniqueID);
                            }
                            else
                            {
                                try
                                {
                                    // A failure here is discarded. The generated ID then exists
                                    // only in this call's strItemUniqueID and is not stored on the
                                    // item.
                                    objItem.SetExtendedProperty(MapiPropDefinientionCustomTag, strItemUniqueID);
                                }
                                catch(Exception ex)
                                {
                                    // The message is read and thrown away, so this failure leaves
                                    // no trace in strErrorReturn or the logs.
                                    ex.Message.ToString();
                                }

                                try
                                {
                                    // AlwaysOverwrite saves the new tag even if the item changed
                                    // since it was bound. Any failure is swallowed, just as with
                                    // setting the property.
                                    objItem.Update(ConflictResolutionMode.AlwaysOverwrite);
                                }
                                catch (Exception ex)
                                {
                                    ex.Message.ToString();
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            // The lock is released inside the finally, so a thread waiting on
                            // _MessageIdLock is not blocked when the save fails.
                            Monitor.Exit(_MessageIdLock);
                        }
                    }
                }

                // This is the checksum that was stored on the item earlier. It is distinct from
                // m_strProfilechecksum, which is what this method writes back.
                string strProfileChecksum = "";

                try
                {
                    // When the tag is absent, TryGetProperty returns false and leaves null in the
                    // out value. The IsNullOrEmpty test below covers both null and empty.
                    objItem.TryGetProperty(MapiPropDefinientionProfCheckSumTag, out strProfileChecksum);
                }
                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;
                    // The failure is both stored in strErrorReturn and written to the error log,
                    // and processing continues.
                    WriteErrorLog(string.Concat("Failed: TryGetProperty for Profile checksum due to: ", strErrorReturn));
                }

                try
                {
                    // This is a fallback for when the typed lookup returns nothing. It scans the
                    // loaded extended properties for one named "PCHK", and the scan stops early if
                    // the worker thread is shutting down. The value read is not used again in this
                    // method.
                    if (string.IsNullOrEmpty(strProfileChecksum) && objItem.ExtendedProperties.Count > 0)
                    {
                        try
                        {
                            // Only the extended properties requested in the property set are
                            // loaded, so this scan can find only those definitions.
                            foreach (ExtendedProperty extPropertySet in objItem.ExtendedProperties)
                            {
                                // m_bIsThreadRunning is read on every pass, so clearing it from
                                // elsewhere ends the scan with the checksum still empty.
                                if (m_bIsThreadRunning == false)
                                {
                                    break;
                                }
                                var strPropName = "";
                                strPropName = extPropertySet.PropertyDefinition.Name;
                                // The name match is exact and case-sensitive, and the first match
                                // wins.
                                if (strPropName == "PCHK")
                                {
                                    strProfileChecksum = "";
                                    // Value.ToString throws if Value is null. The inner catch
                                    // below would then swallow that, leaving the checksum empty.
                                    strProfileChecksum = extPropertySet.Value.ToString();
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures inside the scan are kept local and never reach
                            // strErrorReturn or the log.
                            var strError = ex.Message;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This catch is reached only if reading ExtendedProperties or its Count throws
                    // before the inner try.
                    strErrorReturn = ex.Message;
                    WriteErrorLog(string.Concat("Failed: TryGetProperty for Profile checksum due to: ", strErrorReturn));
                }

                string strEmailPath = "";

                try
                {
                    // This reads the folder path stored on the item in an earlier pass. An absent
                    // tag gives null.
                    objItem.TryGetProperty(MapiPropDefinientionEmailPathTag, out strEmailPath);
                }
                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;
                    WriteErrorLog(string.Concat("Failed: TryGetProperty for Profile checksum due to: ", strErrorReturn));
                }

                try
                {
                    // This is the same fallback for the stored folder path, matched by the name
                    // "DDCEmailPath". The value read is not used again in this method.
                    if (string.IsNullOrEmpty(strEmailPath) && objItem.ExtendedProperties.Count > 0)
                    {
                        // This scan has no inner try, so a failure while enumerating goes straight
                        // to the catch below and is logged.
                        foreach (ExtendedProperty extPropertySet in objItem.ExtendedProperties)
                        {
                            if (m_bIsThreadRunning == false)
                            {
                                break;
                            }
                            var strPropName = "";
                            strPropName = extPropertySet.PropertyDefinition.Name;
                            // As with the checksum, this is an exact, case-sensitive name
                            // comparison, and the first match is taken.
                            if (strPropName == "DDCEmailPath")
                            {
                                strEmailPath = "";
                                // Value.ToString throws if the value is null, and the catch below
                                // logs that under the same message as the checksum read.
                                strEmailPath = extPropertySet.Value.ToString();
                                break;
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
                    // If TryGetProperty finds nothing, this out variable becomes
                    // default(DateTime). It then formats as "0001_01_01_00_00_00_AM" under an
                    // English culture.
                    DateTime dtLastModified;
                    // Items with a generated "LAS" ID use the item's LastModifiedTime. Every other
                    // item uses the MAPI last-modification property.
                    if (strItemUniqueID.StartsWith("LAS", StringComparison.OrdinalIgnoreCase))
                    {
                        // LastModifiedTime is a first-class property, so it is available through
                        // the FirstClassProperties base set without being listed.
                        dtLastModified = objItem.LastModifiedTime;
                    }
                    else
                    {
                        // The MAPI value is formatted as it is returned, with no time-zone
                        // conversion, unlike the delivery time below.
                        objItem.TryGetProperty(PidTagLastModificationTime, out dtLastModified);

                    }
                    // Timestamps are stored as year_month_day_hour_min_sec_AM/PM. For example,
                    // 2:05:09 PM on 7 March 2021 becomes "2021_03_07_14_05_09_PM". The hour is on
                    // a 24-hour clock, so the AM/PM part is redundant, and "tt" depends on the
                    // current culture.
                    strLastModifiedTime = string.Format(
                        "{0}_{1}_{2}_{3}_{4}_{5}_{6}", dtLastModified.ToString("yyyy"), dtLastModified.ToString("MM"), dtLastModified.ToString("dd"),
                        dtLastModified.ToString("HH"), dtLastModified.ToString("mm"), dtLastModified.ToString("ss"), dtLastModified.ToString("tt"));
                }
                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;
                    // If this fails, strLastModifiedTime stays empty. This method only assigns it,
                    // and the record uses the report time and delivery time instead.
                    WriteErrorLog(string.Concat("Failed: TryGetProperty for datatime due to: ", strErrorReturn));
                }

                // The delivery time defaults to the current UTC time. It stays at that value if
                // the MAPI delivery-time property is absent, because TryGetProperty leaves the out
                // value at default in that case.
                DateTime dtDeliveryTime = System.DateTime.UtcNow;

                // When true, the delivery time is formatted without converting it from UTC to the
                // service's zone.
                bool IsCorrectTime = false;
                try
                {


                    // Items with a generated "LAS" ID use LastModifiedTime as it is, and
                    // IsCorrectTime skips the time-zone conversion. Every other item takes the
                    // MAPI delivery time, which is treated as UTC and converted to the service's
                    // time zone.
                    if (strItemUniqueID.StartsWith("LAS", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // The flag is set before reading, so the conversion is skipped whether
                            // the read succeeds or falls back to UtcNow.
                            IsCorrectTime = true;
                            dtDeliveryTime = objItem.LastModifiedTime;
                        }
                        catch (Exception ex)
                        {
                            ex.Message.ToString();
                            // In this fallback the stored delivery time is the current UTC time.
                            dtDeliveryTime = System.DateTime.UtcNow;
                            IsCorrectTime = true;
                        }

                    }
                    else
                    {
                        // An out argument is always assigned, so this call replaces the UtcNow set
                        // above. When the property is missing, the value becomes default(DateTime)
                        // and is still converted in the else branch.
                        objItem.TryGetProperty(PidTagMessageDeliveryTime, out dtDeliveryTime);
                    }

                    if (IsCorrectTime)
                    {
                        // The generated-ID path formats the item's LastModifiedTime as it is
                        // returned, with no conversion.
                        strEmailDeliveryTime = string.Format(
                            "{0}_{1}_{2}_{3}_{4}_{5}_{6}",
                            dtDeliveryTime.ToString("yyyy"), dtDeliveryTime.ToString("MM"), dtDeliveryTime.ToString("dd"),
                            dtDeliveryTime.ToString("HH"), dtDeliveryTime.ToString("mm"), dtDeliveryTime.ToString("ss"), dtDeliveryTime.ToString("tt"));
                    }
                    else
                    {
                        // This throws if the service time-zone ID is not a known system zone. When
                        // it does, the catch below falls back to the current UTC time.
                        TimeZoneInfo timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(service.TimeZone.Id);
                        // For example, with a service zone of UTC+05:30 and a delivery time of
                        // 08:00 UTC, the result is 13:30, which formats as "…_13_30_00_PM". If the
                        // value's Kind is Local, ConvertTimeFromUtc throws, and the catch supplies
                        // the fallback.
                        dtDeliveryTime = System.TimeZoneInfo.ConvertTimeFromUtc(dtDeliveryTime, timeZoneInfo);
                        strEmailDeliveryTime = string.Format(
                            "{0}_{1}_{2}_{3}_{4}_{5}_{6}",
                            dtDeliveryTime.ToString("yyyy"), dtDeliveryTime.ToString("MM"), dtDeliveryTime.ToString("dd"),
                            dtDeliveryTime.ToString("HH"), dtDeliveryTime.ToString("mm"), dtDeliveryTime.ToString("ss"), dtDeliveryTime.ToString("tt"));
                    }


                }
                catch (Exception ex)
                {
                    // This records the failure but does not log it.
                    strErrorReturn = ex.Message;
                    // The fallback applies only if no delivery string was produced. A string that
                    // was already formatted before the exception is kept.
                    if (strEmailDeliveryTime == "")
                    {
                        // The fallback keeps the UTC clock time, while the normal path yields the
                        // service's local time. Records can therefore mix the two.
                        dtDeliveryTime = System.DateTime.UtcNow;
                        strEmailDeliveryTime = string.Format(
                            "{0}_{1}_{2}_{3}_{4}_{5}_{6}",
                            dtDeliveryTime.ToString("yyyy"), dtDeliveryTime.ToString("MM"), dtDeliveryTime.ToString("dd"),
                            dtDeliveryTime.ToString("HH"), dtDeliveryTime.ToString("mm"), dtDeliveryTime.ToString("ss"), dtDeliveryTime.ToString("tt"));
                    }
                }

                // These sender and recipient fields are instance state read by the alert code.
                // They are cleared first so that values from the previous item never carry over.
                m_strFromEmailaddress = "";
                m_strToRecipientEmailAddress = "";
                try
                {
                    // The cast throws for items that are not EmailMessage, such as appointments.
                    // The exception is swallowed and the sender stays empty.
                    m_strFromEmailaddress = ((EmailMessage)objItem).From.Address;
                }
                catch (Exception ex)
                {
                    // An item that is not an EmailMessage, or has no From, leaves the sender
                    // empty. The alert code then works with an empty sender.
                    ex.Message.ToString();
                }

                try
                {
                    // The same cast is used for each recipient list. For a non-email item the cast
                    // throws before the loop, so the list stays empty and no trailing comma needs
                    // trimming.
                    EmailAddress[] emailAddress = ((EmailMessage)objItem).ToRecipients.ToArray();
                    int noOfIteration = emailAddress.Count();
                    string strEmailAddress = "";

                    // Each address is followed by a comma. For example, two recipients "a" and "b"
                    // give "a,b,", and the trim below turns this into "a,b".
                    for (int iCount = 0; iCount < noOfIteration; iCount++)
                    {
                        strEmailAddress = emailAddress[iCount].Address;
                        // string.Concat treats a null Address as empty, so a recipient without an
                        // address still adds a bare comma. For example, null then "b" gives ",b,",
                        // which is later trimmed to ",b".
                        m_strToRecipientEmailAddress = string.Concat(m_strToRecipientEmailAddress, strEmailAddress, ",");
                    }
                }
                catch (Exception ex)
                {
                    // If an exception occurs mid-loop, the addresses already joined are kept with
                    // their trailing comma, and the trim below still applies.
                    ex.Message.ToString();
                }

                if (!string.IsNullOrEmpty(m_strToRecipientEmailAddress))
                {
                    // Remove drops exactly one character, the final comma. This runs only when the
                    // string is non-empty, so Length - 1 is never negative.
                    m_strToRecipientEmailAddress = m_strToRecipientEmailAddress.Remove(m_strToRecipientEmailAddress.Length - 1);
                }

                // The CC list is built the same way as the To list. It is cleared first so that
                // one item's list never leaks into the next.
                m_strCCRecipientEmailAddress = "";

                try
                {
                    EmailAddress[] emailAddress = ((EmailMessage)objItem).CcRecipients.ToArray();
                    int noOfIteration = emailAddress.Count();
                    string strEmailAddress = "";
                    for (int iCount = 0; iCount < noOfIteration; iCount++)
                    {
                        strEmailAddress = emailAddress[iCount].Address;
                        // As with the To list, each address is followed by a comma, and null
                        // addresses yield an empty slot.
                        m_strCCRecipientEmailAddress = string.Concat(m_strCCRecipientEmailAddress, strEmailAddress, ",");
                    }
                }
                catch (Exception ex)
                {
                    ex.Message.ToString();
                }

                if (!string.IsNullOrEmpty(m_strCCRecipientEmailAddress))
                {
                    // The single trailing comma is removed, as for the To list. For example,
                    // "c,d," becomes "c,d".
                    m_strCCRecipientEmailAddress = m_strCCRecipientEmailAddress.Remove(m_strCCRecipientEmailAddress.Length - 1);
                }


                // The BCC list is read only from the item as bound. Whether it is populated
                // depends on what the server returns for that item.
                m_strBCCRecipientEmailAddress = "";

                try
                {
                    EmailAddress[] emailAddress = ((EmailMessage)objItem).BccRecipients.ToArray();
                    int noOfIteration = emailAddress.Count();
                    string strEmailAddress = "";
                    for (int iCount = 0; iCount < noOfIteration; iCount++)
                    {
                        strEmailAddress = emailAddress[iCount].Address;
                        m_strBCCRecipientEmailAddress = string.Concat(m_strBCCRecipientEmailAddress, strEmailAddress, ",");
                    }
                }
                catch (Exception ex)
                {
                    ex.Message.ToString();
                }

                if (!string.IsNullOrEmpty(m_strBCCRecipientEmailAddress))
                {
                    // The trailing comma is trimmed once here, as for the other lists.
                    m_strBCCRecipientEmailAddress = m_strBCCRecipientEmailAddress.Remove(m_strBCCRecipientEmailAddress.Length - 1);
                }

                // This sent time is used only by the alert code. It is cleared so an unreadable
                // value falls back to the delivery time below.
                m_strEmailSentAtForAlert = "";
                try
                {
                    // DateTime.ToString with no format uses the current culture's general pattern,
                    // so this string's layout differs from the fallback and from one machine to
                    // another.
                    m_strEmailSentAtForAlert = objItem.DateTimeSent.ToString();
                }
                catch (Exception ex)
                {
                    // A failure here is recorded, but the alert time is still filled by the
                    // fallback below.
                    strErrorReturn = ex.Message;
                }

                // The fallback is formatted from the delivery time as dd-MM-yyyy-HH:mm:ss:tt,
                // unlike the underscore format used for the stored timestamps. dtSentTime is
                // computed but not used in the formatting.
                if (string.IsNullOrEmpty(m_strEmailSentAtForAlert))
                {
                    DateTime dtSentTime = System.DateTime.UtcNow;
                    // For example, a delivery time of 14:05:09 on 7 March 2021 gives
                    // "07-03-2021-14:05:09:PM".
                    m_strEmailSentAtForAlert = string.Format(
                        "{0}-{1}-{2}-{3}:{4}:{5}:{6}",
                        dtDeliveryTime.ToString("dd"), dtDeliveryTime.ToString("MM"), dtDeliveryTime.ToString("yyyy"),
                        dtDeliveryTime.ToString("HH"), dtDeliveryTime.ToString("mm"), dtDeliveryTime.ToString("ss"), dtDeliveryTime.ToString("tt"));

                }


                strExchLogData = "";

                // The subject is cleared so that a failed read leaves it empty, and the
                // classification text then ends with a lone space.
                strEmailSubject = "";

                try
                {
                    // The subject is used in records, so '<' and "> " are replaced with
                    // placeholder tokens to keep them from breaking the tag markup. Only "> " is
                    // replaced, with its trailing space, and a bare '>' is left alone. The raw
                    // subject is kept separately for alert e-mails.
                    strEmailSubject = objItem.Subject.TrimStart(new char[] { '<' }).TrimEnd(new char[] { '>' });
                    strEmailSubject = strEmailSubject.Replace("<", "IXDELOR_SYML").Replace("> ", "IXDELOR_SYMG");
                    // The raw subject, with its angle brackets, is kept only for alert mail. The
                    // escaped version goes into records and error dumps.
                    m_strSubjectForSendAlertOnly = objItem.Subject;
                }
                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;
                }

                // This flag picks the classification path. If reading HasAttachments throws, it
                // stays false, and only the body and subject are classified.
                bool bIsAttachment = false;

                try
                {
                    // HasAttachments is a first-class property loaded with the item. Attachments
                    // are enumerated later from the same loaded object.
                    bIsAttachment = objItem.HasAttachments;
                }
                catch (Exception ex)
                {
                    strErrorReturn = ex.Message;
                }

                //Attachment List
                List<InLineAttachment> listInLineAttachment = GetAttachmentsFromEmail(service, itemId);


                strEmailBodHeaderContent = "";
                strDecodedContent = "";
                try
                {
                    // With RequestedBodyType set to Text, Body.ToString returns plain text. A
                    // failure leaves an empty body, which is logged and then classified as empty.
                    strEmailBodHeaderContent = objItem.Body.ToString();
                }
                catch (System.Exception ex)
                {
                    strErrorReturn = ex.Message;

                    WriteErrorLog(string.Concat("Failed: Reading item body due to: ", strErrorReturn));
                }

                // The OCR text of each inline picture is added to the body text. Each pass puts a
                // newline before the whole accumulated body, so the result gains one leading
                // newline per picture.
                if (listInLineAttachment.Count > 0 && m_bOCREnable)
                {
                    // Only entries flagged bIsInLinePic are sent to OCR. The rest of the list
                    // returned by GetAttachmentsFromEmail is ignored here.
                    foreach (var objInLineAttachment in listInLineAttachment)
                    {
                        if (objInLineAttachment.bIsInLinePic == true)
                        {
                            if (m_bIsThreadRunning == false)
                            {
                                break;
                            }

                            // A fresh DistributionServer ErrorDetail is created for each picture,
                            // so one picture's failure does not affect the next picture's report.
                            var err1 = new ErrorDetail();

                            try
                            {
                                strEmailBodHeaderContent = string.Concat(Environment.NewLine, strEmailBodHeaderContent, Environment.NewLine, ObjOCR.OCRTesseract(objInLineAttachment.strFilePath, ref err1));

                                // A report is written only when OCR failed and gave a message. A
                                // failure with an empty message is treated as success.
                                if (err1.bIsSuccess == false && !string.IsNullOrEmpty(err1.strErrorMessage))
                                {
                                    var strErrLog = "";
                                    // string.Concat with one argument returns it unchanged, so
                                    // this is just the quoted file name, for example 'Inline
                                    // picture "img1.png"'.
                                    strErrLog = string.Concat("Inline picture \"" + objInLineAttachment.strFileName + "\"");
                                    var strExchLogData1 = "";
                                    // This substring check maps archive read errors to a "can not
                                    // be processed" message. Every other OCR error is reported as
                                    // a partial classification failure.
                                    if (err1.strErrorMessage.Contains("End of Central Directory"))
                                    {
                                        strExchLogData1 = string.Concat(strErrLog, " can not be processed.");
                                    }
                                    else
                                    {
                                        strExchLogData1 = string.Concat(strErrLog, " classification partially failed as it contains unsupported images.");
                                    }
                                    
                                    WriteErrorLog(strExchLogData1);
                                    // If Sharefolders is empty, indexing [0] throws. The bare
                                    // catch around this block swallows that, so the picture's
                                    // failure then goes unrecorded.
                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                    try
                                    {
                                        // The temporary picture file is deleted only when OCR
                                        // reports an error. On success, this method leaves the
                                        // file in place.
                                        if (System.IO.File.Exists(objInLineAttachment.strFilePath))
                                        {
                                            System.IO.File.Delete(objInLineAttachment.strFilePath);
                                        }
                                    }
                                    catch (IOException ex)
                                    { }
                                }

                            }
                            catch { }

                        }
                    }
                }

                // For items without attachments, the classifier sees only the body and subject.
                // NUL and 'ÿ' characters are stripped first.
                if (bIsAttachment == false)
                {
                    // The body and subject are joined with one space. For example, the body
                    // "Hello" and the subject "Plan" give "Hello Plan".
                    strDecodedContent = strEmailBodHeaderContent + " " + strEmailSubject;

                    // Clearing this ensures the compliance tag gets only this pass's entities.
                    strEntities = "";
                    // NUL characters are removed so that C-style string handling inside the
                    // classifier cannot cut the text short.
                    strDecodedContent = strDecodedContent.Replace("\0", "");
                    strDecodedContent = strDecodedContent.Replace("ÿ", "");
                    // GetSensitiveInfo fills err, strEntities and strContentToSave by ref.
                    // err.bIsSuccess after this call decides whether anything is written back.
                    ObjDataDiscovery.GetSensitiveInfo(strDecodedContent, ref err, ref strEntities, ref strContentToSave);
                }


                //Read Attachment

                if (bIsAttachment == true)
                {
                    try
                    {
                        // Attachments was loaded with the first-class properties. Count is the
                        // LINQ extension over the collection.
                        var listAttachment = objItem.Attachments;
                        int nCntAtt = listAttachment.Count();
                        // The match is ordinal and case-sensitive, so a notice with different
                        // wording or casing is not treated specially.
                        string strOnedrive = @"shared a OneDrive for Business file with you";
                        // This handles a share notice with no real attachments, where
                        // HasAttachments is true but the collection is empty. The body and subject
                        // are classified directly.
                        if (strEmailBodHeaderContent.Contains(strOnedrive) && nCntAtt == 0)
                        {
                            strDecodedContent = "";
                            strDecodedContent = strEmailBodHeaderContent + " " + strEmailSubject;
                            strDecodedContent = strDecodedContent.Replace("\0", "");
                            strDecodedContent = strDecodedContent.Replace("ÿ", "");
                            // This pass fills strContentToSave, and the final pass after the loop
                            // adds to it. The later pass overwrites strEntities.
                            ObjDataDiscovery.GetSensitiveInfo(strDecodedContent, ref err, ref strEntities, ref strContentToSave);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures in this check are discarded, and processing moves on to the
                        // attachment loop.
                        ex.Message.ToString();
                    }
                    FileAttachment objFileAttachment = null;
                    string sAttachmentContent = "";
                    // This gathers the text of every file attachment, each followed by one space.
                    // It is classified once, after the loop.
                    string strAttachmentItems = "";

                    // Each file attachment is turned into text and appended to strAttachmentItems.
                    // Item attachments, meaning embedded messages, are not read here and are only
                    // covered by the final body-and-subject pass.
                    foreach (var objAttachedItem in objItem.Attachments)
                    {
                        // Clearing m_bIsThreadRunning stops the loop. The text gathered so far is
                        // still classified afterwards.
                        if (m_bIsThreadRunning == false)
                        {
                            break;
                        }
                        if (objAttachedItem is FileAttachment)
                        {
                            if (m_bIsThreadRunning == false)
                            {
                                break;
                            }

                            objFileAttachment = objAttachedItem as FileAttachment;
                            // GetStreamIfLoadFailed fills this stream by ref. The readers below
                            // use either this stream or the byte copy taken from it.
                            MemoryStream objMemoryStream = new MemoryStream();
                            // strErrorReturn is passed by ref, so a load failure replaces any
                            // earlier message. The skip below also needs that message to be
                            // non-empty.
                            bool bIsSuccess = GetStreamIfLoadFailed(objFileAttachment, ref objMemoryStream, ref strErrorReturn);

                            // An attachment that fails to load is logged and skipped, and the
                            // remaining attachments are still processed.
                            if (!bIsSuccess && !string.IsNullOrEmpty(strErrorReturn))
                            {
                                var strErrorLog = "";
                                // This specific truncated-XML message is reported with fixed
                                // wording. Any other message is included as it is.
                                if (strErrorReturn.Contains("Unexpected end of file has occurred. The following elements are not closed: "))
                                {
                                    strErrorLog = "Failed: Error occured while loading file attachment.";
                                }
                                else
                                {
                                    strErrorLog = "Failed: File Attachment load due to :" + strErrorReturn;
                                }
                                // The error dump uses the escaped subject and the current local
                                // time. It uses "low" for every attachment failure.
                                DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strErrorLog, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                WriteErrorLog(strErrorLog);
                                // Only this attachment is skipped. The attachments after it are
                                // still read, and the item is still classified.
                                continue;
                            }

                            // Attachments without an extension are skipped, because the reader is
                            // chosen only by extension.
                            if (objFileAttachment.Name.LastIndexOf('.') == -1)
                            {
                                // GC.Collect runs before each skip of an attachment that has no
                                // extension.
                                GC.Collect();
                                continue;
                            }
                            else
                            {

                                // The full attachment name is kept for the error messages. The
                                // extension is derived separately below.
                                var strAttachmentName = "";
                                strAttachmentName = objFileAttachment.Name;
                                var strAFileExtentions = "";
                                // The extension is taken from the last dot and lower-cased. For
                                // example, "Report.Final.DOCX" becomes ".docx". Because the value
                                // is always lower-case, the upper-case entries in the list below
                                // match through its case-insensitive check, and the exact ==
                                // branches use lower-case literals.
                                strAFileExtentions = objFileAttachment.Name.Substring(objFileAttachment.Name.LastIndexOf('.')).ToLower();
                                // This is never empty, because the substring starts at a dot. A
                                // name ending in a dot, such as "file.", gives "." and takes the
                                // IFilter path.
                                if (!string.IsNullOrEmpty(strAFileExtentions))
                                {

                                    // Extensions in this list go to a reader chosen by type.
                                    // Anything else goes to the IFilter path in the outer else
                                    // branch.
                                    if (string.Compare(strAFileExtentions, @".rtf", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".docx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".xlsm", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".ods", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".log", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".pptx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".doc", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".pptm", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".mht", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".xlsx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".csv", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".xml", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".dat", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".odt", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".txt", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".xls", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".odp", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".docm", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".css", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".ini", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".inf", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".cxx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".sln", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".udt", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".user", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".vbproj", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".vspscc", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".vsscc", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".vssscc", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".xsl", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".ascx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".asm", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".asp", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".aspx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".bas", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".bat", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".c", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".cls", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".cmd", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".cpp", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".cs", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".csproj", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".def", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".dic", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".docm", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".dot", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".h", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".hhc", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".hpp", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".hta", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".htm", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".htt", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".htw", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".htx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".hxx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".ics", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".idl", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".inc", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".inl", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".jav", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".java", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".js", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".lst", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".inl", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".mhtml", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".one", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".pl", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".pot", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".pps", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".pptm", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".reg", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".resx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".viw", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".vsx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".vtx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".wri", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".wtx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".xlb", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".xlc", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".xlsm", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".xslt", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".dif", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".ots", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".ott", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".pages", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".sdc", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".sdw", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".slk", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".stc", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".stw", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".sxc", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".sxw", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".vor", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".wpd", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".wps", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".tex", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".wks", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".vor", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".rgs", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".scc", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".shtm", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".shtml", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".vdx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".rc", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".udl", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".vbs", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".xlsb", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".usr", StringComparison.OrdinalIgnoreCase) == 0

                                        || string.Compare(strAFileExtentions, @".png", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".jpg", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".tif", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".ico", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".pcx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".wmf", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".jpc", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".pnm", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".mng", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".raw", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".bmp", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".gif", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".wbmp", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".jp2", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".ggx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".ras", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".ska", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".psd", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".tga", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".pdf", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".jpeg", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".tiff", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".pgx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".WEBP", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".HEIF", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".SVG", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".AI", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".EPS", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".jpe", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".jif", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".FPix", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".FPX", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".PICT", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".PCT", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".PNTG", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".QTIF", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".SGI", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".TGA", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".TPIC", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".WMF", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".WMZ", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".DDS", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".apng", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".cur", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".jfif", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".jfi", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".webp", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".arw", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".cr2", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".nrw", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".k25", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".dib", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".heif", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".heic", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".ind", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".indd", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".indt", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".j2k", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".jpf", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".jpx", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".jpm", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".mj2", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".svg", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".svgz", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".ai", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".eps", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".EMF", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".EMZ", StringComparison.OrdinalIgnoreCase) == 0
                                        || string.Compare(strAFileExtentions, @".html", StringComparison.OrdinalIgnoreCase) == 0
                                        )
                                    {
                                        // This byte copy feeds the parsers, the PDF byte reader
                                        // and the UTF-8 decoders. The OCR image extractors and
                                        // WriteFileInDrive take objMemoryStream instead.
                                        byte[] bStreamAsFile = null;
                                        // Disposing a StreamReader also closes the stream it
                                        // wraps. The finally below therefore closes
                                        // objMemoryStream after each attachment.
                                        StreamReader reader = new StreamReader(objMemoryStream);

                                        try
                                        {
                                            // ToArray ignores Position. The seek matters for the
                                            // readers that take objMemoryStream directly, so that
                                            // they start at the first byte.
                                            objMemoryStream.Seek(0, SeekOrigin.Begin);
                                            // ToArray copies only the attachment's bytes, not the
                                            // unused tail of the stream's buffer.
                                            bStreamAsFile = objMemoryStream.ToArray();

                                            if (bStreamAsFile == null)
                                                continue;


                                            // The text is reset for each attachment. A branch that
                                            // extracts nothing therefore adds only a space to
                                            // strAttachmentItems.
                                            sAttachmentContent = "";

                                            // The extension was lower-cased above, so these exact
                                            // comparisons match regardless of the original casing.
                                            if (strAFileExtentions == ".docx" || strAFileExtentions == ".docm")
                                            {
                                                var bIsERrorHappen = false;
                                                var bIsOCRErro = false;
                                                // The error is cleared so that the check after
                                                // parsing sees only this attachment's parse error,
                                                // not one left over from an earlier step.
                                                strErrorReturn = "";
                                                // The parser reads its own copy of the bytes,
                                                // leaving objMemoryStream at its start for the image
                                                // extractor below.
                                                var objReadMemoryStream = new MemoryStream(bStreamAsFile);
                                                try
                                                {

                                                    if (strAFileExtentions == ".docx")
                                                    {
                                                        string partname = "word/document.xml";
                                                        strErrorReturn = "";
                                                        // The parser is given the main document part name
                                                        // and returns the extracted text. Any failure comes
                                                        // back through strErrorReturn.
                                                        sAttachmentContent = ParseDataForMsDocx(objReadMemoryStream, "", partname, ref strErrorReturn);
                                                    }

                                                    if (strAFileExtentions == ".docm")
                                                    {
                                                        string partnameOfDocm = "word/document.xml";
                                                        strErrorReturn = "";
                                                        sAttachmentContent = ParseDataForMsDocx(objReadMemoryStream, "", partnameOfDocm, ref strErrorReturn);
                                                    }


                                                    if (m_bOCREnable)
                                                    {
                                                        // The images are taken from the original stream, and
                                                        // each one's OCR text is appended on its own line
                                                        // after the parsed text.
                                                        List<Stream> listStreamget = ObjOCR.GetImageFromWords(objMemoryStream);
                                                        // One ErrorDetail is reused for every image, and the
                                                        // OCR flag stays true once any image reports
                                                        // failure.
                                                        ErrorDetail err1 = new ErrorDetail();
                                                        foreach (var objimgMem in listStreamget)
                                                        {
                                                            if (m_bIsThreadRunning == false)
                                                            {
                                                                break;
                                                            }
                                                            try
                                                            {
                                                                sAttachmentContent = string.Concat(sAttachmentContent, Environment.NewLine, ObjOCR.OCRTesseract(objimgMem, ref err1));
                                                                if (err1.bIsSuccess == false)
                                                                {
                                                                    // Here any failed image counts, even one with an
                                                                    // empty message. The pptx and OpenDocument branches
                                                                    // also require a message.
                                                                    bIsOCRErro = true;
                                                                }
                                                            }
                                                            catch
                                                            {
                                                            }
                                                        }
                                                    }
                                                    // The stream is disposed here and again in the
                                                    // finally. MemoryStream allows repeated Dispose
                                                    // calls.
                                                    objReadMemoryStream.Dispose();
                                                    // Only the parser writes strErrorReturn in this
                                                    // branch, so OCR problems are never reported as a
                                                    // fatal parse error.
                                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                                    {
                                                        bIsERrorHappen = true;
                                                    }
                                                }
                                                finally
                                                {
                                                    if (objReadMemoryStream != null)
                                                    {
                                                        objReadMemoryStream.Dispose();
                                                    }
                                                }
                                                // Only one record is written per attachment. A parse
                                                // failure is reported as fatal, and an OCR failure
                                                // is reported as partial.
                                                if (bIsERrorHappen)
                                                {
                                                    var strErrLog = "";
                                                    // For example, this gives "Attachment Name :
                                                    // report.docx". The fatal message below then reads
                                                    // "Failed : Attachment Name : report.docx due to
                                                    // error : File can not be processed".
                                                    strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                    var strExchLogData1 = "";
                                                    strExchLogData1 = string.Concat("Failed : ", strErrLog, " due to error : File can not be processed");
                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                }
                                                else if (bIsOCRErro)
                                                {
                                                    var strErrLog = "";
                                                    strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                    var strExchLogData1 = "";
                                                    strExchLogData1 = string.Concat(strErrLog, " classification partially failed as it contains unsupported images.");
                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                }
                                            }
                                            else if (strAFileExtentions == ".bmp"
                                                || strAFileExtentions == ".png"
                                                || strAFileExtentions == ".jpg"
                                                || strAFileExtentions == ".tif"
                                                || strAFileExtentions == ".ico"
                                                || strAFileExtentions == ".pcx"
                                                || strAFileExtentions == ".wmf"
                                                || strAFileExtentions == ".jpc"
                                                || strAFileExtentions == ".pnm"
                                                || strAFileExtentions == ".mng"
                                                || strAFileExtentions == ".raw"
                                                || strAFileExtentions == ".bmp"
                                                || strAFileExtentions == ".gif"
                                                || strAFileExtentions == ".wbmp"
                                                || strAFileExtentions == ".jp2"
                                                || strAFileExtentions == ".ggx"
                                                || strAFileExtentions == ".ras"
                                                || strAFileExtentions == ".ska"
                                                || strAFileExtentions == ".jpeg"
                                                || strAFileExtentions == ".tiff"
                                                || strAFileExtentions == ".psd"
                                                || strAFileExtentions == ".pgx"
                                                || strAFileExtentions == ".webp"
                                                || strAFileExtentions == ".heif"
                                                || strAFileExtentions == ".svg"
                                                || strAFileExtentions == ".ai"
                                                || strAFileExtentions == ".eps"
                                                || strAFileExtentions == ".jpe"
                                                || strAFileExtentions == ".fpix"
                                                || strAFileExtentions == ".fpx"
                                                || strAFileExtentions == ".pict"
                                                || strAFileExtentions == ".pct"
                                                || strAFileExtentions == ".pntg"
                                                || strAFileExtentions == ".qtif"
                                                || strAFileExtentions == ".sgi"
                                                || strAFileExtentions == ".tga"
                                                || strAFileExtentions == ".tpic"
                                                || strAFileExtentions == ".wmf"
                                                || strAFileExtentions == ".wmz"
                                                || strAFileExtentions == ".dds"
                                                || strAFileExtentions == ".apng"
                                                || strAFileExtentions == ".cur"
                                                || strAFileExtentions == ".jfif"
                                                || strAFileExtentions == ".jfi"
                                                || strAFileExtentions == ".webp"
                                                || strAFileExtentions == ".arw"
                                                || strAFileExtentions == ".cr2"
                                                || strAFileExtentions == ".nrw"
                                                || strAFileExtentions == ".k25"
                                                || strAFileExtentions == ".dib"
                                                || strAFileExtentions == ".heif"
                                                || strAFileExtentions == ".heic"
                                                || strAFileExtentions == ".ind"
                                                || strAFileExtentions == ".indd"
                                                || strAFileExtentions == ".indt"
                                                || strAFileExtentions == ".j2k"
                                                || strAFileExtentions == ".jpf"
                                                || strAFileExtentions == ".jpx"
                                                || strAFileExtentions == ".jpm"
                                                || strAFileExtentions == ".mj2"
                                                || strAFileExtentions == ".svg"
                                                || strAFileExtentions == ".svgz"
                                                || strAFileExtentions == ".eps"
                                                || strAFileExtentions == ".emf"
                                                || strAFileExtentions == ".emz"
                                                || strAFileExtentions == ".ai"
                                                || strAFileExtentions == ".jif"
                                                || strAFileExtentions == ".tga"
                                                )
                                            {
                                                // A fresh error object is used for each image
                                                // attachment, so its message reflects only this
                                                // attachment.
                                                ErrorDetail errImageOCR = new ErrorDetail();

                                                // With OCR disabled, an image attachment adds no
                                                // text, only the separating space.
                                                if (m_bOCREnable)
                                                {
                                                    // bWriteInDrive is false throughout this method, so
                                                    // the in-memory OCR branch is the one that runs.
                                                    if (bWriteInDrive == true)
                                                    {

                                                        var strFilePath = WriteFileInDrive(objMemoryStream, m_FilePathWriteInDrive, strAttachmentName);

                                                        sAttachmentContent = ObjOCR.OCRTesseract(strFilePath, ref errImageOCR);

                                                        try
                                                        {
                                                            if (System.IO.File.Exists(strFilePath))
                                                            {
                                                                System.IO.File.Delete(strFilePath);
                                                            }
                                                        }
                                                        catch (IOException ex)
                                                        { }
                                                    }
                                                    else
                                                    {
                                                        // OCR reads the stream from the position set by the
                                                        // seek above.
                                                        sAttachmentContent = ObjOCR.OCRTesseract(objMemoryStream, ref errImageOCR);
                                                    }
                                                }

                                                // Any OCR message is reported, whatever bIsSuccess
                                                // says. With OCR disabled the message stays empty,
                                                // so nothing is logged.
                                                if (!string.IsNullOrEmpty(errImageOCR.strErrorMessage))
                                                {
                                                    var strErrLog = "";
                                                    strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                    var strExchLogData1 = "";
                                                    if (errImageOCR.strErrorMessage.Contains("End of Central Directory"))
                                                    {
                                                        // An archive read error gets a short message. Every
                                                        // other error carries the OCR message text.
                                                        strExchLogData1 = string.Concat(strErrLog, " can not be processed.");
                                                    }
                                                    else
                                                    {
                                                        strExchLogData1 = string.Concat("Failed : ", strErrLog, " due to error : ", errImageOCR.strErrorMessage);
                                                    }

                                                    WriteErrorLog(strExchLogData1);

                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                }

                                            }

                                            else if (strAFileExtentions == ".pdf")
                                            {
                                                var bIsERrorHappen = false;
                                                var bIsOCRErro = false;
                                                // The PDF reader below takes bStreamAsFile directly,
                                                // and this stream is only disposed in the finally.
                                                var objReadMemoryStream = new MemoryStream(bStreamAsFile);
                                                try
                                                {

                                                    // PDF errors go to this local, not to
                                                    // strErrorReturn, so a PDF failure never changes
                                                    // what the caller sees.
                                                    var strErroerReturned = "";
                                                    var errPdfOCR = new ErrorDetail();
                                                    if (bWriteInDrive == true)
                                                    {
                                                        var strFilePath = WriteFileInDrive(objMemoryStream, m_FilePathWriteInDrive, strAttachmentName);
                                                        ObjDDCRead.GetTextFromPDF(strFilePath, ref sAttachmentContent, ref strErroerReturned, m_bIsThreadRunning);
                                                        try
                                                        {
                                                            if (System.IO.File.Exists(strFilePath))
                                                            {
                                                                System.IO.File.Delete(strFilePath);
                                                            }

                                                        }
                                                        catch (IOException ex)
                                                        { }
                                                    }
                                                    else
                                                    {
                                                        // m_bIsThreadRunning is passed by value, so the
                                                        // reader gets a snapshot and does not see a stop
                                                        // requested after this call starts.
                                                        ObjDDCRead.GetTextFromPDF(bStreamAsFile, ref sAttachmentContent, ref strErroerReturned, m_bIsThreadRunning);
                                                    }

                                                    if (m_bOCREnable)
                                                    {

                                                        // Page images come from the original stream, and
                                                        // their OCR text is appended after the extracted PDF
                                                        // text.
                                                        List<Stream> listStreamget = ObjOCR.GetImageFromPDF(objMemoryStream);
                                                        foreach (var objimgMem in listStreamget)
                                                        {
                                                            if (m_bIsThreadRunning == false)
                                                            {
                                                                break;

                                                            }
                                                            try
                                                            {
                                                                sAttachmentContent = string.Concat(sAttachmentContent, Environment.NewLine, ObjOCR.OCRTesseract(objimgMem, ref errPdfOCR));
                                                                if (errPdfOCR.bIsSuccess == false)
                                                                {
                                                                    bIsOCRErro = true;
                                                                }
                                                            }
                                                            catch
                                                            {
                                                            }
                                                        }
                                                    }

                                                    // Only the text reader's error makes the failure
                                                    // fatal. OCR failures are reported separately as
                                                    // partial.
                                                    if (!string.IsNullOrEmpty(strErroerReturned))
                                                    {
                                                        bIsERrorHappen = true;
                                                    }
                                                }
                                                finally
                                                {
                                                    if (objReadMemoryStream != null)
                                                    {
                                                        objReadMemoryStream.Dispose();
                                                    }
                                                }
                                                if (bIsERrorHappen)
                                                {
                                                    var strErrLog = "";
                                                    strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                    var strExchLogData1 = "";
                                                    strExchLogData1 = string.Concat("Failed : ", strErrLog, " due to error : File can not be processed");
                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                }
                                                else if (bIsOCRErro)
                                                {
                                                    var strErrLog = "";
                                                    strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                    var strExchLogData1 = "";
                                                    strExchLogData1 = string.Concat(strErrLog, " classification partially failed as it contains unsupported images.");
                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                }

                                            }

                                            else if (strAFileExtentions == ".xlsx"
                                                || strAFileExtentions == ".xlsm"
                                                )
                                            {
                                                var bIsERrorHappen = false;
                                                var bIsOCRErro = false;
                                                // The error is cleared so that only this workbook's
                                                // parse error decides the fatal report.
                                                strErrorReturn = "";
                                                var objExcelMemoryStream = new MemoryStream(bStreamAsFile);
                                                try
                                                {
                                                    if (strAFileExtentions == ".xlsx")
                                                    {
                                                        // The parser is given the shared-strings part of the
                                                        // workbook package.
                                                        string partnameOfExcel = "xl/sharedStrings.xml";
                                                        strErrorReturn = "";
                                                        sAttachmentContent = ParseDataForExcel(objExcelMemoryStream, "", partnameOfExcel, ref strErrorReturn);

                                                    }

                                                    if (strAFileExtentions == ".xlsm")
                                                    {
                                                        string partnameOfxlsm = "xl/sharedStrings.xml";
                                                        strErrorReturn = "";
                                                        sAttachmentContent = ParseDataForExcel(objExcelMemoryStream, "", partnameOfxlsm, ref strErrorReturn);
                                                    }

                                                    if (m_bOCREnable)
                                                    {
                                                        // Images embedded in cells are pulled from the
                                                        // original stream and sent to OCR one at a time.
                                                        List<Stream> listStreamget = ObjOCR.GetImageFromCells(objMemoryStream);
                                                        ErrorDetail err1 = new ErrorDetail();
                                                        foreach (var objimgMem in listStreamget)
                                                        {
                                                            if (m_bIsThreadRunning == false)
                                                            {
                                                                break;
                                                            }
                                                            try
                                                            {
                                                                sAttachmentContent = string.Concat(sAttachmentContent, Environment.NewLine, ObjOCR.OCRTesseract(objimgMem, ref err1));
                                                                // As in the docx and PDF branches, any failed image
                                                                // counts here, even one with no message.
                                                                if (err1.bIsSuccess == false)
                                                                {
                                                                    bIsOCRErro = true;
                                                                }
                                                            }
                                                            catch
                                                            {
                                                            }
                                                        }
                                                    }
                                                    // This is disposed here and again in the finally,
                                                    // and the repeated call does nothing.
                                                    objExcelMemoryStream.Dispose();
                                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                                    {
                                                        bIsERrorHappen = true;
                                                    }
                                                }
                                                finally
                                                {
                                                    if (objExcelMemoryStream != null)
                                                    {
                                                        objExcelMemoryStream.Dispose();
                                                    }
                                                }
                                                if (bIsERrorHappen)
                                                {
                                                    var strErrLog = "";
                                                    strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                    var strExchLogData1 = "";
                                                    strExchLogData1 = string.Concat("Failed : ", strErrLog, " due to error : File can not be processed");
                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                }
                                                else if (bIsOCRErro)
                                                {
                                                    var strErrLog = "";
                                                    strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                    var strExchLogData1 = "";
                                                    strExchLogData1 = string.Concat(strErrLog, " classification partially failed as it contains unsupported images.");
                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                }


                                            }

                                            else if (strAFileExtentions == ".pptx"
                                                || strAFileExtentions == ".pptm"
                                                )
                                            {
                                                // In this branch the error reports are written
                                                // inside the try, before the stream is disposed in
                                                // the finally.
                                                var objPowerPointMemoryStream = new MemoryStream(bStreamAsFile);
                                                try
                                                {
                                                    var bIsERrorHappen = false;
                                                    var bIsOCRErro = false;
                                                    strErrorReturn = "";
                                                    // The parser is given the part name of the first
                                                    // slide.
                                                    string partnameOfPptx = "ppt/slides/slide1.xml";
                                                    sAttachmentContent = ParseDataForPptx(objPowerPointMemoryStream, "", partnameOfPptx, ref strErrorReturn);

                                                    if (m_bOCREnable)
                                                    {
                                                        List<Stream> listStreamget = ObjOCR.GetImageFromSlides(objMemoryStream);
                                                        ErrorDetail err1 = new ErrorDetail();
                                                        foreach (var objimgMem in listStreamget)
                                                        {
                                                            if (m_bIsThreadRunning == false)
                                                            {
                                                                break;
                                                            }
                                                            try
                                                            {
                                                                sAttachmentContent = string.Concat(sAttachmentContent, Environment.NewLine, ObjOCR.OCRTesseract(objimgMem, ref err1));
                                                                // An OCR failure counts here only when it also
                                                                // carries a message.
                                                                if (err1.bIsSuccess == false && !string.IsNullOrEmpty(err1.strErrorMessage))
                                                                {
                                                                    bIsOCRErro = true;
                                                                }
                                                            }
                                                            catch
                                                            {
                                                            }
                                                        }
                                                    }
                                                    objPowerPointMemoryStream.Dispose();
                                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                                    {
                                                        bIsERrorHappen = true;
                                                    }
                                                    // Only one report is written per deck, and a parse
                                                    // failure takes precedence over an OCR failure.
                                                    if (bIsERrorHappen)
                                                    {
                                                        var strErrLog = "";
                                                        strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                        var strExchLogData1 = "";
                                                        strExchLogData1 = string.Concat("Failed : ", strErrLog, " due to error : File can not be processed");
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                    }
                                                    else if (bIsOCRErro)
                                                    {
                                                        var strErrLog = "";
                                                        strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                        var strExchLogData1 = "";
                                                        strExchLogData1 = string.Concat(strErrLog, " classification partially failed as it contains unsupported images.");
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                    }

                                                }
                                                finally
                                                {
                                                    if (objPowerPointMemoryStream != null)
                                                    {
                                                        objPowerPointMemoryStream.Dispose();
                                                    }
                                                }
                                            }
                                            else if (strAFileExtentions == ".odt" || strAFileExtentions == ".ott"
                                                  || strAFileExtentions == ".ods" || strAFileExtentions == ".ots"
                                                || strAFileExtentions == ".odp")
                                            {
                                                var bIsERrorHappen = false;
                                                var bIsOCRErro = false;
                                                var objOdtMemoryStream = new MemoryStream(bStreamAsFile);
                                                try
                                                {
                                                    strErrorReturn = "";
                                                    // content.xml is the OpenDocument part that holds
                                                    // the document body, and it is used for text,
                                                    // spreadsheet and presentation files alike.
                                                    string contentfile = "content.xml";
                                                    sAttachmentContent = ParseDataForODTAndODS(objOdtMemoryStream, "", contentfile, ref strErrorReturn);
                                                    if (m_bOCREnable)
                                                    {
                                                        // The same Word image extractor is used for
                                                        // OpenDocument files.
                                                        List<Stream> listStreamget = ObjOCR.GetImageFromWords(objMemoryStream);
                                                        ErrorDetail err1 = new ErrorDetail();
                                                        foreach (var objimgMem in listStreamget)
                                                        {
                                                            if (m_bIsThreadRunning == false)
                                                            {
                                                                break;
                                                            }
                                                            try
                                                            {
                                                                sAttachmentContent = string.Concat(sAttachmentContent, Environment.NewLine, ObjOCR.OCRTesseract(objimgMem, ref err1));
                                                                if (err1.bIsSuccess == false && !string.IsNullOrEmpty(err1.strErrorMessage))
                                                                {
                                                                    bIsOCRErro = true;
                                                                }
                                                            }
                                                            catch
                                                            {
                                                            }
                                                        }
                                                    }
                                                    objOdtMemoryStream.Dispose();
                                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                                    {
                                                        bIsERrorHappen = true;
                                                    }
                                                    if (bIsERrorHappen)
                                                    {
                                                        var strErrLog = "";
                                                        strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                        var strExchLogData1 = "";
                                                        strExchLogData1 = string.Concat("Failed : ", strErrLog, " due to error : File can not be processed");
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                    }
                                                    else if (bIsOCRErro)
                                                    {
                                                        var strErrLog = "";
                                                        strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                        var strExchLogData1 = "";
                                                        strExchLogData1 = string.Concat(strErrLog, " classification partially failed as it contains unsupported images.");
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                    }

                                                }
                                                finally
                                                {
                                                    if (objOdtMemoryStream != null)
                                                    {
                                                        objOdtMemoryStream.Dispose();
                                                    }
                                                }
                                            }
                                            else if (strAFileExtentions == ".vor")
                                            {
                                                var bIsERrorHappen = false;
                                                var bIsOCRErro = false;
                                                var objVorMemoryStream = new MemoryStream(bStreamAsFile);
                                                try
                                                {
                                                    strErrorReturn = "";
                                                    string contentfile = "content.xml";
                                                    // .vor files go to a separate parser but use the
                                                    // same content.xml part name.
                                                    sAttachmentContent = ParseDataForVorAndWps(objVorMemoryStream, "", contentfile, ref strErrorReturn);
                                                    if (m_bOCREnable)
                                                    {
                                                        List<Stream> listStreamget = ObjOCR.GetImageFromWords(objMemoryStream);
                                                        ErrorDetail err1 = new ErrorDetail();
                                                        foreach (var objimgMem in listStreamget)
                                                        {
                                                            if (m_bIsThreadRunning == false)
                                                            {
                                                                break;
                                                            }
                                                            try
                                                            {
                                                                sAttachmentContent = string.Concat(sAttachmentContent, Environment.NewLine, ObjOCR.OCRTesseract(objimgMem, ref err1));
                                                                if (err1.bIsSuccess == false && !string.IsNullOrEmpty(err1.strErrorMessage))
                                                                {
                                                                    bIsOCRErro = true;
                                                                }
                                                            }
                                                            catch
                                                            {
                                                            }
                                                        }
                                                    }
                                                    objVorMemoryStream.Dispose();
                                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                                    {
                                                        bIsERrorHappen = true;
                                                    }
                                                    if (bIsERrorHappen)
                                                    {
                                                        var strErrLog = "";
                                                        strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                        var strExchLogData1 = "";
                                                        strExchLogData1 = string.Concat("Failed : ", strErrLog, " due to error : File can not be processed");
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                    }
                                                    else if (bIsOCRErro)
                                                    {
                                                        var strErrLog = "";
                                                        strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                        var strExchLogData1 = "";
                                                        strExchLogData1 = string.Concat(strErrLog, " classification partially failed as it contains unsupported images.");
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                    }

                                                }
                                                finally
                                                {
                                                    if (objVorMemoryStream != null)
                                                    {
                                                        objVorMemoryStream.Dispose();
                                                    }
                                                }
                                            }
                                            else if (strAFileExtentions == ".sdc"
                                                || strAFileExtentions == ".sdw"
                                                || strAFileExtentions == ".stc"
                                                || strAFileExtentions == ".stw"
                                                || strAFileExtentions == ".slk"
                                                || strAFileExtentions == ".sxc"
                                                || strAFileExtentions == ".sxw")
                                            {
                                                var bIsERrorHappen = false;
                                                var bIsOCRErro = false;
                                                var objSdcMemoryStream = new MemoryStream(bStreamAsFile);
                                                try
                                                {
                                                    strErrorReturn = "";
                                                    string contentfile = "content.xml";
                                                    // The older office formats in this group all go
                                                    // through one parser with the content.xml part name.
                                                    sAttachmentContent = ParseDataForSdcAll(objSdcMemoryStream, "", contentfile, ref strErrorReturn);
                                                    if (m_bOCREnable)
                                                    {
                                                        List<Stream> listStreamget = ObjOCR.GetImageFromWords(objMemoryStream);
                                                        ErrorDetail err1 = new ErrorDetail();
                                                        foreach (var objimgMem in listStreamget)
                                                        {
                                                            if (m_bIsThreadRunning == false)
                                                            {
                                                                break;
                                                            }
                                                            try
                                                            {
                                                                sAttachmentContent = string.Concat(sAttachmentContent, Environment.NewLine, ObjOCR.OCRTesseract(objimgMem, ref err1));
                                                                if (err1.bIsSuccess == false && !string.IsNullOrEmpty(err1.strErrorMessage))
                                                                {
                                                                    bIsOCRErro = true;
                                                                }
                                                            }
                                                            catch
                                                            {
                                                            }
                                                        }
                                                    }
                                                    objSdcMemoryStream.Dispose();
                                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                                    {
                                                        bIsERrorHappen = true;
                                                    }
                                                    if (bIsERrorHappen)
                                                    {
                                                        var strErrLog = "";
                                                        strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                        var strExchLogData1 = "";
                                                        strExchLogData1 = string.Concat("Failed : ", strErrLog, " due to error : File can not be processed");
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                    }
                                                    else if (bIsOCRErro)
                                                    {
                                                        var strErrLog = "";
                                                        strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                        var strExchLogData1 = "";
                                                        strExchLogData1 = string.Concat(strErrLog, " classification partially failed as it contains unsupported images.");
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                    }

                                                }
                                                finally
                                                {
                                                    if (objSdcMemoryStream != null)
                                                    {
                                                        objSdcMemoryStream.Dispose();
                                                    }
                                                }
                                            }
                                            else if (strAFileExtentions == ".txt")
                                            {
                                                if (bStreamAsFile != null)
                                                {
                                                    // Encoding.UTF8 keeps a leading byte-order mark as
                                                    // U+FEFF and turns invalid bytes into U+FFFD, so no
                                                    // decoding error is ever raised.
                                                    sAttachmentContent = Encoding.UTF8.GetString(bStreamAsFile);
                                                    // Removing NULs makes UTF-16 text of plain ASCII
                                                    // readable. For example, the bytes of "A\0B\0"
                                                    // decode and then become "AB".
                                                    sAttachmentContent = sAttachmentContent.Replace("\0", string.Empty);
                                                }

                                            }
                                            else if (strAFileExtentions == ".rtf"
                                                || strAFileExtentions == ".log"
                                                || strAFileExtentions == ".doc"
                                                || strAFileExtentions == ".mht"
                                                || strAFileExtentions == ".csv"
                                                || strAFileExtentions == ".xml"
                                                || strAFileExtentions == ".dat"
                                                || strAFileExtentions == ".css"
                                                || strAFileExtentions == ".ini"
                                                || strAFileExtentions == ".cxx"
                                                || strAFileExtentions == ".sln"
                                                || strAFileExtentions == ".udt"
                                                || strAFileExtentions == ".user"
                                                || strAFileExtentions == ".vbproj"
                                                || strAFileExtentions == ".vspscc"
                                                || strAFileExtentions == ".vsscc"
                                                || strAFileExtentions == ".vssscc"
                                                || strAFileExtentions == ".xsl"
                                                || strAFileExtentions == ".ascx"
                                                || strAFileExtentions == ".asm"
                                                || strAFileExtentions == ".asp"
                                                || strAFileExtentions == ".aspx"
                                                || strAFileExtentions == ".bas"
                                                || strAFileExtentions == ".bat"
                                                || strAFileExtentions == ".c"
                                                || strAFileExtentions == ".cls"
                                                || strAFileExtentions == ".cmd"
                                                || strAFileExtentions == ".cpp"
                                                || strAFileExtentions == ".cs"
                                                || strAFileExtentions == ".csproj"
                                                || strAFileExtentions == ".def"
                                                || strAFileExtentions == ".dic"
                                                || strAFileExtentions == ".h"
                                                || strAFileExtentions == ".hhc"
                                                || strAFileExtentions == ".hpp"
                                                || strAFileExtentions == ".hta"
                                                || strAFileExtentions == ".htm"
                                                || strAFileExtentions == ".htt"
                                                || strAFileExtentions == ".htw"
                                                || strAFileExtentions == ".htx"
                                                || strAFileExtentions == ".hxx"
                                                || strAFileExtentions == ".ics"
                                                || strAFileExtentions == ".idl"
                                                || strAFileExtentions == ".inc"
                                                || strAFileExtentions == ".inl"
                                                || strAFileExtentions == ".jav"
                                                || strAFileExtentions == ".java"
                                                || strAFileExtentions == ".js"
                                                || strAFileExtentions == ".lst"
                                                || strAFileExtentions == ".mhtml"
                                                || strAFileExtentions == ".one"
                                                || strAFileExtentions == ".pl"
                                                || strAFileExtentions == ".pps"
                                                || strAFileExtentions == ".reg"
                                                || strAFileExtentions == ".resx"
                                                || strAFileExtentions == ".viw"
                                                || strAFileExtentions == ".vsx"
                                                || strAFileExtentions == ".vtx"
                                                || strAFileExtentions == ".wri"
                                                || strAFileExtentions == ".wtx"
                                                || strAFileExtentions == ".xlb"
                                                || strAFileExtentions == ".xlc"
                                                || strAFileExtentions == ".xslt"
                                                || strAFileExtentions == ".dif"
                                                || strAFileExtentions == ".pages"
                                                || strAFileExtentions == ".wpd"
                                                || strAFileExtentions == ".wps"
                                                || strAFileExtentions == ".tex"
                                                || strAFileExtentions == ".wks"
                                                || strAFileExtentions == ".rgs"
                                                || strAFileExtentions == ".scc"
                                                || strAFileExtentions == ".shtm"
                                                || strAFileExtentions == ".shtml"
                                                || strAFileExtentions == ".vdx"
                                                || strAFileExtentions == ".rc"
                                                || strAFileExtentions == ".udl"
                                                || strAFileExtentions == ".usr"
                                                || strAFileExtentions == ".html")
                                            {
                                                // Other text-like types are decoded as UTF-8, as .txt
                                                // is, so non-ASCII text is kept.
                                                sAttachmentContent = Encoding.UTF8.GetString(bStreamAsFile);
                                                // Only OCR can produce a report in this branch,
                                                // because UTF-8 decoding never fails.
                                                var bIsOCRErro = false;

                                                if (m_bOCREnable)
                                                {
                                                    // Embedded-image OCR runs only for extensions listed
                                                    // in OCRFileExtention.
                                                    if (OCRFileExtention.Contains(strAFileExtentions))
                                                    {
                                                        List<Stream> listStreamget = ObjOCR.GetImageFromWords(objMemoryStream);
                                                        ErrorDetail err1 = new ErrorDetail();
                                                        foreach (var objimgMem in listStreamget)
                                                        {
                                                            if (m_bIsThreadRunning == false)
                                                            {
                                                                break;
                                                            }
                                                            try
                                                            {
                                                                sAttachmentContent = string.Concat(sAttachmentContent, Environment.NewLine, ObjOCR.OCRTesseract(objimgMem, ref err1));
                                                                if (err1.bIsSuccess == false && !string.IsNullOrEmpty(err1.strErrorMessage))
                                                                {
                                                                    bIsOCRErro = true;
                                                                }
                                                            }
                                                            catch
                                                            {
                                                            }
                                                        }
                                                    }

                                                    // This report is written only when OCR is enabled
                                                    // and at least one image failed with a message.
                                                    if (bIsOCRErro)
                                                    {
                                                        var strErrLog = "";
                                                        strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                        var strExchLogData1 = "";
                                                        strExchLogData1 = string.Concat(strErrLog, " classification partially failed as it contains unsupported images.");
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Extensions not handled above are written to disk
                                                // and read through an IFilter. The temporary file is
                                                // deleted afterwards, and any delete failure is
                                                // ignored.
                                                var strFilePath = WriteFileInDrive(objMemoryStream, m_FilePathWriteInDrive, strAttachmentName);
                                                // Unlike the parser branches, this branch does not
                                                // clear strErrorReturn before the call, so the check
                                                // below sees whatever the reader leaves there.
                                                try
                                                {

                                                    sAttachmentContent = ObjDDCRead.ReadFileByIFilter(strFilePath, ref strErrorReturn);
                                                }
                                                catch (System.Exception ex)
                                                {
                                                    // An exception from the reader is treated like a
                                                    // returned error and reported below.
                                                    strErrorReturn = ex.Message;
                                                }

                                                if (m_bOCREnable)
                                                {
                                                    // The OCR flag is local to this branch and starts
                                                    // false for each attachment.
                                                    var bIsOCRErro = false;
                                                    if (OCRFileExtention.Contains(strAFileExtentions))
                                                    {
                                                        List<Stream> listStreamget = ObjOCR.GetImageFromWords(objMemoryStream);
                                                        ErrorDetail err1 = new ErrorDetail();
                                                        foreach (var objimgMem in listStreamget)
                                                        {
                                                            if (m_bIsThreadRunning == false)
                                                            {
                                                                break;
                                                            }
                                                            try
                                                            {
                                                                sAttachmentContent = string.Concat(sAttachmentContent, Environment.NewLine, ObjOCR.OCRTesseract(objimgMem, ref err1));
                                                                if (err1.bIsSuccess == false && !string.IsNullOrEmpty(err1.strErrorMessage))
                                                                {
                                                                    bIsOCRErro = true;
                                                                }
                                                            }
                                                            catch
                                                            {
                                                            }
                                                        }
                                                    }

                                                    if (bIsOCRErro)
                                                    {
                                                        var strErrLog = "";
                                                        strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                        var strExchLogData1 = "";
                                                        strExchLogData1 = string.Concat(strErrLog, " classification partially failed as it contains unsupported images.");
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                    }
                                                }
                                                // For example, a message containing "No IFilter
                                                // defined for" gives "Attachment Name : x.abc file
                                                // type is not supported."
                                                if (!string.IsNullOrEmpty(strErrorReturn))
                                                {
                                                    var strErrLog = "";
                                                    strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                    var strExchLogData1 = "";
                                                    if (strErrorReturn.Contains("End of Central Directory"))
                                                    {
                                                        strExchLogData1 = string.Concat(strErrLog, " can not be processed.");
                                                    }
                                                    else if (strErrorReturn.Contains("No IFilter defined for"))
                                                    {
                                                        strExchLogData1 = string.Concat(strErrLog, " file type is not supported.");
                                                    }
                                                    else
                                                    {
                                                        strExchLogData1 = string.Concat("Failed : ", strErrLog, " due to error : ", strErrorReturn);
                                                    }

                                                    WriteErrorLog(strExchLogData1);

                                                    DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                }

                                                try
                                                {
                                                    // The temporary file is removed whether the read
                                                    // succeeded or failed.
                                                    if (System.IO.File.Exists(strFilePath))
                                                    {
                                                        System.IO.File.Delete(strFilePath);
                                                    }


                                                }
                                                catch (IOException ex)
                                                { }
                                                catch
                                                {

                                                }

                                            }

                                            // The text of each attachment is appended with a
                                            // separating space. The whole item is classified once,
                                            // after the loop.
                                            strAttachmentItems = strAttachmentItems + sAttachmentContent + " ";

                                            if (bStreamAsFile != null)
                                            {
                                                // Dropping the reference lets the byte copy be
                                                // collected before the next attachment is read.
                                                bStreamAsFile = null;
                                            }

                                            if (objFileAttachment != null)
                                            {
                                                objFileAttachment = null;
                                            }
                                        }
                                        finally
                                        {
                                            // This also closes objMemoryStream, so it cannot be
                                            // read after this attachment's block.
                                            if (reader != null)
                                            {
                                                reader.Dispose();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Extensions outside the supported list are also read
                                        // through an IFilter from a temporary file.
                                        byte[] bStreamAsFile = null;
                                        // In this branch too, disposing the reader in the finally
                                        // closes the attachment's stream.
                                        StreamReader reader = new StreamReader(objMemoryStream);
                                        try
                                        {
                                            objMemoryStream.Seek(0, SeekOrigin.Begin);
                                            // The byte copy is taken here, but only the stream is
                                            // passed to WriteFileInDrive below.
                                            bStreamAsFile = objMemoryStream.ToArray();

                                            if (bStreamAsFile == null)
                                                continue;

                                            // The stream is written out from the start position
                                            // set by the seek above.
                                            var strFilePath = WriteFileInDrive(objMemoryStream, m_FilePathWriteInDrive, strAttachmentName);
                                            var strIFilterContent = "";
                                            try
                                            {
                                                // Whatever error the reader returns through
                                                // strErrorReturn decides whether a report is
                                                // written.
                                                strIFilterContent = ObjDDCRead.ReadFileByIFilter(strFilePath, ref strErrorReturn);
                                            }
                                            catch (System.Exception ex)
                                            {
                                                strErrorReturn = ex.Message;
                                            }

                                            // This uses the same message mapping as the IFilter
                                            // path inside the supported list.
                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                            {
                                                var strErrLog = "";
                                                strErrLog = string.Concat("Attachment Name : " + strAttachmentName);
                                                var strExchLogData1 = "";
                                                if (strErrorReturn.Contains("End of Central Directory"))
                                                {
                                                    strExchLogData1 = string.Concat(strErrLog, " can not be processed.");
                                                }
                                                else if (strErrorReturn.Contains("No IFilter defined for"))
                                                {
                                                    strExchLogData1 = string.Concat(strErrLog, " file type is not supported.");
                                                }
                                                else
                                                {
                                                    strExchLogData1 = string.Concat("Failed : ", strErrLog, " due to error : ", strErrorReturn);
                                                }

                                                WriteErrorLog(strExchLogData1);

                                                DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExchLogData1, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemUniqueID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                            }

                                            try
                                            {
                                                // Failures to delete the temporary file are ignored,
                                                // so the file may remain on disk.
                                                if (System.IO.File.Exists(strFilePath))
                                                {
                                                    System.IO.File.Delete(strFilePath);
                                                }
                                            }
                                            catch (IOException ex)
                                            { }
                                            catch
                                            {

                                            }

                                            // Text from the IFilter is added even when an error
                                            // was reported. An empty result still adds a space.
                                            strAttachmentItems = strAttachmentItems + strIFilterContent + " ";
                                        }
                                        finally
                                        {
                                            if (reader != null)
                                            {
                                                reader.Dispose();
                                            }
                                        }
                                    }

                                }
                            }
                        }
                        else
                        {
                            var strItemContent = "";
                            // Each non-file attachment triggers a classification of the item's own
                            // body and subject. The embedded item's contents are not read.
                            strItemContent = strEmailBodHeaderContent + " " + strEmailSubject;
                            strItemContent = strItemContent.Replace("\0", "");
                            strItemContent = strItemContent.Replace("ÿ", "");
                            // Each such call adds to strContentToSave and replaces strEntities.
                            ObjDataDiscovery.GetSensitiveInfo(strItemContent, ref err, ref strEntities, ref strContentToSave);
                        }

                    }
                    // Items with attachments are classified once over all attachment text plus the
                    // body and subject. This pass overwrites strEntities but adds to
                    // strContentToSave, which may already hold the result of the share-notice
                    // pass.
                    strAttachmentItems = strAttachmentItems + " " + strEmailBodHeaderContent + " " + strEmailSubject;

                    strEntities = "";
                    strAttachmentItems = strAttachmentItems.Replace("\0", "");
                    strAttachmentItems = strAttachmentItems.Replace("ÿ", "");
                    ObjDataDiscovery.GetSensitiveInfo(strAttachmentItems, ref err, ref strEntities, ref strContentToSave);
                }


                // The item is tagged and recorded only when classification succeeded. If it
                // failed, nothing is written back to the item.
                if (err.bIsSuccess)
                {
                    // This count plays no part in the decisions below.
                    nItemCount++;
                    // A result shorter than 10 characters is dropped. For example, "<p>x</p>" is 8
                    // characters, so it produces no record, no findings tag and no alert.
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
                        // The report time uses local time, unlike the delivery time, which is
                        // service-zone or UTC.
                        DateTime dtDateReportedDateTime = System.DateTime.Now;
                        string strReportDate = string.Format(
                       "{0}_{1}_{2}_{3}_{4}_{5}_{6}", dtDateReportedDateTime.ToString("yyyy"), dtDateReportedDateTime.ToString("MM"), dtDateReportedDateTime.ToString("dd"),
                       dtDateReportedDateTime.ToString("HH"), dtDateReportedDateTime.ToString("mm"), dtDateReportedDateTime.ToString("ss"), dtDateReportedDateTime.ToString("tt"));

                        // Any existing wrappers are removed so the split below sees only the
                        // separated findings.
                        strContentToSave = strContentToSave.Replace("<ps>", "").Replace("</ps>", "");

                        // The findings are split on "</p>" and rebuilt, skipping any fragment
                        // already contained in the text so far, so repeated matches are stored
                        // once. Substring(4) drops the leading "</p>" from the first piece. For
                        // example, "</p>A</p>B" becomes "A</p>B", and then "<ps>A</p>B</p></ps>"
                        // after wrapping.
                        var lstOFPart = Regex.Split(strContentToSave, "</p>");

                        var strPsSaveData = "";
                        var strPsSaveDataWithOutDD = "";

                        foreach (var strPart in lstOFPart)
                        {
                            // This is a substring test. An empty piece is always skipped, because
                            // every string contains "", and a piece contained in one already kept
                            // is dropped. For example, "AB" then "B" keeps only "AB".
                            if (!strPsSaveData.Contains(strPart))
                            {
                                strPsSaveData = string.Concat(strPsSaveData, "</p>", strPart);
                                // The pieces kept are joined with no separator. This text feeds
                                // only the alert content type.
                                strPsSaveDataWithOutDD = strPsSaveDataWithOutDD + strPart;
                            }

                        }

                        strContentToSaveWithOutDD = strPsSaveDataWithOutDD;

                        // If every piece is empty, as with "</p></p></p>", strPsSaveData is empty,
                        // Substring(4) throws, and the outer catch ends the item.
                        strContentToSave = string.Concat(strPsSaveData.Substring(4), "</p>");
                        strContentToSave = string.Concat("<ps>", strContentToSave, "</ps>");
                        // This trims any leading '<' and trailing '>' from the ID before it is
                        // placed in the record.
                        strItemUniqueID = strItemUniqueID.TrimStart('<');
                        strItemUniqueID = strItemUniqueID.TrimEnd('>');

                        // The record header carries the folder path, report time, delivery time,
                        // server, profile, subject, mailbox and item ID. It replaces the opening
                        // "<ps>" of the findings, giving one record per item. This assumes
                        // Sharefolders has at least one entry.
                        string strItemDetailContentPS = String.Format(
                        "<ps><mp>{0}</mp><lmdt>{1}</lmdt><lat>{2}</lat><srv>{3}</srv><pr>{4}</pr><sub>{5}</sub><mbn>{6}</mbn><guid>{7}</guid>", objMailboxFolderListWithPath.strFolderPath.Replace("<", "IXDELOR_SYML").Replace("> ", "IXDELOR_SYMG"), strReportDate, strEmailDeliveryTime,
                        Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strEmailSubject, objMailboxFolderListWithPath.strMbName, strItemUniqueID);
                        // Each record header is also written to the error log as a "Pattern Found"
                        // line.
                        WriteErrorLog(string.Concat("Pattern Found  : ", strItemDetailContentPS));
                        // The findings contain exactly one "<ps>" at this point, so Replace
                        // inserts the header once. Each record ends with a newline.
                        strItemDetailContent = string.Concat(strItemDetailContent, strContentToSave.Replace("<ps>", strItemDetailContentPS), Environment.NewLine);
                        nItemCount += 1;
                    }

                    // This flag was refreshed by CheckIfAnyAlertInfoChangeThenUpdate at the start,
                    // so a change made since the last item applies here.
                    if (m_bIsAlertEnabled)
                    {
                        bool IsAlreadyAlerted = false;
                        try
                        {
                            // A missing tag reads as false, so the item is treated as not yet
                            // alerted.
                            objItem.TryGetProperty(MapiPropDefinientionIsAlreadyAlert, out IsAlreadyAlerted);
                        }
                        catch (Exception ex)
                        {
                            strErrorReturn = ex.Message;
                            WriteErrorLog(string.Concat("Failed: TryGetProperty for Profile checksum due to: ", strErrorReturn));
                        }

                        // Copy and move events never raise alerts, so an item moved or copied
                        // between folders is not alerted on again. Items with no findings are
                        // never alerted on either.
                        if (objMailboxFolderListWithPath.strEventType.Equals("Copied", StringComparison.InvariantCultureIgnoreCase) == false && objMailboxFolderListWithPath.strEventType.Equals("Moved", StringComparison.InvariantCultureIgnoreCase) == false && !string.IsNullOrEmpty(strContentToSave))
                        {
                            //Find Content Type

                            m_strContentTypeForAlert = "";
                            // The content type is derived from the de-duplicated findings without
                            // the "</p>" separators.
                            m_strContentTypeForAlert = GetContentForAlert(strContentToSaveWithOutDD);
                            var IsAlertSuceed = false;

                            // This check uses the flag set from the item class right after
                            // binding.
                            if (!m_bIsStopAlertItemClass)
                            {
                                // One info object is reused across all addresses, and each send
                                // fills it by ref before it is inserted.
                                var objExchangeAlertInfoDB = new ExchangeAlertInfoDB();
                                // The stored alert flag stops repeat alerts for the same item. The
                                // flag is set on the item only when the last send reported
                                // success, and it is saved by the Update call further down.
                                if (!IsAlreadyAlerted)
                                {
                                    if (m_bIsWithoutCred)
                                    {
                                        // One alert is sent per configured address, and each
                                        // attempt is recorded in the database whatever its result.
                                        // IsAlertSuceed reflects only the last address.
                                        foreach (var strAlertEmailAddress in m_objListAlert)
                                        {
                                            // The enabled flag is checked again before each
                                            // address.
                                            if (m_bIsAlertEnabled)
                                            {
                                                // This is called with the address before each send.
                                                GetStringAndUpdate(strAlertEmailAddress);
                                                IsAlertSuceed = SendWithOutCred(ref objExchangeAlertInfoDB);
                                                // Each attempt is inserted into the database after
                                                // the send, whatever the send returned.
                                                InsertSendAlertInformationInDB(objExchangeAlertInfoDB);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        foreach (var strAlertEmailAddress in m_objListAlert)
                                        {
                                            if (m_bIsAlertEnabled)
                                            {
                                                var strErrLog = "";
                                                GetStringAndUpdate(strAlertEmailAddress);
                                                // The SMTP path also returns an error string, but it
                                                // is discarded after each address.
                                                IsAlertSuceed = SendWitCredUsingSMTP(ref objExchangeAlertInfoDB, ref strErrLog);
                                                InsertSendAlertInformationInDB(objExchangeAlertInfoDB);
                                            }
                                        }
                                    }
                                }

                                // When the item was already alerted, this stays false, so the flag
                                // is not set again.
                                if (IsAlertSuceed)
                                {
                                    // This call has no try. A failure here goes to the outer
                                    // catch, skipping the tag save and the record commit.
                                    objItem.SetExtendedProperty(MapiPropDefinientionIsAlreadyAlert, true);
                                }

                            }

                        }
                    }


                    // Appointments are tagged through their own bind-and-save helpers, so the alert
                    // flag set on objItem above is copied onto the bound appointment.
                    if (objItem.ItemClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase))
                    {
                        // The item is bound again as an Appointment. Values set on objItem do not
                        // carry over, except the alert flag copied below.
                        var objAppoinment = Appointment.Bind(service, new Microsoft.Exchange.WebServices.Data.ItemId(objItem.Id.ToString()));
                        SetGuidInAppointement(objAppoinment, MapiPropDefinientionCustomTag, strItemUniqueID);
                        bool IsAlerted;
                        // TryGetProperty reads the local copy, so it sees a flag set on objItem
                        // earlier in this call.
                        if (objItem.TryGetProperty(MapiPropDefinientionIsAlreadyAlert, out IsAlerted) && IsAlerted)
                        {
                            objAppoinment.SetExtendedProperty(MapiPropDefinientionIsAlreadyAlert, true);
                        }
                        // The findings, entities, folder path and checksum are passed as they are,
                        // even when empty. Tagging and saving are left to the helper.
                        SetPropInAppointement(objAppoinment, MapiPropDefinientionNormalTag, MapiPropDefinientionComplianceTag, MapiPropDefinientionEmailPathTag, MapiPropDefinientionProfCheckSumTag, strContentToSave, strEntities, objMailboxFolderListWithPath.strFolderPath, m_strProfilechecksum);
                    }
                    else
                    {
                        // A generated ID is set again so that the single Update below saves it
                        // along with the other tags.
                        if (strItemUniqueID.StartsWith("LAS", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            try
                            {
                                objItem.SetExtendedProperty(MapiPropDefinientionCustomTag, strItemUniqueID);
                            }
                            catch (Exception ex)
                            {
                                ex.Message.ToString();
                            }
                        }

                        // Each tag is written only when it has a value, so a tag from an earlier
                        // pass is left unchanged rather than cleared when the new value is empty.
                        if (!string.IsNullOrEmpty(strContentToSave))
                        {
                            try
                            {
                                objItem.SetExtendedProperty(MapiPropDefinientionNormalTag, strContentToSave);
                            }
                            catch(Exception ex)
                            {
                                ex.Message.ToString();
                            }
                        }

                        if (!string.IsNullOrEmpty(strEntities))
                        {
                            try
                            {
                                objItem.SetExtendedProperty(MapiPropDefinientionComplianceTag, strEntities);
                            }
                            catch(Exception ex)
                            {
                                ex.Message.ToString();
                            }
                        }

                        // The guard at the top ensures the folder path is non-empty, so this tag
                        // is always written.
                        if (!string.IsNullOrEmpty(objMailboxFolderListWithPath.strFolderPath))
                        {
                            try
                            {
                                objItem.SetExtendedProperty(MapiPropDefinientionEmailPathTag, objMailboxFolderListWithPath.strFolderPath);
                            }
                            catch(Exception ex)
                            {
                                ex.Message.ToString();
                            }
                        }

                        // This writes the instance checksum, which replaces the value read from
                        // the item earlier.
                        if(!string.IsNullOrEmpty(m_strProfilechecksum))
                        {
                            try
                            {
                                objItem.SetExtendedProperty(MapiPropDefinientionProfCheckSumTag, m_strProfilechecksum);
                            }
                            catch(Exception ex)
                            {
                                ex.Message.ToString();
                            }
                        }

                        try
                        {
                            // AlwaysOverwrite saves the tags even if the item changed on the
                            // server after it was loaded.
                            objItem.Update(ConflictResolutionMode.AlwaysOverwrite);
                        }
                        catch (Exception ex)
                        {
                            WriteErrorLog(string.Concat("Failed: Saving the item's tags due to: ", ex.Message));
                        }

                    }

                    if (objItem != null)
                    {
                        // Clearing the reference lets the loaded item be collected before the
                        // commit below.
                        objItem = null;
                    }


                    // The record commit is tried up to three times. A retry happens only after an
                    // IOException, and success ends the loop. Other exceptions go to the outer
                    // catch.
                    for (int i = 1; i <= 3; i++)
                    {
                        try
                        {
                            // When no record was built, each of the three passes does nothing.
                            if (!string.IsNullOrEmpty(strItemDetailContent))
                            {
                                nItemCount = 0;
                                // The file is named from m_ObjProfile, the instance field, not
                                // from the Objprofile parameter.
                                CommitToFileSuccess(strItemDetailContent, ".exch", m_ObjProfile.Name);
                                strItemDetailContent = string.Empty;
                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                                // Success ends the retries, so the record is committed only once.
                                break;
                            }
                        }
                        catch(IOException e)
                        {
                            // The IOException is discarded. After a third failure the record is
                            // lost without any log entry.
                            e.Message.ToString();
                        }
                    }

                }

                // This reset runs only when no exception reached the outer catch.
                Dispose();
            }
            catch (Exception ex)
            {
                // The three log lines carry the message, the full exception text and the stack
                // trace, each prefixed with "GetItemsForDB".
                WriteErrorLog(string.Concat("GetItemsForDB", ex.Message));
                WriteErrorLog(string.Concat("GetItemsForDB", ex.ToString()));
                WriteErrorLog(string.Concat("GetItemsForDB", ex.StackTrace.ToString()));


            }
        }
        #endregion
    }

}
