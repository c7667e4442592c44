/*
 * Pages through one Exchange folder with EWS, loading only ids, tags and a few MAPI properties per
 * item, and asks CheckItemIsIncrement whether each item still needs a scan. An item that does is
 * bound in full. Its body, subject, inline pictures and file attachments are turned into text by
 * extension-specific parsers, IFilter or OCR, and GetSensitiveInfo classifies that text. Findings
 * become one record line per item. These lines are batched per page and written through
 * CommitToFileSuccess, and the item is tagged back with its findings, folder path and the current
 * profile checksum. The fields m_bIsThreadRunning, m_bOCREnable and m_strProfilechecksum, together
 * with the tag names, steer every step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Exchange.WebServices.Data;
using XMLManager;
using DDEngine;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Management.Automation;
using System.Security.Principal;
using System.Management.Automation.Runspaces;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using DistributionServer;

using IOPath = System.IO.Path;
using System.Web;
using System.Timers;

namespace LansaZo
{
    #region ***Class GALMEREXExchangeOTF***
    public partial class DDCExchangeOTF : IDisposable
    {
        #region Items of Event Folder for All

        /// <summary>
        /// Scans one mailbox folder page by page and classifies every item whose stored profile
        /// checksum or path marks it as not yet done under the current profile. Findings are
        /// batched into result files, and each item is tagged with its path, classification and the
        /// current profile checksum. strErrorReturn is overwritten many times and holds only the
        /// most recent failure message when the method returns.
        /// </summary>
        private void GetItemsEventFolderForAll(ExchangeService service, FolderId objFolderId, ExchangeEventMbList objMailboxFolderListWithPath, ref string strErrorReturn, DDEngine.DataDiscovery ObjDataDiscovery, XMLManager.Profile Objprofile)
        {
            // Read only in the image branch, where it chooses between OCR from a temporary file
            // under m_FilePathWriteInDrive and OCR straight from the memory stream.
            bool bWriteInDrive = true;
            // Filled by reference in every GetSensitiveInfo call and passed to
            // SetPropInAppointement for appointments. It is declared once for the whole folder,
            // and only the attachment path clears it before its combined scan.
            string strSenstivePatterns = "";

            // Declared outside the paging loop, so it counts every item seen on all pages so far.
            // With a TotalCount of 700, the remaining figure logged after the first page is 700 -
            // 300 = 400, and after the second page it is 700 - 600 = 100.
            long lTotalItemC = 0;
            string strItemId = string.Empty;
            // Clearing the caller's string first means the caller gets an empty string back when
            // nothing during the run writes an error into it.
            strErrorReturn = "";
            // The Guid constructor throws if m_strTagGuid is null or not in a GUID format. This
            // line is outside every try block, so such a value ends the call before the first page
            // is requested.
            Guid idDataDiscovery = new Guid(m_strTagGuid);
            // Used in three places that must stay in step: the view asks for PageSize + 1 items,
            // the item loop stops at PageSize, and the offset moves forward by PageSize.
            const int PageSize = 300;
            // Paging starts at the newest item, because the sort below is descending on received
            // time. Afterwards only the view's own Offset moves, never this constant.
            const int Offset = 0;
            // The view asks for one item more than a page. That extra item only lets the server
            // report MoreAvailable. The loop below never processes more than PageSize items per
            // call, so the extra item is picked up again at the next offset.
            ItemView view = new ItemView(PageSize + 1, Offset);
            // Replaced at the top of every pass by the larger property set built there, so this
            // set never reaches FindItems.
            view.PropertySet = new PropertySet(ItemSchema.Subject);
            // Items are paged by offset in newest-first order. If items arrive or are deleted
            // while paging runs, the offsets move, so an item may be seen twice or skipped in this
            // pass.
            view.OrderBy.Add(ItemSchema.DateTimeReceived, SortDirection.Descending);
            // Shallow traversal returns only the items stored in this folder itself. Soft-deleted
            // items, folder-associated items and items in subfolders are not returned by this
            // call.
            view.Traversal = ItemTraversal.Shallow;
            // Starting at true makes the first request happen. After that the value comes only
            // from MoreAvailable or from a stop request.
            bool moreItems = true;
            // These per-item strings live outside both loops and are reused. strItemSubject is
            // cleared only once an item is chosen for scanning, because skipped items never read
            // it.
            string strItemSubject = string.Empty;
            string strIdMessageId = string.Empty;
            string strPrecheckSum = "";
            string strGALMEREXEmailPath = "";
            string strEmailPath = string.Empty;
            string strEmailDeliveryTime = string.Empty;

            // Each pass fetches one page. The loop ends when the server reports no more items,
            // when a FindItems call fails, or when m_bIsThreadRunning is cleared.
            while (moreItems)
            {
                // This stop flag is checked at every level of the loop, so a stop request ends the
                // work between steps rather than in the middle of an item.
                if (m_bIsThreadRunning == false)
                {
                    // Leaving here happens between pages. The batch of the page just finished has
                    // already been committed at the end of its pass, so nothing found so far is
                    // lost.
                    break;
                }
                string strItemIdArrayString = "";
                Item item = null;
                // These definitions share the GUID from m_strTagGuid. Reading and writing must use
                // the same GUID and names, or items are never seen as processed and are rescanned
                // on every run.
                ExtendedPropertyDefinition ItemTag = new ExtendedPropertyDefinition(idDataDiscovery, m_strItemTagName, MapiPropertyType.String);
                ExtendedPropertyDefinition ClassifyTag = new ExtendedPropertyDefinition(idDataDiscovery, m_strComplianceTagName, MapiPropertyType.String);
                ExtendedPropertyDefinition emailPathTag = new ExtendedPropertyDefinition(idDataDiscovery, m_strEmailPathTagName, MapiPropertyType.String);
                ExtendedPropertyDefinition prfchecksumTag = new ExtendedPropertyDefinition(idDataDiscovery, m_strProfCheckSumTagName, MapiPropertyType.String);
                // The first pass loads only ids, tags and a few MAPI properties, so the check for
                // already-processed items stays cheap. The full item is bound later, and only when
                // it needs scanning.
                view.PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject, ItemTag, ClassifyTag, prfchecksumTag, emailPathTag, PidTagInternetMessageId, PidTagEntryId, Prop_PR_STORE_ENTRYID, PidTagLastModificationTime, PidTagMessageDeliveryTime);
                FindItemsResults<Item> findResults = null;
                try
                {
                    // The view carries the current offset, the page size plus one, the
                    // newest-first order and the light property set, so each call returns the next
                    // slice of the folder.
                    findResults = service.FindItems(objFolderId, view);
                }
                catch (Exception ex)
                {
                    // The log line starts with the folder path so the failing folder can be found
                    // in the log. The path and the exception text are joined with no separator.
                    string strMessage = objMailboxFolderListWithPath.strFolderPath + ex.Message;
                    WriteErrorLog(strMessage);
                    // A failed FindItems ends the scan of this whole folder, not just the current
                    // page. Results already batched for earlier pages have already been committed
                    // at the end of those passes.
                    break;
                }
                if (findResults.TotalCount > 0)
                {
                    // TotalCount is the size of the whole folder, not of this page, so the same
                    // number is logged again on every page. An empty folder logs nothing here, and
                    // because MoreAvailable is then false, the loop ends after this one pass.
                    WriteErrorLog("Total Items Count : " + findResults.TotalCount + " From  Folder Path is : " + objMailboxFolderListWithPath.strFolderPath);
                }
                // MoreAvailable is read before the offset advances, so the next pass asks for the
                // following page. For example, with PageSize 300, the offsets run 0, 300, 600 and
                // so on.
                moreItems = findResults.MoreAvailable;
                // The batch buffer and its counter are reset at the start of every page. This is
                // why the end-of-page commit below is needed, or findings from a partial batch
                // would be lost.
                string entireMailStringForProfileUpdate = String.Empty;
                int ProfileCounter = 0;
                if (moreItems == true)
                {
                    // Moving the offset before the items are processed is fine, because the view
                    // is read again only by the next FindItems call. With TotalCount 650, the
                    // calls use offsets 0, 300 and 600, and the last call returns 50 items with
                    // MoreAvailable false.
                    view.Offset += PageSize;
                }
                // The cap skips the extra sentinel item that the view requested on top of
                // PageSize.
                for (int i = 0; i < (findResults.Items.Count > PageSize ? PageSize : findResults.Items.Count); i++)
                {
                    // The count includes skipped and already-processed items. It feeds only the
                    // "Remaining Items" log line.
                    lTotalItemC += 1;
                    // Besides breaking, this clears moreItems so the while loop stops after this
                    // page. The page's count log and the commit of its batch still run on the way
                    // out.
                    if (m_bIsThreadRunning == false)
                    {
                        moreItems = false;
                        break;
                    }
                    // This object carries only the light property set. The subject that goes into
                    // error reports and result lines is read later from the fully bound item, not
                    // from here.
                    item = findResults.Items[i];
                    // These per-item values are cleared here so a value from the previous item
                    // cannot leak into this one. strPrecheckSum is not reset here, though. If
                    // TryGetProperty throws for this item, the checksum from the previous item is
                    // kept.
                    strGALMEREXEmailPath = "";
                    strIdMessageId = "";
                    strEmailDeliveryTime = "";
                    // Creating a new ErrorDetail for each item keeps a success flag from the
                    // previous item from letting this item's findings be recorded. Skipped items
                    // never read it.
                    DDEngine.ErrorDetail resultNotification = new DDEngine.ErrorDetail();


                    try
                    {
                        // If the property is missing (a draft, or any item never sent),
                        // TryGetProperty returns false and leaves the string null. The id is then
                        // taken as empty, so the item is still recorded.
                        item.TryGetProperty(PidTagInternetMessageId, out strIdMessageId);
                        // The angle brackets around the Internet message id are removed so the id
                        // fits inside the tag markup used later.
                        strIdMessageId = (strIdMessageId ?? "").TrimStart('<').TrimEnd('>');

                    }
                    catch (Exception ex)
                    {
                        // A failure here is stored but not logged. The message id stays empty, as
                        // cleared above, in error reports and in the result line for this item.
                        strErrorReturn = ex.Message;

                    }

                    try
                    {
                        strItemId = "";
                        // The entry id is read but not used further in this method.
                        strItemId = (GetExtendedProp_Byte_AsString(item, PidTagEntryId));
                    }
                    catch (Exception ex)
                    {
                        strErrorReturn = ex.Message;
                    }
                    try
                    {
                        // When the item has no checksum property, TryGetProperty returns false and
                        // sets the string to null. The fallback below treats null the same as
                        // empty.
                        item.TryGetProperty(prfchecksumTag, out strPrecheckSum);
                    }
                    catch (Exception ex)
                    {
                        strErrorReturn = ex.Message;
                        WriteErrorLog("Failed: TryGetProperty for Profile checksum due to: " + strErrorReturn);
                    }
                    try
                    {
                        // This is a fallback for items whose checksum was not returned under the
                        // typed definition. It scans the loaded extended properties for one named
                        // "PCHK".
                        if (String.IsNullOrEmpty(strPrecheckSum))
                        {
                            // ExtendedProperties holds only the extended properties that the light
                            // property set asked for and that the item actually has. The fallback
                            // can therefore match only among those.
                            if (item.ExtendedProperties.Count > 0)
                            {
                                // The loop stops at the first match. A stop request also ends it,
                                // leaving the checksum as it was before the loop.
                                foreach (ExtendedProperty propold in item.ExtendedProperties)
                                {
                                    if (m_bIsThreadRunning == false)
                                        break;

                                    string oldPropName = "";

                                    // Properties identified by tag rather than by name have a null
                                    // Name, which simply fails the comparison below.
                                    oldPropName = propold.PropertyDefinition.Name;

                                    // The name is compared exactly and is case-sensitive. A
                                    // property with a different case is not matched.
                                    if (oldPropName == "PCHK")
                                    {
                                        strPrecheckSum = "";
                                        // If the matched property has a null Value, ToString
                                        // throws. The catch below then leaves the checksum empty,
                                        // because it was cleared on the line above.
                                        strPrecheckSum = propold.Value.ToString();
                                        break;

                                    }
                                }

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Message.ToString();
                        WriteErrorLog("Failed: TryGetProperty for Profile checksum due to: " + strErrorReturn);
                    }

                    try
                    {
                        // The stored folder path is read so CheckItemIsIncrement can compare it
                        // with the folder being scanned now. The same variable is later passed to
                        // GetSensitiveInfo by reference and reused to hold the findings markup.
                        item.TryGetProperty(emailPathTag, out strGALMEREXEmailPath);
                    }
                    catch (Exception ex)
                    {
                        strErrorReturn = ex.Message;
                        WriteErrorLog("Failed: TryGetProperty for Profile checksum due to: " + strErrorReturn);
                    }
                    try
                    {
                        // This fallback works the same way as the checksum one, but looks for a
                        // property named "GALMEREXEmailPath".
                        if (String.IsNullOrEmpty(strGALMEREXEmailPath))
                        {
                            if (item.ExtendedProperties.Count > 0)
                            {
                                foreach (ExtendedProperty propold in item.ExtendedProperties)
                                {
                                    if (m_bIsThreadRunning == false)
                                        break;

                                    string oldPropName = "";

                                    oldPropName = propold.PropertyDefinition.Name;

                                    // As in the checksum fallback, the name must match exactly,
                                    // including case. A null Value throws and is caught, leaving
                                    // the path empty.
                                    if (oldPropName == "GALMEREXEmailPath")
                                    {
                                        strGALMEREXEmailPath = "";
                                        strGALMEREXEmailPath = propold.Value.ToString();
                                        break;

                                    }
                                }

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        strErrorReturn = ex.Message;
                        WriteErrorLog("Failed: TryGetProperty for Profile checksum due to: " + strErrorReturn);
                    }
                    try
                    {
                        item.TryGetProperty(PidTagLastModificationTime, out DateTime objTime);
                        // The formatted value is discarded. This block has no effect except
                        // possibly logging a failure.
                        string dt = String.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", objTime.ToString("yyyy"), objTime.ToString("MM"), objTime.ToString("dd"), objTime.ToString("HH"), objTime.ToString("mm"), objTime.ToString("ss"), objTime.ToString("tt"));
                    }
                    catch (Exception ex)
                    {
                        strErrorReturn = ex.Message;
                        WriteErrorLog("Failed: TryGetProperty for datatime due to: " + strErrorReturn);
                    }
                    // If the item has no delivery time, TryGetProperty sets this to
                    // DateTime.MinValue. That value is then converted and formatted, instead of
                    // this UtcNow default being kept.
                    DateTime objItemDeliveryTime = DateTime.UtcNow;
                    try
                    {
                        item.TryGetProperty(PidTagMessageDeliveryTime, out objItemDeliveryTime);
                        // service.TimeZone.Id must be a Windows time zone id. If it is not found,
                        // the catch leaves strEmailDeliveryTime empty, and the result line then has an
                        // empty <lat> element.
                        TimeZoneInfo timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(service.TimeZone.Id);
                        // ConvertTimeFromUtc reads the value as UTC and returns the wall-clock
                        // time in the service's zone. For example, 10:00 UTC in a zone two hours
                        // ahead becomes 12:00, and 12 is the hour written into the delivery stamp.
                        objItemDeliveryTime = TimeZoneInfo.ConvertTimeFromUtc(objItemDeliveryTime, timeZoneInfo);
                        // This builds a filesystem-friendly timestamp. For example, a delivery at
                        // 14:05:09 local time on 3 March 2021 gives "2021_03_03_14_05_09_PM". The
                        // "tt" part repeats AM or PM even though HH is already in 24-hour form.
                        strEmailDeliveryTime = String.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", objItemDeliveryTime.ToString("yyyy"), objItemDeliveryTime.ToString("MM"), objItemDeliveryTime.ToString("dd"), objItemDeliveryTime.ToString("HH"), objItemDeliveryTime.ToString("mm"), objItemDeliveryTime.ToString("ss"), objItemDeliveryTime.ToString("tt"));
                    }
                    catch (Exception ex)
                    {
                        strErrorReturn = ex.Message;
                        WriteErrorLog("Failed: TryGetProperty for datatime due to: " + strErrorReturn);
                    }
                    TimeZoneInfo sourceTimezone = service.TimeZone;
                    // Only items for which CheckItemIsIncrement returns false are scanned and
                    // retagged. The decision rests on the stored checksum, the stored path and the
                    // current folder path.
                    if (CheckItemIsIncrement(strPrecheckSum, m_strProfilechecksum, strGALMEREXEmailPath, objMailboxFolderListWithPath.strFolderPath) == false)
                    {
                        if (m_bIsThreadRunning == false)
                        {
                            // This break leaves the page loop. Findings batched so far are still
                            // committed at the end of the page.
                            break;
                        }
                        try
                        {
                            // Asking for a text body keeps HTML markup out of the text that is
                            // searched for patterns.
                            PropertySet properties = new PropertySet
                            {
                                RequestedBodyType = BodyType.Text,
                                BasePropertySet = BasePropertySet.FirstClassProperties
                            };
                            // Item.Bind returns a new object with the requested properties, so
                            // item now refers to that copy. SetExtendedProperty and Update later
                            // change and save this object, not the one that came with the page.
                            item = Item.Bind(service, item.Id, properties);
                        }
                        catch (Exception ex)
                        {
                            ex.Message.ToString();
                            try
                            {
                                // If binding with the text body fails, the item is bound with
                                // default properties instead. The body may then come back as HTML.
                                item = Item.Bind(service, item.Id);
                            }
                            catch (Exception ex1)
                            {
                                strErrorReturn = ex1.Message;
                                // Nothing for this item has been added to the batch yet, so
                                // skipping it here leaves the batch string and ProfileCounter
                                // unchanged.
                                WriteErrorLog("Failed: Item.Bind() due to: " + strErrorReturn);
                                // An item that cannot be bound is skipped without tagging, so the
                                // next run tries it again.
                                continue;
                            }
                        }

                        // Cleared before reading, so a subject that cannot be read gives an empty
                        // subject rather than the previous scanned item's subject.
                        strItemSubject = "";
                        try
                        {

                            // A null Subject throws here, and the catch keeps the empty value set
                            // above. TrimStart and TrimEnd remove every leading '<' and trailing
                            // '>', so "<<Hi>>" becomes "Hi".
                            strItemSubject = item.Subject.TrimStart('<').TrimEnd('>');

                            // Angle brackets are swapped for LEP_SYML and LEP_SYMG markers so the
                            // subject cannot break the tag markup in the result line. Only ">"
                            // followed by a space is replaced, so a bare ">" stays.
                            strItemSubject = strItemSubject.Replace("<", "LEP_SYML").Replace("> ", "LEP_SYMG");

                        }
                        catch (Exception ex)
                        {
                            strErrorReturn = ex.Message;
                        }

                        // Attachments are fetched by id separately. Inline pictures come back as
                        // files on disk that OCR can read.
                        List<InLineAttachment> ListInlineAttachment = GetAttachmentsFromEmail(service, item.Id);

                        // If HasAttachments cannot be read, this stays false and the item is
                        // scanned on its body and subject alone. Its attachments are then never
                        // opened.
                        bool hasAttachments = false;

                        try
                        {
                            hasAttachments = item.HasAttachments;
                        }
                        catch (Exception ex)
                        {
                            strErrorReturn = ex.Message;
                        }
                        string strBody = "";

                        try
                        {
                            // A text body was requested at bind time, so this is normally plain
                            // text. After the fallback bind it may be HTML, and the closing-div
                            // spacing below is aimed at that case.
                            strBody = item.Body.ToString();
                        }
                        catch (Exception ex)
                        {
                            strErrorReturn = ex.Message;
                            strErrorReturn = "Failed: Reading Item Content with error:" + strErrorReturn;
                            // The message is logged with both prefixes, one inside the other. The
                            // item still goes on to the scan, with an empty body.
                            WriteErrorLog("Failed: Reading item body due to: " + strErrorReturn);
                        }
                        if (!string.IsNullOrEmpty(strBody))
                        {
                            // A space is added before each closing div so text from next to each
                            // other blocks does not run together into one token.
                            strBody = strBody.Replace("</div>", " </div>");
                        }

                        // Inline pictures are only looked at when OCR is enabled. Without OCR,
                        // their text plays no part in the classification.
                        if (ListInlineAttachment.Count > 0 && m_bOCREnable)
                        {
                            foreach (var inlinepic in ListInlineAttachment)
                            {
                                // Entries that are not flagged as inline pictures are ignored by
                                // this block.
                                if (inlinepic.bIsInLinePic == true)
                                {
                                    if (m_bIsThreadRunning == false)
                                    {
                                        break;
                                    }
                                    // Each picture gets a fresh ErrorDetail, so an error reported
                                    // for one picture is not reported again for the next.
                                    DistributionServer.ErrorDetail resultInlineOCR = new DistributionServer.ErrorDetail();
                                    // The empty catch at the end of this try swallows any
                                    // exception from OCR, logging or the error report. One bad
                                    // picture does not stop the others or the item.
                                    try
                                    {
                                        // Each OCR result is added after the body, and the whole
                                        // text is wrapped in new lines each time. With several
                                        // inline pictures, the body ends up with repeated line
                                        // breaks around it.
                                        strBody = Environment.NewLine + strBody + Environment.NewLine + ObjOCR.OCRTesseract(inlinepic.strFilePath, ref resultInlineOCR);
                                        // A warning is raised only when OCR reports failure and
                                        // also gives a message. A failure without a message passes
                                        // silently, and the OCR text that came back stays in the
                                        // body either way.
                                        if (resultInlineOCR.bIsSuccess == false && !string.IsNullOrEmpty(resultInlineOCR.strErrorMessage))
                                        {
                                            string strInlineFileName = "";

                                            // The report names the picture by its attachment file
                                            // name in quotes, not by the temporary path OCR read
                                            // from.
                                            strInlineFileName = "Inline picture \"" + inlinepic.strFileName + "\"";
                                            string strWarnOCRResult = "";
                                            // The wording is chosen from this picture's OCR error.
                                            if (resultInlineOCR.strErrorMessage.Contains("End of Central Directory"))
                                            {
                                                strWarnOCRResult = strInlineFileName + " can not be processed.";
                                            }
                                            else
                                            {
                                                strWarnOCRResult = strInlineFileName + " classification partially failed as it contains unsupported images.";
                                            }

                                            WriteErrorLog(strWarnOCRResult);
                                            // Each error report passes, in this order: the fixed
                                            // tag "DCEX", the agent server, the folder path, the
                                            // message, the local time, the level "low", the first
                                            // share folder's server, the profile id, the message
                                            // id, the subject, the mailbox name and the delivery
                                            // stamp. Indexing Sharefolders[0] requires the profile
                                            // to have at least one share folder.
                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strWarnOCRResult, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                            try
                                            {
                                                // The temporary picture file is deleted only when
                                                // OCR reported an error. After a successful OCR, the
                                                // file is left on disk.
                                                if (File.Exists(inlinepic.strFilePath))
                                                {
                                                    // The file is removed only after its warning has
                                                    // been reported. A locked file raises an
                                                    // IOException, which is ignored and leaves the file
                                                    // on disk.
                                                    File.Delete(inlinepic.strFilePath);
                                                }
                                            }
                                            catch (IOException ex3)
                                            {
                                                ex3.Message.ToString();
                                            }
                                        }
                                    }
                                    catch
                                    {

                                    }
                                }
                            }
                        }

                        // Items with no attachments are scanned once, on the body and subject
                        // together. Null characters and the "ï¿½" sequence are removed first so
                        // the pattern engine sees clean text.
                        if (hasAttachments == false)
                        {
                            strBody = strBody + " " + strItemSubject;
                            strBody = strBody.Replace("\0", "");
                            strBody = strBody.Replace("ï¿½", "");
                          
                            // GetSensitiveInfo fills resultNotification, the pattern list and
                            // strGALMEREXEmailPath, which is the markup used below to tag the item
                            // and write the result.
                            ObjDataDiscovery.GetSensitiveInfo(strBody, ref resultNotification, ref strSenstivePatterns, ref strGALMEREXEmailPath);
                       
                        }
                        else
                        {
                            AttachmentCollection attachments = null;
                            #region To check for O4B Link attachment if exist then copy link to Strbody variable
                            try
                            {
                                // Reading and counting the attachments is inside a try, so a
                                // failure here skips only the link-share check. The attachment
                                // loop below reads item.Attachments again on its own.
                                attachments = item.Attachments;
                                int countAttachh = attachments.Count();
                                // An item can report attachments while the collection is empty,
                                // for example a link-share notice. In that case the body and
                                // subject are scanned here, because the attachment loop below adds
                                // nothing.
                                string strO4B = "shared a OneDrive for Business file with you";
                                if (strBody.Contains(strO4B) && countAttachh == 0)
                                {
                                    string strbodyO4B = strBody + " " + strItemSubject;
                                    strbodyO4B = strbodyO4B.Replace("\0", "");
                                    strbodyO4B = strbodyO4B.Replace("ï¿½", "");
                          
                                    ObjDataDiscovery.GetSensitiveInfo(strbodyO4B, ref resultNotification, ref strSenstivePatterns, ref strGALMEREXEmailPath);
                                
                                }
                            }
                            catch (Exception ex)
                            {
                                ex.Message.ToString();
                            }
                            #endregion
                            // Collects the text of every file attachment in attachment order, each
                            // followed by a space. The body and subject are added once, after the
                            // loop.
                            string strAttachments = "";
                            // Text from all supported attachments is gathered in strAttachments
                            // and scanned once, together with the body and subject, after the
                            // loop.
                            foreach (Attachment attch in item.Attachments)
                            {
                                // A stop request ends the attachment loop but not the item. The
                                // text gathered so far is still scanned, and the item is still
                                // tagged with the current checksum.
                                if (m_bIsThreadRunning == false)
                                {
                                    break;
                                }
                                FileAttachment fileattachment = null;
                                // Only file attachments are read. Item attachments, such as
                                // attached messages, are skipped, which makes their content take
                                // no part in the scan.
                                if (attch is FileAttachment)
                                {
                                    if (m_bIsThreadRunning == false)
                                    {
                                        break;
                                    }
                                    fileattachment = attch as FileAttachment;
                                    // The new stream is passed by reference to
                                    // GetStreamIfLoadFailed, which fills or replaces it. From here
                                    // on, only tempStream is read for the attachment's content.
                                    MemoryStream tempStream = new MemoryStream(); ;
                                    // If the attachment cannot be loaded, it is logged and
                                    // skipped. The rest of the item is still scanned.
                                    bool bIsAttachmentLoad = GetStreamIfLoadFailed(fileattachment, ref tempStream, ref strErrorReturn);
                                    // A false result with an empty strErrorReturn does not count
                                    // as a failure here. The attachment then goes on to the else
                                    // branch and is parsed like a loaded one.
                                    if (bIsAttachmentLoad == false && !string.IsNullOrEmpty(strErrorReturn))
                                    {
                                        string messageerr = "";
                                        // This known parse error is reported with a short fixed
                                        // text. Any other error is reported with its own message
                                        // after the prefix.
                                        if (strErrorReturn.Contains("Unexpected end of file has occurred. The following elements are not closed: "))
                                        {
                                            messageerr = "Failed: Error occured while loading file attachment.";
                                        }
                                        else
                                        {
                                            messageerr = "Failed: File Attachment load due to :" + strErrorReturn;
                                        }
                                        // The report and the log carry the same text. The
                                        // attachment adds nothing to strAttachments, and the loop
                                        // moves on to the next attachment.
                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, messageerr, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                        WriteErrorLog(messageerr);
                                    }
                                    else
                                    {
                                        // Attachments with no dot in the name have no extension to
                                        // sort on, so they are skipped completely.
                                        if (fileattachment.Name.LastIndexOf('.') == -1)
                                        {
                                            GC.Collect();
                                            continue;
                                        }
                                        string strAttachmentName = "";
                                        strAttachmentName = fileattachment.Name;
                                        string strFileAtchExtension = "";
                                        // The extension is taken from the last dot and lowercased,
                                        // so "Report.PDF" becomes ".pdf". The branch lists below
                                        // are therefore written in lower case.
                                        strFileAtchExtension = fileattachment.Name.Substring(fileattachment.Name.LastIndexOf('.')).ToLower();
                                        // The extension taken from the last dot always starts with
                                        // '.', so this check never fails. For example,
                                        // "archive.tar.gz" gives ".gz". A name ending in a dot
                                        // gives ".", which is on no list and goes to the IFilter
                                        // path.
                                        if (!string.IsNullOrEmpty(strFileAtchExtension))
                                        {
                                            // Listed extensions go to a parser chosen by type. Any
                                            // other extension goes to the IFilter path in the
                                            // outer else. An extension on this list with no
                                            // matching branch goes to the inner else, which also
                                            // uses IFilter.
                                            if (((string.Compare(strFileAtchExtension, ".rtf", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".docx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".xlsm", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".ods", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".log", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".pptx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".doc", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".pptm", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".mht", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".xlsx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".csv", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".xml", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".dat", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".odt", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".txt", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".xls", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".odp", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".docm", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".css", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".ini", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".inf", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".cxx", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".sln", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".udt", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".user", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".vbproj", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".vspscc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".vsscc", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".vssscc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".xsl", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".ascx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".asm", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".asp", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".aspx", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".bas", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".bat", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".c", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".cls", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".cmd", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".cpp", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".cs", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".csproj", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".def", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".dic", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".dot", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".h", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".hhc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".hpp", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".hta", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".htm", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".htt", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".htw", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".htx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".hxx", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".ics", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".idl", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".inc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".inl", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".jav", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".java", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".js", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".lst", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".mhtml", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".one", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".pl", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".pot", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".pps", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".reg", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".resx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".viw", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".vsx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".vtx", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".wri", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".wtx", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".xlb", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".xlc", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".xslt", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".dif", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".ots", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".ott", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".pages", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".sdc", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".sdw", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".slk", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".stc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".stw", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".sxc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".sxw", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".vor", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".wpd", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".wps", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".tex", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".wks", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".rgs", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".scc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".shtm", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".shtml", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".vdx", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".rc", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".udl", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".vbs", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".xlsb", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".usr", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".png", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".jpg", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".tif", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".ico", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".pcx", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".wmf", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".jpc", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".pnm", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".mng", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".raw", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".bmp", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".gif", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".wbmp", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".jp2", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".ggx", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".ras", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".ska", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".psd", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".tga", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".pdf", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".jpeg", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".tiff", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".pgx", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(strFileAtchExtension, ".ppt", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".WEBP", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".HEIF", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".SVG", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".AI", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".EPS", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".jpe", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".jif", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".FPix", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".FPX", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".PICT", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".PCT", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".PNTG", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".QTIF", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".SGI", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".TGA,", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".TPIC", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".WMF", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".WMZ", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".DDS", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".apng", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".cur", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".jfif", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".jfi", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".webp", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".arw", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".cr2", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".nrw", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".k25", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".dib", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".heif", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".heic", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".ind", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".indd", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".indt", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".j2k", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".jpf", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".jpx", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".jpm", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".mj2", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".svg", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".svgz", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".ai", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".eps", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".EMF", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".EMZ", StringComparison.OrdinalIgnoreCase) == 0) ||
                                                         (string.Compare(strFileAtchExtension, ".html", StringComparison.OrdinalIgnoreCase) == 0)))
                                            {
                                                // Holds the attachment's bytes for the parsers that
                                                // take an array or wrap it in their own
                                                // MemoryStream. It is set to null again once this
                                                // attachment's text has been added.
                                                byte[] fileBytes = null;

                                                // The reader exists only for the using block. The
                                                // bytes are read directly from the memory stream.
                                                using (TextReader textReader = new StreamReader(tempStream))
                                                {
                                                    // Rewinding matters for the calls below that read
                                                    // tempStream itself, such as the image extractors,
                                                    // OCR from the stream and WriteFileInDrive.
                                                    // GetBuffer on the next line ignores the position.
                                                    tempStream.Seek(0, SeekOrigin.Begin);
                                                    // GetBuffer returns the whole internal buffer, which
                                                    // can be longer than the data and padded with zeros.
                                                    // Parsers that get fileBytes may see trailing zero
                                                    // bytes.
                                                    fileBytes = tempStream.GetBuffer();
                                                    if (fileBytes == null)
                                                    {
                                                        // This continue skips to the next attachment without
                                                        // running the clean-up of the stream at the end of
                                                        // this block.
                                                        continue;
                                                    }
                                                    // Whatever a branch leaves here is added to
                                                    // strAttachments after the chain, followed by a
                                                    // space. A parser that returns nothing therefore
                                                    // adds only the space.
                                                    string strAttachtext = "";
                                                   
                                                    #region Docx & Docm files parser
                                                    // Branches are tested in this order. An extension
                                                    // matched by an earlier branch never reaches a later
                                                    // one.
                                                    if ((strFileAtchExtension == ".docx") || (strFileAtchExtension == ".docm"))
                                                    {
                                                        bool filefailed = false;
                                                        bool ocrFailure = false;
                                                        // The parser gets its own MemoryStream over the same
                                                        // array, so reading it does not move tempStream. The
                                                        // image extraction below reads tempStream
                                                        // separately.
                                                        using (var memStr = new MemoryStream(fileBytes))
                                                        {
                                                            strErrorReturn = "";
                                                            // The Office parsers report failure through
                                                            // strErrorReturn, which is cleared just before the
                                                            // call. A non-empty value afterwards marks the
                                                            // attachment as failed.
                                                            strAttachtext = ParseDataForMsDocx(memStr, "", "word/document.xml", ref strErrorReturn);
                                                            // With OCR off, only the parsed document text
                                                            // counts, and pictures embedded in the document add
                                                            // nothing to the scan.
                                                            if (m_bOCREnable)
                                                            {
                                                                // Images are taken from the original stream, not
                                                                // memStr, so the embedded pictures are OCR'd
                                                                // separately from the text parse.
                                                                List<Stream> ListDocxImage = ObjOCR.GetImageFromWords(tempStream);
                                                                // One ErrorDetail serves every image of this
                                                                // attachment. ocrFailure is only ever set, never
                                                                // cleared, so a single failing image is enough for
                                                                // the partial-failure report.
                                                                DistributionServer.ErrorDetail resultDocx = new DistributionServer.ErrorDetail();
                                                                foreach (var item2 in ListDocxImage)
                                                                {
                                                                    // A stop request ends only the image loop. The text
                                                                    // parsed so far is still appended, and the
                                                                    // attachment still takes part in the scan.
                                                                    if (m_bIsThreadRunning == false)
                                                                    {
                                                                        break;
                                                                    }
                                                                    try
                                                                    {
                                                                        // Each OCR result is added on its own line. An OCR
                                                                        // exception is ignored, and only a reported failure
                                                                        // with a message sets the partial-failure flag.
                                                                        strAttachtext = strAttachtext + Environment.NewLine + ObjOCR.OCRTesseract(item2, ref resultDocx);
                                                                        if (resultDocx.bIsSuccess == false && !string.IsNullOrEmpty(resultDocx.strErrorMessage))                                                                        
                                                                        {
                                                                            ocrFailure = true;
                                                                        }
                                                                        
                                                                    }
                                                                    catch
                                                                    {

                                                                    }
                                                                }
                                                            }

                                                            memStr.Dispose();
                                                            // OCR reports through resultDocx, not
                                                            // strErrorReturn. This flag therefore reflects only
                                                            // the text parse, since strErrorReturn was cleared
                                                            // just before it.
                                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                                            {
                                                                filefailed = true;
                                                            }
                                                        }
                                                        // A parse failure is reported instead of an OCR
                                                        // failure, never both. Either way, whatever text was
                                                        // extracted is still added to the scan.
                                                        if (filefailed)
                                                        {
                                                            string strErrorFail = "";
                                                            strErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strWarnDocxResult = "";
                                                            // The report does not include the parser's own
                                                            // message. The detail stays in strErrorReturn, which
                                                            // later attachments may overwrite.
                                                            strWarnDocxResult = "Failed : " + strErrorFail + " due to error : File can not be processed";
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strWarnDocxResult, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                        else if(ocrFailure)
                                                        {
                                                            string strOcrErrorFail = "";
                                                            strOcrErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strDocxOcrMsg = "";
                                                            strDocxOcrMsg = strOcrErrorFail + " classification partially failed as it contains unsupported images.";
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strDocxOcrMsg, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                    }
                                                    #endregion
                                                    #region Images Parser
                                                    else if ((strFileAtchExtension == ".bmp")  || (strFileAtchExtension == ".png")
                                                                    || (strFileAtchExtension == ".jpg") || (strFileAtchExtension == ".tif")
                                                                    || (strFileAtchExtension == ".ico") || (strFileAtchExtension == ".pcx")
                                                                    || (strFileAtchExtension == ".wmf") || (strFileAtchExtension == ".jpc")
                                                                    || (strFileAtchExtension == ".pnm") || (strFileAtchExtension == ".mng")
                                                                    || (strFileAtchExtension == ".raw") || (strFileAtchExtension == ".bmp")
                                                                    || (strFileAtchExtension == ".gif") || (strFileAtchExtension == ".wbmp")
                                                                    || (strFileAtchExtension == ".jp2") || (strFileAtchExtension == ".ggx")
                                                                    || (strFileAtchExtension == ".ras") || (strFileAtchExtension == ".ska")
                                                                    || (strFileAtchExtension == ".psd") || (strFileAtchExtension == ".jpeg")
                                                                    || (strFileAtchExtension == ".tiff") || (strFileAtchExtension == ".pgx")
                                                                    || (strFileAtchExtension == ".webp") || (strFileAtchExtension == ".heif")
                                                                    || (strFileAtchExtension == ".svg") || (strFileAtchExtension == ".ai")
                                                                    || (strFileAtchExtension == ".eps") || (strFileAtchExtension == ".jpe")
                                                                    || (strFileAtchExtension == ".fpix")
                                                                    || (strFileAtchExtension == ".fpx")
                                                                    || (strFileAtchExtension == ".pict")
                                                                    || (strFileAtchExtension == ".pct")
                                                                    || (strFileAtchExtension == ".pntg")
                                                                    || (strFileAtchExtension == ".qtif")
                                                                    || (strFileAtchExtension == ".sgi")
                                                                    || (strFileAtchExtension == ".tga")
                                                                    || (strFileAtchExtension == ".tpic")
                                                                    || (strFileAtchExtension == ".wmf")
                                                                    || (strFileAtchExtension == ".wmz")
                                                                    || (strFileAtchExtension == ".dds")
                                                                    || (strFileAtchExtension == ".apng")
                                                                    || (strFileAtchExtension == ".cur")
                                                                    || (strFileAtchExtension == ".jfif")
                                                                    || (strFileAtchExtension == ".jfi")
                                                                    || (strFileAtchExtension == ".webp")
                                                                    || (strFileAtchExtension == ".arw")
                                                                    || (strFileAtchExtension == ".cr2")
                                                                    || (strFileAtchExtension == ".nrw")
                                                                    || (strFileAtchExtension == ".k25")
                                                                    || (strFileAtchExtension == ".dib")
                                                                    || (strFileAtchExtension == ".heif")
                                                                    || (strFileAtchExtension == ".heic")
                                                                    || (strFileAtchExtension == ".ind")
                                                                    || (strFileAtchExtension == ".indd")
                                                                    || (strFileAtchExtension == ".indt")
                                                                    || (strFileAtchExtension == ".j2k")
                                                                    || (strFileAtchExtension == ".jpf")
                                                                    || (strFileAtchExtension == ".jpx")
                                                                    || (strFileAtchExtension == ".jpm")
                                                                    || (strFileAtchExtension == ".mj2")
                                                                    || (strFileAtchExtension == ".svg")
                                                                    || (strFileAtchExtension == ".svgz")
                                                                    || (strFileAtchExtension == ".eps")
                                                                    || (strFileAtchExtension == ".emf")
                                                                    || (strFileAtchExtension == ".emz")
                                                                    || (strFileAtchExtension == ".ai")
                                                                    || (strFileAtchExtension == ".jif")
                                                                    || (strFileAtchExtension == ".tga"))

                                                    {
                                                        DistributionServer.ErrorDetail resultOCR = new DistributionServer.ErrorDetail();
                                                        
                                                        // The image is built from the bytes but the result
                                                        // is not used in this method.
                                                        ByteToImage(fileBytes);

                                                        if (m_bOCREnable)
                                                        {
                                                            // bWriteInDrive is always true here, so
                                                            // images are always written to disk and OCR'd from
                                                            // the file. The stream-based branch never runs.
                                                            if (bWriteInDrive)
                                                            {
                                                                // The file name is cut down to its last path part,
                                                                // so a name with separators cannot write outside
                                                                // m_FilePathWriteInDrive.
                                                                string strfilewriteinpicdrive = WriteFileInDrive(tempStream, m_FilePathWriteInDrive, GetAttachmentFileName(strAttachmentName));
                                                                // OCR reads the written file by its path. Its text
                                                                // replaces strAttachtext outright, because an image
                                                                // attachment has no other text to keep.
                                                                strAttachtext = ObjOCR.OCRTesseract(strfilewriteinpicdrive, ref resultOCR);
                                                                try
                                                                {
                                                                    // The temporary image is deleted whether OCR
                                                                    // succeeded or not. An IOException from a locked
                                                                    // file is ignored and leaves the file behind.
                                                                    if (File.Exists(strfilewriteinpicdrive))
                                                                    {
                                                                        File.Delete(strfilewriteinpicdrive);
                                                                    }
                                                                }
                                                                catch (IOException ex1)
                                                                {
                                                                    ex1.Message.ToString();
                                                                }
                                                            }
                                                            else
                                                            {
                                                                strAttachtext = ObjOCR.OCRTesseract(tempStream, ref resultOCR);
                                                            }
                                                        }
                                                        // When OCR is disabled, resultOCR stays new, so no
                                                        // error is reported and the image adds no text.
                                                        if (!string.IsNullOrEmpty(resultOCR.strErrorMessage))
                                                        {
                                                            string strErrorFail = "";
                                                            strErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strMessage = "";
                                                            // This known error text gets the same short wording
                                                            // used elsewhere. Any other OCR error is passed
                                                            // through in full after the attachment name.
                                                            if (resultOCR.strErrorMessage.Contains("End of Central Directory"))
                                                            {
                                                                strMessage = strErrorFail + " can not be processed.";
                                                            }
                                                            else
                                                            {
                                                                strMessage = "Failed : " + strErrorFail + " due to error : " + resultOCR.strErrorMessage;
                                                            }
                                                            WriteErrorLog(strMessage);
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMessage, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                    }
                                                    #endregion
                                                    #region PDF Parser
                                                    else if (strFileAtchExtension == ".pdf")
                                                    {
                                                        bool PdfFailed = false;
                                                        bool ocrFailure = false;
                                                        using (var memStr = new MemoryStream(fileBytes))
                                                        {

                                                            string strFileResult = "";
                                                            // Shared by every page image below. ocrFailure keeps
                                                            // the first failure seen even if later images
                                                            // succeed.
                                                            DistributionServer.ErrorDetail resultOCR = new DistributionServer.ErrorDetail();
                                                            // The PDF text parser reports failure through
                                                            // strFileResult, not strErrorReturn.
                                                            ObjDDCRead.GetTextFromPDF(fileBytes, ref strAttachtext, ref strFileResult, m_bIsThreadRunning);
                                                            // The stop flag was passed to GetTextFromPDF by
                                                            // value, so that call saw the flag as it stood when
                                                            // it started. This block and its loop read the field
                                                            // again.
                                                            if (m_bOCREnable)
                                                            {
                                                                // Page images are taken from tempStream, which was
                                                                // rewound before the parser chain, while the text
                                                                // came from fileBytes.
                                                                List<Stream> Listpdfimg = ObjOCR.GetImageFromPDF(tempStream);
                                                                foreach (var item2 in Listpdfimg)
                                                                {
                                                                    if (m_bIsThreadRunning == false)
                                                                    {
                                                                        break;
                                                                    }
                                                                    try
                                                                    {
                                                                        strAttachtext = strAttachtext + Environment.NewLine + ObjOCR.OCRTesseract(item2, ref resultOCR);
                                                                        // Unlike the other formats, any OCR result that is
                                                                        // not a success counts as partial failure for PDFs,
                                                                        // even if it has no message.
                                                                        if (resultOCR.bIsSuccess == false)
                                                                        {
                                                                            ocrFailure = true;
                                                                        }
                                                                    }
                                                                    catch
                                                                    {

                                                                    }
                                                                }
                                                            }

                                                            // The PDF parser signals failure through
                                                            // strFileResult. strErrorReturn is neither cleared
                                                            // nor read in this branch.
                                                            if (!string.IsNullOrEmpty(strFileResult))
                                                            {
                                                                PdfFailed = true;
                                                            }
                                                        }
                                                        if (PdfFailed)
                                                        {
                                                            string strErrorFail = "";
                                                            strErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strWarnPdfResult = "";
                                                            strWarnPdfResult = "Failed : " + strErrorFail + " due to error : File can not be processed";
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strWarnPdfResult, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                        else if (ocrFailure)
                                                        {
                                                            string strOcrErrorFail = "";
                                                            strOcrErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strPdfOcrMsg = "";
                                                            strPdfOcrMsg = strOcrErrorFail + " classification partially failed as it contains unsupported images.";
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strPdfOcrMsg, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                    }
                                                    #endregion
                                                    #region xlsx & xlsm files parser
                                                    else if ((strFileAtchExtension == ".xlsx") || (strFileAtchExtension == ".xlsm") )
                                                    {
                                                        bool xlsxfailed = false;
                                                        bool ocrFailure = false;

                                                        using (var memStr = new MemoryStream(fileBytes))
                                                        {
                                                            // Cleared so that only ParseDataForExcel can mark
                                                            // the workbook as failed. Picture OCR reports
                                                            // through resultExcel instead.
                                                            strErrorReturn = "";
                                                            // For spreadsheets, only the shared strings part is
                                                            // parsed. Numbers and inline cell values kept
                                                            // elsewhere are not included.
                                                            strAttachtext = ParseDataForExcel(memStr, "", "xl/sharedStrings.xml", ref strErrorReturn);

                                                            if (m_bOCREnable)
                                                            {

                                                                // Workbook pictures come from GetImageFromCells,
                                                                // while the document branches use GetImageFromWords.
                                                                List<Stream> ListExcelImage = ObjOCR.GetImageFromCells(tempStream);
                                                                DistributionServer.ErrorDetail resultExcel = new DistributionServer.ErrorDetail();
                                                                foreach (var item2 in ListExcelImage)
                                                                {
                                                                    if (m_bIsThreadRunning == false)
                                                                    {
                                                                        break;
                                                                    }
                                                                    try
                                                                    {
                                                                        strAttachtext = strAttachtext + Environment.NewLine + ObjOCR.OCRTesseract(item2, ref resultExcel);
                                                                        if (resultExcel.bIsSuccess == false && !string.IsNullOrEmpty(resultExcel.strErrorMessage))
                                                                        {
                                                                            ocrFailure = true;
                                                                        }
                                                                    }
                                                                    catch
                                                                    {

                                                                    }
                                                                }
                                                            }

                                                            memStr.Dispose();
                                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                                            {
                                                                xlsxfailed = true;
                                                            }
                                                        }
                                                        if (xlsxfailed)
                                                        {
                                                            string strErrorFail = "";
                                                            strErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strWarnExcelResult = "";
                                                            strWarnExcelResult = "Failed : " + strErrorFail + " due to error : File can not be processed";
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strWarnExcelResult, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                        else if (ocrFailure)
                                                        {
                                                            string strOcrErrorFail = "";
                                                            strOcrErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strExcelOcrMsg = "";
                                                            strExcelOcrMsg = strOcrErrorFail + " classification partially failed as it contains unsupported images.";
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strExcelOcrMsg, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                    }
                                                    #endregion
                                                    #region pptx & pptm files parser
                                                    else if ((strFileAtchExtension == ".pptx") || (strFileAtchExtension == ".pptm"))
                                                    {
                                                        bool pptxfailed = false;
                                                        bool ocrFailure = false;

                                                        using (var memStr = new MemoryStream(fileBytes))
                                                        {
                                                            // Cleared so that the presentation parse alone
                                                            // decides pptxfailed.
                                                            strErrorReturn = "";
                                                            // Only the first slide's XML is named for the
                                                            // presentation parse. Whether other slides are read
                                                            // depends on ParseDataForPptx.
                                                            strAttachtext = ParseDataForPptx(memStr, "", "ppt/slides/slide1.xml", ref strErrorReturn);

                                                            if (m_bOCREnable)
                                                            {
                                                                // GetImageFromSlides supplies the presentation's
                                                                // pictures. As in the other branches, an exception
                                                                // from a single picture is swallowed by the empty
                                                                // catch.
                                                                List<Stream> ListPptxImage = ObjOCR.GetImageFromSlides(tempStream);
                                                                DistributionServer.ErrorDetail resultPptx = new DistributionServer.ErrorDetail();
                                                                foreach (var item2 in ListPptxImage)
                                                                {
                                                                    if (m_bIsThreadRunning == false)
                                                                    {
                                                                        break;
                                                                    }
                                                                    try
                                                                    {
                                                                        strAttachtext = strAttachtext + Environment.NewLine + ObjOCR.OCRTesseract(item2, ref resultPptx);
                                                                        if (resultPptx.bIsSuccess == false && !string.IsNullOrEmpty(resultPptx.strErrorMessage))
                                                                        {
                                                                            ocrFailure = true;
                                                                        }
                                                                    }
                                                                    catch
                                                                    {

                                                                    }
                                                                }
                                                            }

                                                            memStr.Dispose();
                                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                                            {
                                                                pptxfailed = true;
                                                            }
                                                        }
                                                        if (pptxfailed)
                                                        {
                                                            string strErrorFail = "";
                                                            strErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strWarnpptResult = "";
                                                            strWarnpptResult = "Failed : " + strErrorFail + " due to error : File can not be processed";
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strWarnpptResult, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                        else if (ocrFailure)
                                                        {
                                                            string strOcrErrorFail = "";
                                                            strOcrErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strPptxOcrMsg = "";
                                                            strPptxOcrMsg = strOcrErrorFail + " classification partially failed as it contains unsupported images.";
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strPptxOcrMsg, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                    }
                                                    #endregion
                                                    #region odt, ott, ods, ots, odp files parser
                                                    
                                                    else if ((strFileAtchExtension == ".odt") || (strFileAtchExtension == ".ott")|| (strFileAtchExtension == ".ods")|| (strFileAtchExtension == ".ots")
                                                        || (strFileAtchExtension == ".odp"))
                                                    {
                                                        bool odtfailed = false;
                                                        bool ocrFailure = false;
                                                        using (var memStr = new MemoryStream(fileBytes))
                                                        {
                                                            strErrorReturn = "";
                                                            // All five OpenDocument types share this parser and
                                                            // the "content.xml" part name. The spreadsheet and
                                                            // presentation types go through the same call as the
                                                            // text types.
                                                            strAttachtext = ParseDataForODTAndODS(memStr, "", "content.xml", ref strErrorReturn);

                                                            if (m_bOCREnable)
                                                            {
                                                                // OpenDocument pictures are pulled with
                                                                // GetImageFromWords, the same extractor used for
                                                                // word-processing files.
                                                                List<Stream> ListOdtImage = ObjOCR.GetImageFromWords(tempStream);
                                                                DistributionServer.ErrorDetail resultOdt = new DistributionServer.ErrorDetail();
                                                                foreach (var item2 in ListOdtImage)
                                                                {
                                                                    if (m_bIsThreadRunning == false)
                                                                    {
                                                                        break;
                                                                    }
                                                                    try
                                                                    {
                                                                        strAttachtext = strAttachtext + Environment.NewLine + ObjOCR.OCRTesseract(item2, ref resultOdt);
                                                                        if (resultOdt.bIsSuccess == false && !string.IsNullOrEmpty(resultOdt.strErrorMessage))
                                                                        {
                                                                            ocrFailure = true;
                                                                        }
                                                                    }
                                                                    catch
                                                                    {

                                                                    }
                                                                }
                                                            }

                                                            memStr.Dispose();
                                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                                            {
                                                                odtfailed = true;
                                                            }
                                                        }
                                                        if (odtfailed)
                                                        {
                                                            string strErrorFail = "";
                                                            strErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strWarnOdtResult = "";
                                                            strWarnOdtResult = "Failed : " + strErrorFail + " due to error : File can not be processed";
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strWarnOdtResult, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                        else if (ocrFailure)
                                                        {
                                                            string strOcrErrorFail = "";
                                                            strOcrErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strOdtOcrMsg = "";
                                                            strOdtOcrMsg = strOcrErrorFail + " classification partially failed as it contains unsupported images.";
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strOdtOcrMsg, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                    }
                                                    #endregion
                                                    #region vor files parser
                                                    else if (strFileAtchExtension == ".vor")
                                                    {
                                                        // Only .vor reaches this branch. .wps is in the
                                                        // plain-text list further down the chain, so
                                                        // ParseDataForVorAndWps is not called for it.
                                                        bool Vorfailed = false;
                                                        bool vorocrfailed = false;
                                                        using (var memStr = new MemoryStream(fileBytes))
                                                        {
                                                            strErrorReturn = "";
                                                            strAttachtext = ParseDataForVorAndWps(memStr, "", "content.xml", ref strErrorReturn);

                                                            if (m_bOCREnable)
                                                            {
                                                                List<Stream> ListVorImage = ObjOCR.GetImageFromWords(tempStream);
                                                                DistributionServer.ErrorDetail resultVor = new DistributionServer.ErrorDetail();
                                                                foreach (var item2 in ListVorImage)
                                                                {
                                                                    if (m_bIsThreadRunning == false)
                                                                    {
                                                                        break;
                                                                    }
                                                                    try
                                                                    {
                                                                        strAttachtext = strAttachtext + Environment.NewLine + ObjOCR.OCRTesseract(item2, ref resultVor);
                                                                        if (resultVor.bIsSuccess == false && !string.IsNullOrEmpty(resultVor.strErrorMessage))
                                                                        {
                                                                            vorocrfailed = true;
                                                                        }
                                                                    }
                                                                    catch
                                                                    {

                                                                    }
                                                                }
                                                            }

                                                            memStr.Dispose();
                                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                                            {
                                                                Vorfailed = true;
                                                            }
                                                        }
                                                        if (Vorfailed)
                                                        {
                                                            string strErrorFail = "";
                                                            strErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strWarnvorResult = "";
                                                            strWarnvorResult = "Failed : " + strErrorFail + " due to error : File can not be processed";
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strWarnvorResult, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                        else if (vorocrfailed)
                                                        {
                                                            string strOcrErrorFail = "";
                                                            strOcrErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strVorOcrMsg = "";
                                                            strVorOcrMsg = strOcrErrorFail + " classification partially failed as it contains unsupported images.";
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strVorOcrMsg, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                    }
                                                    #endregion
                                                    #region sdc, sdw, stc, stw, slk, sxc & sxw files parser

                                                    else if ((strFileAtchExtension == ".sdc") || (strFileAtchExtension == ".sdw")|| (strFileAtchExtension == ".stc")|| (strFileAtchExtension == ".stw")
                                                        || (strFileAtchExtension == ".slk")|| (strFileAtchExtension == ".sxc")||(strFileAtchExtension == ".sxw"))
                                                    {
                                                        bool sdcfailed = false;
                                                        bool sdcocrfailed = false;
                                                        using (var memStr = new MemoryStream(fileBytes))
                                                        {
                                                            strErrorReturn = "";
                                                            // The extensions .sdc, .sdw, .stc, .stw, .sxc, .sxw
                                                            // and .slk all go to ParseDataForSdcAll with the
                                                            // "content.xml" part name.
                                                            strAttachtext = ParseDataForSdcAll(memStr, "", "content.xml", ref strErrorReturn);

                                                            if (m_bOCREnable)
                                                            {
                                                                List<Stream> ListSdcImage = ObjOCR.GetImageFromWords(tempStream);
                                                                DistributionServer.ErrorDetail sdcOCRResult = new DistributionServer.ErrorDetail();
                                                                foreach (var item2 in ListSdcImage)
                                                                {
                                                                    if (m_bIsThreadRunning == false)
                                                                    {
                                                                        break;
                                                                    }
                                                                    try
                                                                    {
                                                                        strAttachtext = strAttachtext + Environment.NewLine + ObjOCR.OCRTesseract(item2, ref sdcOCRResult);
                                                                        if (sdcOCRResult.bIsSuccess == false && !string.IsNullOrEmpty(sdcOCRResult.strErrorMessage))
                                                                        {
                                                                            sdcocrfailed = true;
                                                                        }
                                                                    }
                                                                    catch
                                                                    {

                                                                    }
                                                                }
                                                            }

                                                            memStr.Dispose();
                                                            if (!string.IsNullOrEmpty(strErrorReturn))
                                                            {
                                                                sdcfailed = true;
                                                            }
                                                        }
                                                        if (sdcfailed)
                                                        {
                                                            string strErrorFail = "";
                                                            strErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strWarnsdcResult = "";
                                                            strWarnsdcResult = "Failed : " + strErrorFail + " due to error : File can not be processed";
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strWarnsdcResult, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                        else if (sdcocrfailed)
                                                        {
                                                            string strOcrErrorFail = "";
                                                            strOcrErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strSdcOcrMsg = "";
                                                            strSdcOcrMsg = strOcrErrorFail + " classification partially failed as it contains unsupported images.";
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strSdcOcrMsg, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                    }
                                                    #endregion

                                                    #region txt files parser

                                                    else if (strFileAtchExtension == ".txt")
                                                    {
                                                        // fileBytes cannot be null here, because of the
                                                        // check above. Decoding as UTF-8 also picks up any
                                                        // zero padding from GetBuffer, and the Replace
                                                        // removes it.
                                                        if(fileBytes != null)
                                                        {
                                                            strAttachtext = Encoding.UTF8.GetString(fileBytes);                                                          
                                                            strAttachtext = strAttachtext.Replace("\0", string.Empty);
                                                        }
                                                       
                                                    }
                                                   
                                                    #endregion
                                                    else if ((strFileAtchExtension == ".rtf") || (strFileAtchExtension == ".log") || (strFileAtchExtension == ".doc")
                                                        || (strFileAtchExtension == ".mht")
                                                        || (strFileAtchExtension == ".csv") || (strFileAtchExtension == ".xml") || (strFileAtchExtension == ".dat")
                                                        
                                                        || (strFileAtchExtension == ".css") || (strFileAtchExtension == ".ini")  || (strFileAtchExtension == ".cxx")
                                                        || (strFileAtchExtension == ".sln")
                                                        || (strFileAtchExtension == ".udt") || (strFileAtchExtension == ".user") || (strFileAtchExtension == ".vbproj") || (strFileAtchExtension == ".vspscc")
                                                        || (strFileAtchExtension == ".vsscc") || (strFileAtchExtension == ".vssscc") || (strFileAtchExtension == ".xsl") || (strFileAtchExtension == ".ascx")
                                                        || (strFileAtchExtension == ".asm") || (strFileAtchExtension == ".asp") || (strFileAtchExtension == ".aspx") || (strFileAtchExtension == ".bas")
                                                        || (strFileAtchExtension == ".bat") || (strFileAtchExtension == ".c") || (strFileAtchExtension == ".cls") || (strFileAtchExtension == ".cmd")
                                                        || (strFileAtchExtension == ".cpp") || (strFileAtchExtension == ".cs") || (strFileAtchExtension == ".csproj") || (strFileAtchExtension == ".def")
                                                        || (strFileAtchExtension == ".dic") || (strFileAtchExtension == ".h") || (strFileAtchExtension == ".hhc") || (strFileAtchExtension == ".hpp")
                                                        || (strFileAtchExtension == ".hta") || (strFileAtchExtension == ".htm") || (strFileAtchExtension == ".htt") || (strFileAtchExtension == ".htw")
                                                        || (strFileAtchExtension == ".htx") || (strFileAtchExtension == ".hxx") || (strFileAtchExtension == ".ics") || (strFileAtchExtension == ".idl")
                                                        || (strFileAtchExtension == ".inc") || (strFileAtchExtension == ".inl") || (strFileAtchExtension == ".jav") || (strFileAtchExtension == ".java")
                                                        || (strFileAtchExtension == ".js") || (strFileAtchExtension == ".lst") || (strFileAtchExtension == ".mhtml") || (strFileAtchExtension == ".one")
                                                        || (strFileAtchExtension == ".pl") || (strFileAtchExtension == ".pps") || (strFileAtchExtension == ".reg")
                                                        || (strFileAtchExtension == ".resx") || (strFileAtchExtension == ".viw") || (strFileAtchExtension == ".vsx") || (strFileAtchExtension == ".vtx")
                                                        || (strFileAtchExtension == ".wri") || (strFileAtchExtension == ".wtx") || (strFileAtchExtension == ".xlb") || (strFileAtchExtension == ".xlc")
                                                        || (strFileAtchExtension == ".xslt") || (strFileAtchExtension == ".dif") 
                                                        || (strFileAtchExtension == ".pages")
                                                        || (strFileAtchExtension == ".wpd") || (strFileAtchExtension == ".wps") || (strFileAtchExtension == ".tex") || (strFileAtchExtension == ".wks")
                                                        || (strFileAtchExtension == ".rgs") || (strFileAtchExtension == ".scc") || (strFileAtchExtension == ".shtm") || (strFileAtchExtension == ".shtml")
                                                        || (strFileAtchExtension == ".vdx") || (strFileAtchExtension == ".rc") || (strFileAtchExtension == ".udl")
                                                        || (strFileAtchExtension == ".usr")
                                                        || (strFileAtchExtension == ".html"))
                                                    {
                                                        // The result is not used. The decoding below reads
                                                        // all of fileBytes.
                                                        byte[] bytes = fileBytes
                                                                                .TakeWhile(b => b != 0)
                                                                                .ToArray();
                                                        // Decoded as UTF-8, as the .txt branch does, so
                                                        // non-ASCII text in these files can match patterns.
                                                        // Zero padding is not removed here, but it is
                                                        // stripped before the scan.
                                                        strAttachtext = System.Text.Encoding.UTF8.GetString(fileBytes);
                                                        // Set when any OCR call for this attachment reports
                                                        // failure with a message. Only this flag can raise a
                                                        // report in this branch, because UTF-8 decoding with
                                                        // the default fallback replaces bad bytes instead of
                                                        // throwing.
                                                        bool ocrFailureForAscii = false;
                                                        // OCR runs only for extensions listed in
                                                        // OCRFileExtention. Files in this branch are read as
                                                        // plain text and have no embedded images to extract
                                                        // otherwise.
                                                        if (m_bOCREnable && OCRFileExtention.Contains(strFileAtchExtension))
                                                        {
                                                            var innerstream = ObjOCR.GetImageFromWords(tempStream);
                                                            DistributionServer.ErrorDetail resultOther = new DistributionServer.ErrorDetail();
                                                            foreach (var item2 in innerstream)
                                                            {
                                                                if (m_bIsThreadRunning == false)
                                                                {
                                                                    break;
                                                                }
                                                                try
                                                                {
                                                                    // OCR text is added after the decoded file text, one
                                                                    // picture per line.
                                                                    strAttachtext = strAttachtext + Environment.NewLine + ObjOCR.OCRTesseract(item2, ref resultOther);
                                                                    if (resultOther.bIsSuccess == false && !string.IsNullOrEmpty(resultOther.strErrorMessage))
                                                                    {
                                                                        ocrFailureForAscii = true;
                                                                    }

                                                                }
                                                                catch
                                                                {

                                                                }
                                                            }
                                                        }
                                                        if (ocrFailureForAscii)
                                                        {
                                                            string strOcrErrorFail = "";
                                                            strOcrErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strOtherOcrmsg = "";
                                                            strOtherOcrmsg = strOcrErrorFail + " classification partially failed as it contains unsupported images.";
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strOtherOcrmsg, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // IFilter reads from a path, so the attachment is
                                                        // written to a temporary file first and deleted
                                                        // afterwards.
                                                        string strfilewriteindrive = WriteFileInDrive(tempStream, m_FilePathWriteInDrive, GetAttachmentFileName(strAttachmentName));
                                                        try
                                                        {
                                                            strAttachtext = "";
                                                            // strAttachtext is cleared first, so a throwing call
                                                            // leaves empty text rather than a partial value. The
                                                            // error then comes from the catch below.
                                                            strAttachtext = ObjDDCRead.ReadFileByIFilter(strfilewriteindrive, ref strErrorReturn);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            strErrorReturn = ex.Message;
                                                        }

                                                        if (m_bOCREnable)
                                                        {

                                                            // ocrFailure exists only inside the OCR-enabled
                                                            // block. With OCR off, this branch can report only
                                                            // the IFilter error.
                                                            bool ocrFailure = false;
                                                            

                                                            // Only extensions listed in OCRFileExtention get
                                                            // their pictures extracted here. The others are read
                                                            // by IFilter alone, even with OCR on.
                                                            if (OCRFileExtention.Contains(strFileAtchExtension))
                                                            {
                                                                var innerstream = ObjOCR.GetImageFromWords(tempStream);
                                                                DistributionServer.ErrorDetail resultOther = new DistributionServer.ErrorDetail();
                                                                foreach (var item2 in innerstream)
                                                                {
                                                                    if (m_bIsThreadRunning == false)
                                                                    {
                                                                        break;
                                                                    }
                                                                    try
                                                                    {
                                                                        strAttachtext = strAttachtext + Environment.NewLine + ObjOCR.OCRTesseract(item2, ref resultOther);
                                                                        if (resultOther.bIsSuccess == false && !string.IsNullOrEmpty(resultOther.strErrorMessage))
                                                                        {
                                                                            ocrFailure = true;
                                                                        }
                                                                        
                                                                    }
                                                                    catch
                                                                    {

                                                                    }
                                                                }
                                                            }
                                                            if (ocrFailure)
                                                            {
                                                                string strOcrErrorFail = "";
                                                                strOcrErrorFail = "Attachment Name : " + strAttachmentName;
                                                                string strOtherOcrmsg = "";
                                                                strOtherOcrmsg = strOcrErrorFail + " classification partially failed as it contains unsupported images.";
                                                                DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strOtherOcrmsg, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                            }
                                                            
                                                        }
                                                        // strErrorReturn may still hold an older message if
                                                        // ReadFileByIFilter leaves it unchanged on success.
                                                        // A stale error can then be reported against this
                                                        // attachment.
                                                        if (!string.IsNullOrEmpty(strErrorReturn))
                                                        {
                                                            string strErrorFail = "";
                                                            strErrorFail = "Attachment Name : " + strAttachmentName;
                                                            string strMessage = "";
                                                            // Known error texts are mapped to short messages for
                                                            // the user. Any other error is passed through word
                                                            // for word.
                                                            if (strErrorReturn.Contains("End of Central Directory"))
                                                            {
                                                                strMessage = strErrorFail + " can not be processed.";
                                                            }
                                                            else if (strErrorReturn.Contains("No IFilter defined for"))
                                                            {
                                                                strMessage = strErrorFail + " file type is not supported.";
                                                            }
                                                            else
                                                            {
                                                                strMessage = "Failed : " + strErrorFail + " due to error : " + strErrorReturn;
                                                            }
                                                            WriteErrorLog(strMessage);
                                                            DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMessage, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                        }
                                                        try
                                                        {
                                                            // The temporary file is removed after the text and
                                                            // any error report are done. IOException and any
                                                            // other exception from the delete are both ignored,
                                                            // which leaves the file in place.
                                                            if (File.Exists(strfilewriteindrive))
                                                            {
                                                                File.Delete(strfilewriteindrive);
                                                            }
                                                        }
                                                        catch (IOException ex1)
                                                        {
                                                            ex1.Message.ToString();
                                                        }
                                                        catch
                                                        {

                                                        }
                                                    }
                                                    // Text from each attachment is joined with a space
                                                    // so words from one attachment do not run into the
                                                    // next.
                                                    strAttachments = strAttachments + strAttachtext + " ";
                                                    // Setting fileBytes and fileattachment to null drops
                                                    // this method's references to the attachment before
                                                    // the next one is loaded.
                                                    if (fileBytes != null)
                                                    {
                                                        fileBytes = null;
                                                    }

                                                    if (fileattachment != null)
                                                    {
                                                        fileattachment = null;
                                                    }
                                                    // The stream is closed only on this path.
                                                    // Attachments that take the IFilter else branch or a
                                                    // skip keep their stream until it is collected.
                                                    if (tempStream != null)
                                                    {
                                                        // Closing here ends this stream's use before the
                                                        // using block disposes the StreamReader around it,
                                                        // which closes the stream again. Closing a stream
                                                        // twice is allowed.
                                                        tempStream.Close();
                                                        tempStream = null;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Extensions not on the supported list still get an
                                                // IFilter attempt. If no filter is registered, this
                                                // is reported as "file type is not supported".
                                                byte[] fileBytes = null;
                                                // As in the listed-extension path, disposing the
                                                // StreamReader at the end of this block also
                                                // disposes tempStream, so every use of the stream
                                                // must stay inside the block.
                                                using (TextReader textReader = new StreamReader(tempStream))
                                                {
                                                    // Rewinding puts the stream back at its first byte
                                                    // before it is handed to WriteFileInDrive.
                                                    tempStream.Seek(0, SeekOrigin.Begin);
                                                    fileBytes = tempStream.GetBuffer();
                                                    if (fileBytes == null)
                                                    {
                                                        continue;
                                                    }
                                                    
                                                    // Every unlisted extension is written to disk
                                                    // because IFilter needs a file path. The name is
                                                    // first cut down to its last part.
                                                    string strfilewriteindrive = WriteFileInDrive(tempStream, m_FilePathWriteInDrive, GetAttachmentFileName(strAttachmentName));
                                                    string strText = "";
                                                    try
                                                    {
                                                        // strText is the only text this branch adds. No OCR
                                                        // runs for unlisted extensions, even when OCR is
                                                        // enabled.
                                                        strText = ObjDDCRead.ReadFileByIFilter(strfilewriteindrive, ref strErrorReturn);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        strErrorReturn = ex.Message;
                                                    }
                                                    // Reports here use the same three wordings as the
                                                    // IFilter branch for listed extensions, so both
                                                    // paths look alike in the error log.
                                                    if (!string.IsNullOrEmpty(strErrorReturn))
                                                    {
                                                        string strErrorFail = "";
                                                        strErrorFail = "Attachment Name : " + strAttachmentName;
                                                        string strMessage = "";
                                                        if (strErrorReturn.Contains("End of Central Directory"))
                                                        {
                                                            strMessage = strErrorFail + " can not be processed.";
                                                        }

                                                        else if (strErrorReturn.Contains("No IFilter defined for"))
                                                        {
                                                            strMessage = strErrorFail + " file type is not supported.";
                                                        }
                                                        else
                                                        {
                                                            strMessage = "Failed : " + strErrorFail + " due to error : " + strErrorReturn;
                                                        }
                                                        WriteErrorLog(strMessage);
                                                        DumpExchError("DCEX", Objprofile.AgentInfo.Server, objMailboxFolderListWithPath.strFolderPath, strMessage, DateTime.Now, "low", Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strIdMessageId, strItemSubject, objMailboxFolderListWithPath.strMbName, strEmailDeliveryTime);
                                                    }
                                                    try
                                                    {
                                                        if (File.Exists(strfilewriteindrive))
                                                        {
                                                            File.Delete(strfilewriteindrive);
                                                        }
                                                    }
                                                    catch (IOException ex1)
                                                    {
                                                        ex1.Message.ToString();
                                                    }
                                                    catch
                                                    {

                                                    }
                                                    // Whatever IFilter returned is appended even when an
                                                    // error was reported, so partial text still takes
                                                    // part in the scan.
                                                    strAttachments = strAttachments + strText + " ";
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // When reading attachments fails early, or the collection
                                    // cannot be loaded, the body and subject are still scanned
                                    // here, and the combined scan after the loop runs as well.
                                    string strBodyNew = strBody + " " + strItemSubject;
                                    // This else belongs to the file-attachment test, so it runs
                                    // once for every attachment that is not a file attachment.
                                    // Each such attachment triggers its own body-and-subject scan
                                    // before the combined scan after the loop. An item with two
                                    // attached messages is scanned this way twice.
                                    strBodyNew = strBodyNew.Replace("\0", "");
                                    strBodyNew = strBodyNew.Replace("ï¿½", "");
                                  
                                    ObjDataDiscovery.GetSensitiveInfo(strBodyNew, ref resultNotification, ref strSenstivePatterns, ref strGALMEREXEmailPath);
                                   
                                }
                            }
                            // Attachment text comes first, then the body, then the subject,
                            // separated by spaces. For example, attachment text "A" with body "B"
                            // and subject "S" gives "A  B S", with two spaces after "A", because
                            // each attachment's text already ends in one.
                            strAttachments = strAttachments + " " + strBody + " " + strItemSubject;
                            // The pattern list is cleared so only the combined scan below decides
                            // the patterns stored on the item. Results from the link-share scan
                            // above are replaced.
                            strSenstivePatterns = "";
                            strAttachments = strAttachments.Replace("\0", "");
                            strAttachments = strAttachments.Replace("ï¿½", "");
                          
                            // The body and subject are scanned together with all the attachment
                            // text, so one pass covers the whole item.
                            ObjDataDiscovery.GetSensitiveInfo(strAttachments, ref resultNotification, ref strSenstivePatterns, ref strGALMEREXEmailPath);
                            
                        }
                        // When the scan reports failure, no record is built and nothing is added
                        // to the batch. The tagging further down still runs with whatever
                        // strGALMEREXEmailPath holds.
                        if (resultNotification.bIsSuccess)
                        {
                            if (string.IsNullOrEmpty(strGALMEREXEmailPath))
                            {
                                strGALMEREXEmailPath = "";
                            }
                            else
                            {
                                // Markup shorter than 10 characters is treated as no finding, so
                                // the item is tagged without a path.
                                if (strGALMEREXEmailPath.Length < 10)
                                {
                                    // For example, an empty wrapper "<ps></ps>" is nine characters
                                    // long and is cleared here. Such an item then gets no ItemTag
                                    // or ClassifyTag value.
                                    strGALMEREXEmailPath = "";
                                }
                                else
                                {

                                    DateTime nowTimeDisc = DateTime.Now;
                                    // The discovery stamp uses this machine's local clock, while
                                    // the delivery stamp uses the service's time zone. Both use
                                    // the yyyy_MM_dd_HH_mm_ss_tt layout.
                                    string dt = String.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", nowTimeDisc.ToString("yyyy"), nowTimeDisc.ToString("MM"), nowTimeDisc.ToString("dd"), nowTimeDisc.ToString("HH"), nowTimeDisc.ToString("mm"), nowTimeDisc.ToString("ss"), nowTimeDisc.ToString("tt"));
                                    // The wrapper tags are removed so that the split below sees
                                    // only the "<p>...</p>" findings. The wrapper is added back
                                    // once duplicates are dropped.
                                    strGALMEREXEmailPath = strGALMEREXEmailPath.Replace("<ps>", "").Replace("</ps>", "");
                                    // The findings are split on "</p>" and a part is kept only if
                                    // the text built so far does not already contain it. Duplicate
                                    // findings are removed, but so is any finding that is a
                                    // substring of an earlier one.
                                    string[] arrItem = Regex.Split(strGALMEREXEmailPath, "</p>");
                                    string output = "";
                                    foreach (string str in arrItem)
                                    {
                                        // Every string contains the empty string, so the empty
                                        // part left after the last "</p>" is always skipped. For
                                        // example, "<p>a</p><p>a</p>" splits into "<p>a", "<p>a"
                                        // and "", and only the first "<p>a" is kept.
                                        if (!output.Contains(str))
                                        {
                                            output += "</p>" + str;
                                        }
                                    }
                                    // Substring(4) removes the "</p>" placed before the first
                                    // part, and the closing tag is added back. For example,
                                    // "<p>a</p><p>b</p>" becomes "</p><p>a</p><p>b" and then
                                    // "<p>a</p><p>b</p>".
                                    strGALMEREXEmailPath = output.Substring(4) + "</p>";
                                    strGALMEREXEmailPath = "<ps>" + strGALMEREXEmailPath + "</ps>";
                                    // The message id was already stripped when it was read.
                                    // Trimming again keeps leading '<' and trailing '>' out of the
                                    // guid element.
                                    strIdMessageId = strIdMessageId.TrimStart('<').TrimEnd('>');
                                    string strRecordHeaderFormat = "<ps><mp>{0}</mp><lmdt>{1}</lmdt><lat>{2}</lat><srv>{3}</srv><pr>{4}</pr><sub>{5}</sub><mbn>{6}</mbn><guid>{7}</guid>";
                                    // This header line carries the folder path, discovery time,
                                    // delivery time, server, profile, subject, mailbox and message
                                    // id. It replaces the opening "<ps>" tag of the findings to
                                    // make one record.
                                    string strPatternFound = String.Format(strRecordHeaderFormat, objMailboxFolderListWithPath.strFolderPath.Replace("<", "LEP_SYML").Replace("> ", "LEP_SYMG"), dt, strEmailDeliveryTime, Objprofile.Dataset.Sharefolders[0].Server, Objprofile.ProfileID, strItemSubject, objMailboxFolderListWithPath.strMbName, strIdMessageId);
                                    WriteErrorLog("Pattern Found  : " + strPatternFound);
                                    // Replacing "<ps>" swaps the opening wrapper for the header,
                                    // which itself starts with "<ps>". Each record therefore reads
                                    // header, findings, then "</ps>", one record per line. For
                                    // example:
                                    // "<ps><mp>Inbox</mp>...<guid>id</guid><p>a</p></ps>".
                                    entireMailStringForProfileUpdate = entireMailStringForProfileUpdate + strGALMEREXEmailPath.Replace("<ps>", strPatternFound) + Environment.NewLine;
                                    // Counts records added since the last commit in this page, not
                                    // items scanned.
                                    ProfileCounter++;

                                }
                            }
                        }
                        // The batch is written once more than five items in a page have findings.
                        // The ProfileCounter != 0 test is already covered by > 5.
                        if (ProfileCounter != 0 && ProfileCounter > 5 && !string.IsNullOrEmpty(entireMailStringForProfileUpdate))
                        {
                            // For example, a page in which 14 items have findings commits after
                            // the 6th and after the 12th. The last 2 are written by the
                            // end-of-page commit.
                            ProfileCounter = 0;

                            // The result records are written under the profile name with the
                            // ".exch" suffix. GC runs afterwards to free the large strings built
                            // for the batch.
                            CommitToFileSuccess(entireMailStringForProfileUpdate, ".exch", m_ObjProfile.Name);
                            entireMailStringForProfileUpdate = string.Empty;

                            // WaitForPendingFinalizers blocks this thread until the finalizers
                            // queued by the collection have run, so the pause grows with the
                            // number of finalizable objects freed.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                        }
                        // Appointments are bound again as Appointment and tagged through
                        // SetPropInAppointement, so calendar items are updated the way that method
                        // requires. A failed bind leaves the item untagged, so it is rescanned on
                        // the next run.
                        if (item.ItemClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                // The id is rebuilt from the unique id string of the item bound
                                // above, so the appointment is fetched again as its own typed
                                // object.
                                Appointment appointment = Appointment.Bind(service, new ItemId(item.Id.ToString()));
                                // SetPropInAppointement receives the pattern list as well as the
                                // markup, path and checksum. For other item types,
                                // strSenstivePatterns is not written anywhere in this method.
                                SetPropInAppointement(appointment, ItemTag, ClassifyTag, emailPathTag, prfchecksumTag, strGALMEREXEmailPath, strSenstivePatterns, objMailboxFolderListWithPath.strFolderPath, m_strProfilechecksum);
                            }
                            catch (Exception ex)
                            {
                                ex.Message.ToString();
                            }
                        }
                        else
                        {
                            // ItemTag and ClassifyTag both store the same findings markup, and
                            // only when something was found. Items with no finding keep whatever
                            // tags they already had.
                            if (!string.IsNullOrEmpty(strGALMEREXEmailPath))
                            {
                                try
                                {
                                    item.SetExtendedProperty(ItemTag, strGALMEREXEmailPath);
                                }
                                catch (Exception ex)
                                {
                                    ex.Message.ToString();
                                }
                            }
                            if (!string.IsNullOrEmpty(strGALMEREXEmailPath))
                            {
                                try
                                {
                                    item.SetExtendedProperty(ClassifyTag, strGALMEREXEmailPath);
                                }
                                catch (Exception ex)
                                {
                                    ex.Message.ToString();
                                }
                            }
                            // The folder path is written for every scanned item, with or without
                            // findings. The next run's CheckItemIsIncrement can then compare it
                            // with the folder being scanned at that time.
                            if (!string.IsNullOrEmpty(objMailboxFolderListWithPath.strFolderPath))
                            {
                                try
                                {
                                    item.SetExtendedProperty(emailPathTag, objMailboxFolderListWithPath.strFolderPath);
                                }
                                catch (Exception ex)
                                {
                                    ex.Message.ToString();
                                }
                            }
                            // The current profile checksum is what marks the item as done for this
                            // profile. It is set outside a try, so a failure here ends the whole
                            // folder scan.
                            if (!string.IsNullOrEmpty(m_strProfilechecksum))
                            {
                                // A null or empty profile checksum skips this write, and the item
                                // then keeps whatever checksum it had before.
                                item.SetExtendedProperty(prfchecksumTag, m_strProfilechecksum);
                            }
                            try
                            {
                                // AlwaysOverwrite lets the tags be saved even if the item changed
                                // on the server since it was bound. A failed update is ignored, so
                                // the item is rescanned on the next run.
                                item.Update(ConflictResolutionMode.AlwaysOverwrite);
                            }
                            catch (Exception ex)
                            {
                                ex.Message.ToString();
                            }
                        }

                        // Dropping the reference lets the bound item, with its body, be collected
                        // before the next item is bound.
                        item = null;
                    }
                }
                if (findResults.TotalCount > 0)
                {
                    // The remaining count is the total minus the items handled so far, including
                    // skipped ones. It is only a guide and can be off if the folder changes while
                    // paging.
                    WriteErrorLog("Proceed Items Count : " + findResults.Items.Count + " AND Remaining Items : " + (findResults.TotalCount - lTotalItemC));
                }


                // Whatever is left in the batch for this page is written here, so findings are
                // never carried over into the next page's buffer.
                if (entireMailStringForProfileUpdate != "" && !string.IsNullOrEmpty(entireMailStringForProfileUpdate))
                {
                    ProfileCounter = 0;

                    CommitToFileSuccess(entireMailStringForProfileUpdate, ".exch", m_ObjProfile.Name);
                    entireMailStringForProfileUpdate = string.Empty;

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            if (view != null)
            {
                view = null;
            }

        }

        /// <summary>
        /// Keeps only the part after the last '\\', '/' or ':', so the attachment is written
        /// straight into the working folder. For example, "a/b\\c.pdf" gives "c.pdf". A name ending
        /// in a separator gives an empty string.
        /// </summary>
        private static string GetAttachmentFileName(string strName)
        {
            // A null name throws here. A name with no separator comes back unchanged, so
            // "notes.txt" stays "notes.txt", and "C:report.pdf" gives "report.pdf".
            int iSeparator = strName.LastIndexOfAny(new[] { '\\', '/', ':' });
            // Substring(iSeparator + 1) is valid even when the separator is the last character,
            // because that index then equals the string length.
            return iSeparator >= 0 ? strName.Substring(iSeparator + 1) : strName;
        }


        #endregion
    }
    #endregion
}
