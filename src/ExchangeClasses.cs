/*
 * Plain data holders carry mailbox event details, alert records, attachment descriptions, simple
 * mail messages and folders paired with their paths. None of these types has any behaviour, and
 * none refers to another except MoveFolderListWithPath, which holds an Exchange Web Services
 * Folder. Every member is public and settable, so callers fill and read them directly.
 */
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Net.Mail;

namespace LansaZo
{
    /// <summary>
    /// Bundles a mailbox's identity and folder location with event details and two flags about
    /// skipping or hidden folders.
    /// </summary>
    public  class ExchangeEventMbList
    {
        public bool bIsFolderHidden { get; set; }
        public string strMbEmailId { get; set; }
        public string strFolderPath { get; set; }
        public string strMbName { get; set; }
        public string strEventType { get; set; }
        public string strFolderName { get; set; }
        public string strSubject { get; set; }
        public string strReserve { get; set; }
        public int iReserver { get; set; }
        public string strSkipFolderPath { get; set; }
        public bool bSkipProcessFolder { get; set; }
    }

    /// <summary>
    /// One alert entry: its time, stored both as a DateTime and as a string, message parts,
    /// addresses, a status code and a failure message.
    /// </summary>
    public class ExchangeAlertInfoDB
    {
        public DateTime m_dtAlertTime { get; set; }
        public string m_strSendAlertTime { get; set; }
        public string m_strEmailBody { get; set; }
        public string m_strSubjectForAlert { get; set; }
        public int m_iStatusAlert { get; set; }
        public string m_strFailedAlertMsg { get; set; }
        public string m_strFromAlert { get; set; }
        public string m_strToAlert { get; set; }
        public string m_strAlertType { get; set; }
        public string m_strActionAlert { get; set; }
        public string m_strReserve1 { get; set; }
        public string m_strReserve2 { get; set; }
        public int m_iReserver { get; set; }
        public bool m_bReserve1 { get; set; }
        public bool m_bReserve2 { get; set; }
    }

    /// <summary>
    /// Describes a file to attach; bIsInLinePic marks it as an inline picture identified by
    /// strContentId.
    /// </summary>
    public class InLineAttachment
    {
        public string strFilePath { get; set; }
        public string strFileName { get; set; }
        public string strContentId { get; set; }
        public string strContentType { get; set; }
        public bool bIsInLinePic { get; set; }
    }

    /// <summary>
    /// Uses public fields instead of properties, and Recipients is an array so one message can have
    /// several addresses.
    /// </summary>
    public class MailItem
    {
        public string From;
        public string[] Recipients;
        public string Subject;
        public string Body;
    }

    /// <summary>
    /// Keeps a Folder object alongside its path text and the owning mailbox's name and address.
    /// </summary>
    public class MoveFolderListWithPath
    {
        public Folder folder { get; set; }

        public string FolderPath { get; set; }

        public string strMailboxName { get; set; }

        public string strMbEmailAddress { get; set; }
    }
}
