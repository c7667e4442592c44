/*
 * Holds the working state for watching Exchange mailboxes and opens remote PowerShell sessions to
 * run Exchange management cmdlets. The constructor must run first: it creates the logger and the
 * connection map, makes the temp and log folders beside the assembly, and sets the tag names other
 * members rely on. GetExchangeServerDetailsUsingPs builds a runspace through CreateRunspace, runs
 * Get-ExchangeServer and reads back the version text. AddImpersonatePermission works on a runspace
 * that the caller has already opened. Most failures come back as text in strRes, ErrorString or
 * the returned string, and m_bIsThreadRunning is a shared flag that can cut the result loops
 * short.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Exchange.WebServices.Data;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Net;
using System.IO;
using System.Threading;
using System.Web;
using XMLManager;
using DistributionServer;
using DataAccessLayer;
using System.Security;
using System.Security.Cryptography;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using DDEngine;
using DDCSharedFiles;
using System.Timers;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace LansaZo
{
    public partial class DDCExchangeOTF : IDisposable
    {
         #region Variables
        /// <summary>
        /// Created in the constructor to write to Notifications.log; its LogAdded event is wired to
        /// the empty _logger_LogAdded handler.
        /// </summary>
        private ClassLogger _logger;
        private DatabaseInfo m_DBInfo = new DatabaseInfo();
        /// <summary>
        /// Static, so one timer is shared by every instance of the class rather than one per
        /// instance.
        /// </summary>
        private static System.Timers.Timer timerMonitorConnections;
        private ClassTraceListener _traceListener;
        /// <summary>
        /// Live streaming connections keyed by a string; the constructor creates it empty, while
        /// _subscriptions and _groups are left null there.
        /// </summary>
        private Dictionary<string, StreamingSubscriptionConnection> _connections;
        /// <summary>
        /// Separate lock objects, so reconnect work and message-id work do not block each other.
        /// </summary>
        private object _reconnectLock = new object();
        private object _MessageIdLock = new object();
        private bool m_bToStopOTF;
        private Dictionary<string, StreamingSubscription> _subscriptions;
        private Dictionary<string, GroupInfo> _groups;
        private Mailboxes _mailboxes;
        private bool _reconnect;

        private List<ExchangeMailboxes> m_pExchangeMailboxes = new List<ExchangeMailboxes>();
        private EwsEditorAppSettings m_oAppSettings;
        private ExchangeService m_objService;
        public List<string> m_objListAlert = new List<string>();
        private string strSubjectName = string.Empty;
        public OCR ObjOCR = new OCR();
        public DDCRead ObjDDCRead = new DDCRead();
        public string m_strAlertFilePathName = "";
        public string m_strSenderEmailAddress = "";
        public string m_strLoginUserName = "";
        public string m_strLoginPassword = "";
        public string m_strLoginserverIp = "";
        public string m_strReceiverEmailAddress = "";
        public string m_strEmailBodyFormat = "";
        public string m_strSubjectForSendAlertOnly = "";
        public string m_strEmailSentAtForAlert = "";
        public string m_strContentTypeForAlert = "";
        public string m_strActionForAlert = "";
        public string m_strAlertTypeForAlert = "";
        public string m_strFromEmailaddress = "";
        public string m_strToRecipientEmailAddress = "";
        public string m_strCCRecipientEmailAddress = "";
        public string m_strBCCRecipientEmailAddress = "";
        /// <summary>
        /// Default port 25, the standard SMTP port.
        /// </summary>
        private Int32 m_iPort = 25;
        public bool m_bIsWithoutCred = false;
        public bool m_bIsAlertEnabled = false;
        private string m_DllFolderPath = "";
        private bool m_bSSLFlag;
        private string m_ExchSuccessFilePath = "";
        private string m_ExchFailedFilePath = "";
        /// <summary>
        /// Starts true; once set to false, the result loops in GetExchangeServerDetailsUsingPs stop
        /// at their next check.
        /// </summary>
        private bool m_bIsThreadRunning = true;
        private long m_lProfileCheckSum;
        public int iLoopCount = 0;
        private string m_strProfilechecksum = "";
        public string m_ProfileFolderpath = "";
        private string m_FilePathWriteInDrive = "";
        private string m_strEmailPathTagName = "";
        private string m_strCustomTagName = "";
        private string m_strItemTagName = "";
        private string m_strComplianceTagName = "";
        private string m_strProfCheckSumTagName = "";
        private string m_strIsAlreadyAlertTagName = "";
        private string m_strTagGuid = "";
        private string m_LogFolderpath = "";
        public string ErrorString = "";
        private System.ComponentModel.Component component = new System.ComponentModel.Component();
        private bool disposed = false;        
        private Profile m_Objprofile = null;
        /// <summary>
        /// Read-only definitions created once per instance. Each one pairs a property id or name
        /// with a MAPI type, and that type decides how EWS converts the value. Entries built with a
        /// DefaultExtendedPropertySet are named properties inside that set; entries built from a
        /// bare integer are tag-based properties.
        /// </summary>
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidLidClassification = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Common, 34230, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidLidClassificationDescription = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Common, 34231, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidLidClassificationGuid = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Common, 34232, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidLidClassificationKeep = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Common, 34234, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Boolean);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidLidClassified = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Common, 34229, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Boolean);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidLidHtml = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.Address, 32811, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String);
        /// <summary>
        /// These two are identified by a string name inside the property set instead of by a
        /// numeric id.
        /// </summary>
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidNameSubject = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.PublicStrings, "Subject", Microsoft.Exchange.WebServices.Data.MapiPropertyType.String);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidNameSummary = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(Microsoft.Exchange.WebServices.Data.DefaultExtendedPropertySet.InternetHeaders, "Summary", Microsoft.Exchange.WebServices.Data.MapiPropertyType.String);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagAttributeHidden = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(4340, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Boolean);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagAttributeReadOnly = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(4342, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Boolean);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagBody = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(4096, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagEmailAddress = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(12291, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagEndDate = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(97, Microsoft.Exchange.WebServices.Data.MapiPropertyType.SystemTime);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagEntryId = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(4095, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Binary);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagExchangeNTSecurityDescriptor = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(3716, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Binary);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagExtendedFolderFlags = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(14042, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Binary);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagExtendedRuleMessageActions = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(3737, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Binary);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagExtendedRuleMessageCondition = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(3738, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Binary);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagExtendedRuleSizeLimit = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(3739, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Integer);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagFolderId = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(26440, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Integer);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagFolderType = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(13825, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Integer);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagInternetMessageId = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(4149, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagLastModificationTime = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(12296, Microsoft.Exchange.WebServices.Data.MapiPropertyType.SystemTime);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagLastModifierEntryId = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(16379, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Binary);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagLastModifierName = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(16378, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagMessageCcMe = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(88, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Boolean);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagMessageClass = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(26, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagMessageCodepage = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(16381, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Integer);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagMessageDeliveryTime = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(3590, Microsoft.Exchange.WebServices.Data.MapiPropertyType.SystemTime);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagMessageEditorFormat = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(22793, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Integer);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagMessageFlags = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(3591, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Integer);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagMessageHandlingSystemCommonName = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(14863, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagMessageLocaleId = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(16369, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Integer);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagMessageRecipientMe = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(89, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Boolean);
        /// <summary>
        /// This entry and the next share the same id, one typed Integer and one Long; the
        /// definition placed in a request decides which type the value is read as.
        /// </summary>
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagMessageSize = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(3592, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Integer);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagMessageSizeExtended = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(3592, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Long);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagMessageStatus = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(3607, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Integer);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagStoreEntryId = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(4091, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Binary);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagSubfolder = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(26376, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Boolean);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagSubfolders = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(13834, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Boolean);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagSubject = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(55, Microsoft.Exchange.WebServices.Data.MapiPropertyType.String);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagUserCertificate = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(14882, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Binary);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagUserEntryId = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(26137, Microsoft.Exchange.WebServices.Data.MapiPropertyType.Binary);
        public readonly Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition PidTagUserX509Certificate = new Microsoft.Exchange.WebServices.Data.ExtendedPropertyDefinition(14960, Microsoft.Exchange.WebServices.Data.MapiPropertyType.BinaryArray);        
        private string m_ProfileName = "";
        public string m_strProfId = "";
        private string strProfileId = "";
        private DataDiscovery m_ObjDataDiscovery;
        public bool m_bIsOnline;
        public bool m_bAllFileType;
        public bool m_bIncludeFileType;
        public bool m_bExcludeFileType;
        public List<string> m_listFileTypes = new List<string>();
        public int m_iAttempWhenFailed = 8;
        private bool m_bOCREnable;
        public int THREADCOUNT = 20;
        private bool m_bIsStopAlertItemClass;
        private XMLManager.Profile m_ObjProfile;
        private List<string> ImageFileExtention = new List<string>();
        private List<string> OCRFileExtention = new List<string>();
        private List<string> OCRImageFileExtention = new List<string>();
        private bool mailSent;
        public string m_Extension = ".exch";

        /// <summary>
        /// Object to lock the tags collection
        /// </summary>
        private object Locker_Tags = new object();

        /// <summary>
        /// Object to lock the mailbox
        /// </summary>
        private object Locker_MailBox = new object();

        /// <summary>
        /// Object to lock the folders collection in target mailbox for shortcut creation
        /// </summary>
        private object Locker_MoveFolders = new object();

        /// <summary>
        /// Property set for loading folders: every first-class folder property plus the listed
        /// schema fields and the static Prop_ definitions of this class, so a single bind or find
        /// call returns all of them.
        /// </summary>
        private PropertySet folderNodePropertySet = new PropertySet(BasePropertySet.FirstClassProperties, new PropertyDefinitionBase[]
                                                {
                                                                   FolderSchema.DisplayName,
                                                                   FolderSchema.ChildFolderCount,
		                                                           FolderSchema.FolderClass,
		                                                           FolderSchema.ManagedFolderInformation,
		                                                           FolderSchema.TotalCount,
		                                                           FolderSchema.UnreadCount,
		                                                           FolderSchema.EffectiveRights,
		                                                           DDCExchangeOTF.Prop_PR_IS_HIDDEN,
		                                                           DDCExchangeOTF.Prop_FolderPath,
		                                                           DDCExchangeOTF.Prop_PR_CREATION_TIME,
		                                                           DDCExchangeOTF.Prop_PR_COMMENT,
		                                                           DDCExchangeOTF.Prop_PR_CREATION_TIME,
		                                                           DDCExchangeOTF.Prop_PR_LAST_MODIFICATION_TIME,
		                                                           DDCExchangeOTF.Prop_PR_HAS_RULES,
		                                                           DDCExchangeOTF.Prop_PR_FOLDER_TYPE,
		                                                           DDCExchangeOTF.Prop_PR_START_DATE_ETC,
		                                                           DDCExchangeOTF.Prop_PR_POLICY_TAG,
		                                                           DDCExchangeOTF.Prop_PR_RETENTION_PERIOD,
		                                                           DDCExchangeOTF.Prop_PR_RETENTION_FLAGS,
		                                                           DDCExchangeOTF.Prop_PR_ARCHIVE_TAG,
		                                                           DDCExchangeOTF.Prop_PR_ARCHIVE_PERIOD,
		                                                           DDCExchangeOTF.Prop_PR_ARCHIVE_DATE,
		                                                           DDCExchangeOTF.Prop_PR_ATTR_HIDDEN,
		                                                           DDCExchangeOTF.Prop_PR_ATTR_READONLY,
		                                                           DDCExchangeOTF.Prop_PR_ATTR_SYSTEM,
		                                                           DDCExchangeOTF.Prop_PR_FOLDER_CHILD_COUNT,
		                                                           DDCExchangeOTF.Prop_PR_CONTENT_UNREAD,
		                                                           DDCExchangeOTF.Prop_PR_CONTENT_COUNT,
		                                                           DDCExchangeOTF.Prop_PR_CONTAINER_CLASS,
		                                                           DDCExchangeOTF.Prop_PR_ENTRYID,
		                                                           DDCExchangeOTF.Prop_PR_STORE_ENTRYID,
		                                                           DDCExchangeOTF.Prop_PR_EXTENDED_FOLDER_FLAGS
	                                                });

        /// <summary>
        /// IdOnly with no extra properties, so items loaded with it carry only their ids and stay
        /// small until more is asked for.
        /// </summary>
        private PropertySet defaultDetailPropertySet = new PropertySet(BasePropertySet.IdOnly, new PropertyDefinitionBase[0]);
        #endregion

        #region constructor
        /// <summary>
        /// Sets the class to offline, creates the logger and mailbox holder, makes the working
        /// folders and fixes the tag names used to mark items.
        /// </summary>
        public DDCExchangeOTF()
        {
            // An exception during construction goes to the caller, so no half-built instance,
            // with empty folder paths or tag names, is handed out.
            try
            {
                m_bIsOnline = false;
                _logger = new ClassLogger("Notifications.log");
                _logger.LogAdded += new ClassLogger.LoggerEventHandler(_logger_LogAdded);

                // Process-wide setting: it lifts the cap on concurrent HTTP connections per host
                // for ServicePoints created after this point, not only for this instance.
                System.Net.ServicePointManager.DefaultConnectionLimit = int.MaxValue;
                _logger.Log("Default connection limit increased to 255", "", false);
                _connections = new Dictionary<string, StreamingSubscriptionConnection>();

                // _traceListener has not been assigned yet at this point, so Mailboxes receives
                // null for it, as it does for the first argument.
                _mailboxes = new Mailboxes(null, _logger, _traceListener);

                // The folder paths depend on where the executing assembly sits on disk, not on the
                // current working directory.
                m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // TrimEnd prevents a doubled separator: "C:\App\" and "C:\App" both become
                // "C:\App\WriteTempFiles".
                m_FilePathWriteInDrive = m_DllFolderPath.TrimEnd('\\') + "\\WriteTempFiles";
                // The existence check skips the call when the folder is already there;
                // CreateDirectory also creates any missing parent folders.
                if (!Directory.Exists(m_FilePathWriteInDrive))
                {
                    Directory.CreateDirectory(m_FilePathWriteInDrive);
                }
                m_LogFolderpath = m_DllFolderPath.TrimEnd('\\') + "\\Logs";
                if (!Directory.Exists(m_LogFolderpath))
                {
                    Directory.CreateDirectory(m_LogFolderpath);
                }

                // Fixed tag names that other members use to mark and recognise processed items.
                m_strItemTagName = "lp_ddc";
                m_strComplianceTagName = "lp_compliance";
                m_strProfCheckSumTagName = "PCHK";

                // Kept as text in braces, in the form Guid.Parse accepts.
                m_strTagGuid = "{00020329-0000-0000-C000-000000000046}";

                m_strIsAlreadyAlertTagName = "lp_Alert";
                m_strEmailPathTagName = "DDCEmailPath";
                m_strCustomTagName = "LAS";

                // Replaces the field initializer's value of 8, so an instance built through this
                // constructor always starts with 15.
                m_iAttempWhenFailed =  15;               
            }
            catch
            {
                throw;
            }

        }
        #endregion

        #region Create RunSpace
        /// <summary>
        /// Builds and opens a remote PowerShell runspace to an Exchange endpoint. On success the
        /// caller gets an open runspace and must close and dispose it. If Open fails, the caller
        /// gets null and strRes holds the exception message. strPwd must not be null, because the
        /// foreach over it would throw before any runspace exists.
        /// </summary>
        private Runspace CreateRunspace(string strSvr, string strUserName, string strPwd, bool bIsOffice365, ref string strRes, string strConnectionUri)
        {
            Runspace runspace = null;
            // The password is copied one character at a time because PSCredential takes a
            // SecureString, not a plain string.
            SecureString securePassword = new SecureString();
            foreach (char ch in strPwd)
                securePassword.AppendChar(ch);

            PSCredential credential = new PSCredential(strUserName, securePassword);
            Uri runspaceUri = null;
            if (bIsOffice365)
            {
                // An empty strConnectionUri selects the built-in online endpoint. Any other value
                // gets the path appended: a base of "X" becomes
                // "X/PowerShell-LiveID?PSVersion=2.0", and a trailing slash on the base gives a
                // double slash.
                if (strConnectionUri == "")
                {
                    runspaceUri = new Uri("https://ps.outlook.com/PowerShell-LiveID?PSVersion=2.0");
                }
                else
                {
                    runspaceUri = new Uri(string.Format("{0}/PowerShell-LiveID?PSVersion=2.0", strConnectionUri));
                }
            }
            else
            {
                // On-premises sessions use plain http to the server name's /PowerShell path, so
                // strSvr must be a host name with no scheme in front.
                runspaceUri = new Uri(String.Format("http://{0}/PowerShell", strSvr));
            }

            // The shell URI selects the Exchange endpoint configuration on the remote side, not
            // the default PowerShell one.
            System.Management.Automation.Runspaces.WSManConnectionInfo connectionInfo = new WSManConnectionInfo(runspaceUri,
                                                           "http://schemas.microsoft.com/powershell/Microsoft.Exchange", credential);
            // Idle timeout is in milliseconds, so 60000 is one minute.
            connectionInfo.IdleTimeout = 60000;
            // Online sessions authenticate with Basic and on-premises sessions with Kerberos; the
            // choice follows bIsOffice365 alone.
            if (bIsOffice365)
                connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;
            else
                connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;
            // Both certificate checks stay on, so a certificate that fails CA or name validation
            // makes Open throw into the catch below.
            connectionInfo.SkipCACheck = false;
            connectionInfo.SkipCNCheck = false;
            // Up to 4 redirects from the endpoint are followed before the connection fails.
            connectionInfo.MaximumConnectionRedirectionCount = 4;

            runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(connectionInfo);

            try
            {
                // Open is where the network connection and authentication happen, so a wrong
                // server, wrong credentials or a certificate problem all surface here.
                runspace.Open();
            }
            catch (Exception e)
            {
                strRes = e.Message;
                // Close is called only when the runspace is not already closed; it is then
                // disposed and set to null, so the caller sees failure as a null result.
                if (!(runspace.RunspaceStateInfo.State == RunspaceState.Closed))
                {
                    runspace.Close();
                }
                runspace.Dispose();
                runspace = null;
                GC.Collect();
            }
            return runspace;
        }

        #endregion

        #region AddImpersonatePermission
        /// <summary>
        /// AddImpersonatePermission
        /// </summary>
        /// <param name="runspace"></param>
        /// <param name="strUserAddTo"></param>
        /// <returns></returns>
        private string AddImpersonatePermission(Runspace runspace, string strUserAddTo)
        {
            string strResult = "";
            // CreatePipeline sits outside the try, so an exception there, such as one from a
            // runspace that is not open, reaches the caller instead of the result string.
            Pipeline pipeline = runspace.CreatePipeline();
            try
            {
                Command myCommand = new Command("New-ManagementRoleAssignment");
                myCommand.Parameters.Add("User", strUserAddTo);
                myCommand.Parameters.Add("Role", "ApplicationImpersonation");
                pipeline.Commands.Add(myCommand);

                Collection<PSObject> results = pipeline.Invoke();
                // Success is judged only by whether the cmdlet returned any object: one returned
                // object gives "Success", none gives the failure text.
                if (results.Count > 0)
                {
                    strResult = "Success";
                }
                else
                {
                    strResult = "Mailbox Delegation(Add Full Access)-Fail";
                }
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception e)
            {
                // The exception message keeps the same prefix as the failure text; a message
                // "Access denied" becomes "Mailbox Delegation(Add Full Access)-Access denied".
                strResult = e.Message;
                strResult = "Mailbox Delegation(Add Full Access)-" + strResult;
            }
            // Runs on both the success and the caught-exception paths, so the pipeline is released
            // in either case; the runspace itself stays open and belongs to the caller.
            pipeline.Stop();
            pipeline.Dispose();

            return strResult;
        }
        #endregion

        #region Log added event
        /// <summary>
        /// Subscribed in the constructor; with an empty body, logger events raise no further
        /// action.
        /// </summary>
        public void _logger_LogAdded(object sender, LoggerEventArgs a)
        {
        }
        #endregion

        #region Validate Server Certificate
        /// <summary>
        /// Matches the RemoteCertificateValidationCallback signature. It accepts a certificate only
        /// when there are no SSL policy errors, so a name mismatch, an untrusted chain or a missing
        /// certificate all give false.
        /// </summary>
        private bool ValidateServerCertificate(
          object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        #endregion Validate Server Certificate

        #region To get Exchange Server Details
        /// <summary>
        /// To getting exchange
        /// server details using powershell
        /// </summary>
        /// <param name="strExchangeServerName"></param>
        /// <param name="UserName"></param>
        /// <param name="Password"></param>
        /// <param name="bIsForOnline"></param>
        /// <param name="strRes"></param>
        /// <returns>The Exchange server version</returns>
        public string GetExchangeServerDetailsUsingPs(string strExchangeServerName, string UserName, string Password, bool bIsForOnline, ref string strRes)
        {
            // strRes is cleared first, so after the call it holds only a message from
            // CreateRunspace, while every later error goes to ErrorString.
            strRes = "";
            string strExchVersion = "";
            Runspace runspace = null;
            try
            {
                // The runspace is always built with the on-premises settings (http, Kerberos) and
                // an empty connection URI.
                runspace = CreateRunspace(strExchangeServerName, UserName, Password, false, ref strRes, "");
                if (runspace == null)
                {
                    // A null runspace means Open failed; an empty version string goes back and
                    // strRes explains why.
                    return "";
                }
                Command myCommand = new Command("Get-ExchangeServer");
                Pipeline pipeline = runspace.CreatePipeline();
                pipeline.Commands.Add(myCommand);

                // Starts as an empty collection, so if Invoke throws the loop below does nothing
                // and the version stays empty.
                Collection<PSObject> results = new Collection<PSObject>();

                try
                {
                    // An Invoke failure is stored in ErrorString and the method goes on instead of
                    // leaving early.
                    results = pipeline.Invoke();
                }
                catch (Exception exc)
                {
                    ErrorString = exc.Message;
                }

                if (pipeline.Error != null)
                {
                    int iErrorCount = pipeline.Error.Count;
                }
                // Each server object is scanned for AdminDisplayVersion. The inner break leaves
                // only the property loop, so the outer loop moves on to the next server and
                // overwrites the value. With two servers, the second one's version is returned.
                foreach (PSObject psServer in results)
                {
                    // Checked before each server and before each property, so clearing the flag
                    // stops the scan quickly and returns whatever version was found so far.
                    if (!m_bIsThreadRunning)
                    {
                        break;
                    }

                    foreach (var psp in psServer.Properties)
                    {
                        var pso = (PSProperty)psp;

                        if (!m_bIsThreadRunning)
                        {
                            break;
                        }

                        // The name comparison is exact and case-sensitive, and the value becomes
                        // text through ToString.
                        if (pso.Name == "AdminDisplayVersion")
                        {
                            strExchVersion = pso.Value.ToString();
                            break;
                        }
                    }
                }

                // Disposed only on the normal path; if an exception jumps to the catch below, this
                // line is skipped.
                pipeline.Dispose();
            }
            catch (Exception exc)
            {
                // Errors thrown after the runspace opens, including a null property value, end up
                // here; the method still returns any version already read.
                ErrorString = exc.Message;
            }
            finally
            {
                // The runspace is closed and disposed on every path once it was opened.
                if (runspace != null)
                {
                    runspace.Close();
                    runspace.Dispose();
                }
            }
            // Empty when no server reported the property or the runspace could not be opened.
            return strExchVersion;
        }
        #endregion
    }
}
