/*
 * Decides whether an Exchange item class should be excluded from alerts, and saves an email's
 * inline file attachments to disk. The attachment export writes into the folder held in
 * m_FilePathWriteInDrive, and it stops early when m_bIsThreadRunning becomes false. Each saved
 * path is checked to make sure it stays inside that folder. Exceptions are swallowed, so callers
 * receive false or whatever list had been built so far.
 */
using System;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;
using System.Management.Automation;
using System.Configuration;
using System.Xml;using System.Linq;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Net.Mail;
using System.Net.Sockets;
using XMLManager; 



namespace LansaZo
{
    public partial class DDCExchangeOTF : IDisposable
    {
        /// <summary>
        /// Returns true only when the whole class string equals one of the listed non-mail classes,
        /// ignoring case. A null class throws inside the try block, the exception is caught, and
        /// the result is false.
        /// </summary>
        private  bool StopItemClassAlert(string strItemClass)
        {
            bool bItemClass = false;
            try
            {
                // Matching is exact rather than by prefix. For example, "IPM.CONTACT" matches, but
                // "IPM.Contact.Custom" and plain "IPM.Note" do not, so both return false.
                if (strItemClass.Equals("ipm.post", StringComparison.InvariantCultureIgnoreCase) || strItemClass.Equals("ipm.StickyNote", StringComparison.InvariantCultureIgnoreCase) || strItemClass.Equals("ipm.Appointment", StringComparison.InvariantCultureIgnoreCase) ||
   strItemClass.Equals("ipm.Appointment.Birthday", StringComparison.InvariantCultureIgnoreCase) || strItemClass.Equals("ipm.Contact", StringComparison.InvariantCultureIgnoreCase) || strItemClass.Equals("ipm.Contact.MOC.QuickContacts", StringComparison.InvariantCultureIgnoreCase) ||
  strItemClass.Equals("ipm.Contact.MOC.ImContactList", StringComparison.InvariantCultureIgnoreCase) || strItemClass.Equals("ipm.Contact.Company", StringComparison.InvariantCultureIgnoreCase) || strItemClass.Equals("ipm.Contact.GalContacts", StringComparison.InvariantCultureIgnoreCase) ||
  strItemClass.Equals("ipm.Contact.OrganizationalContacts", StringComparison.InvariantCultureIgnoreCase) || strItemClass.Equals("ipm.Contact.PeopleCentricConversationBuddies", StringComparison.InvariantCultureIgnoreCase) || strItemClass.Equals("ipm.Contact.RecipientCache", StringComparison.InvariantCultureIgnoreCase) ||
  strItemClass.Equals("ipm.Note.OutlookHomepage", StringComparison.InvariantCultureIgnoreCase) || strItemClass.Equals("ipm.Journal", StringComparison.InvariantCultureIgnoreCase) || strItemClass.Equals("ipm.Configuration", StringComparison.InvariantCultureIgnoreCase) ||
  strItemClass.Equals("ipm.Task", StringComparison.InvariantCultureIgnoreCase) || strItemClass.Equals("IPM.Activity", StringComparison.InvariantCultureIgnoreCase))
                {
                    bItemClass = true;
                }
            }

            catch (Exception Ex)
            {
                string strError = Ex.Message;
            }
            return bItemClass;
        }

        /// <summary>
        /// Binds the message and writes each inline FileAttachment into m_FilePathWriteInDrive
        /// under its own name. Non-inline attachments and item attachments are skipped. If a bind
        /// or load fails, the list collected up to that point is returned.
        /// </summary>
        public List<InLineAttachment> GetAttachmentsFromEmail(ExchangeService service, ItemId itemId)
        {
            List<InLineAttachment> ListInLineAttachment = new List<InLineAttachment>();

            try
            {
                string strFileName = "";
                // Only the Attachments property is requested here, and each file's content is
                // fetched later by Load.
                EmailMessage email = EmailMessage.Bind(service, itemId, new PropertySet(ItemSchema.Attachments));
                foreach (Microsoft.Exchange.WebServices.Data.Attachment attachment in email.Attachments)
                {
                    // The stop flag is checked for every attachment, so a stop request ends the
                    // loop and returns the files already saved.
                    if (m_bIsThreadRunning == false)
                        break;

                    InLineAttachment cInlineAttachment = new InLineAttachment();
                    if (attachment is FileAttachment)
                    {
                        if (m_bIsThreadRunning == false)
                            break;

                        if (attachment.IsInline)
                        {
                            FileAttachment fileAttachment = attachment as FileAttachment;
                            // For example, folder C:\Out and name a.png give C:\Out\a.png.
                            strFileName = m_FilePathWriteInDrive + "\\" + fileAttachment.Name;
                            // A name such as ..\x.png resolves to C:\x.png, which lies outside the
                            // folder, so it is skipped and nothing is written.
                            if (!IsPathInsideFolder(m_FilePathWriteInDrive, strFileName))
                                continue;
                            // Load with a path writes the attachment content to that file.
                            fileAttachment.Load(strFileName);
                            cInlineAttachment.strFilePath = strFileName;
                            cInlineAttachment.strFileName = fileAttachment.Name;
                            
                            ListInLineAttachment.Add(cInlineAttachment);
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                string strError = Ex.Message;
            }
            return ListInLineAttachment;
        }

        /// <summary>
        /// The trailing separator stops C:\OutOther from matching the base C:\Out\. The length test
        /// rejects the folder itself, and case is ignored as Windows paths are.
        /// </summary>
        private bool IsPathInsideFolder(string strFolder, string strPath)
        {
            string strBase = Path.GetFullPath(strFolder + "\\");
            string strFull = Path.GetFullPath(strPath);
            return strFull.Length > strBase.Length && strFull.StartsWith(strBase, StringComparison.OrdinalIgnoreCase);
        }
    }
}
