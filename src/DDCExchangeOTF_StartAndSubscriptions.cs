/*
 * Starts live Exchange monitoring for one profile and keeps it running until told to stop. It
 * loads alert and database settings, then works out the Exchange server name and EWS schema:
 * on-premises through a host lookup, EWS response headers and a PowerShell build version, online
 * through the tenant region. It then logs on through ServiceDialog, lists the mailboxes with
 * PowerShell, sorts them into groups and opens one streaming subscription connection per group.
 * StartExchangeOTF then blocks until m_bToStopOTF is set, and afterwards moves the cached Success
 * and Failed files into a TempFileServer tree. A 10-second timer calls ReconnectToSubscriptions
 * whenever OnDisconnectEvent has set _reconnect. Failures are reported as readable text through
 * ErrorString and UpdateOTFErrorToProfile rather than thrown.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Exchange.WebServices.Data;
using DDCSharedFiles;
using System.Xml.Linq;
using System.Data;
using DataAccessLayer;
using System.Threading;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using System.ComponentModel;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using DDEngine;
using XMLManager;
using System.Management.Automation;
using System.Management.Automation.Remoting;
using System.Management.Automation.Runspaces;
using System.Timers;

namespace LansaZo
{
    public partial class DDCExchangeOTF : IDisposable
    {
       
        /// <summary>
        /// Returns false for a null profile or for any setup failure, after writing a readable
        /// message to the profile through UpdateOTFErrorToProfile. After a successful start it does
        /// not return until m_bToStopOTF becomes true, so the caller's thread is held for the whole
        /// monitoring session. The return value is then whatever ExchangeEvent reported.
        /// </summary>
        public bool StartExchangeOTF(Profile Objprofile)
        {
            bool dataconnExch = false;
            bool bIsOTFStarted = false;

            try
            {
                DataTable dtDatasource = new DataTable();
                DataTable dtAutoAdd = new DataTable();

                if (Objprofile == null)
                    return false;

                // The alert settings file sits beside the executing assembly. When the file
                // exists, GetValuesPerAccount fills m_objListAlert and hands back the on/off
                // setting through strIsAlert.
                m_strAlertFilePathName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\EmailAlertInfo.dat";

                if (File.Exists(m_strAlertFilePathName))
                {
                    string strIsAlert = string.Empty;
                    m_objListAlert = GetValuesPerAccount(m_strAlertFilePathName, ref strIsAlert);

                    // Only a case-insensitive "true" turns alerts on; any other text, including an
                    // empty string, turns them off. When the file is missing, m_bIsAlertEnabled
                    // keeps whatever value it already had.
                    if (strIsAlert.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        m_bIsAlertEnabled = true;
                    }
                    else
                    {
                        m_bIsAlertEnabled = false;
                    }
                }

                // This method only ever sets m_bOCREnable to true. Any OCREnabled value other than
                // 1 leaves the flag unchanged.
                if(Objprofile.FileMask.OCREnabled == 1)
                {
                    m_bOCREnable = true;
                }

                FillImageExtention();
                FillOCRExtention();
                // Both Fill calls must run first. The combined list holds the OCR extensions
                // followed by the image extensions.
                OCRImageFileExtention.AddRange(OCRFileExtention);
                OCRImageFileExtention.AddRange(ImageFileExtention);

                InitializeComponent(Objprofile);
                m_ObjProfile = Objprofile;

                // Per-profile cache folder under m_DllFolderPath\DDCModule\ExchCache. The shutdown
                // code below uses the same folder for its Success and Failed folders and for the
                // marker file.
                string strExchangFolder = m_DllFolderPath + "\\DDCModule\\ExchCache\\" + Objprofile.Name + "";
                if (!Directory.Exists(strExchangFolder))
                {
                    Directory.CreateDirectory(strExchangFolder + "\\");
                }
                
                // SQLInstanceRunning.txt is a marker. SQLInsertion for "exchange" is built only
                // when the marker is absent, and the empty marker is then written so later starts
                // skip that step. The shutdown code deletes the marker again.
                if (!File.Exists(strExchangFolder + "\\SQLInstanceRunning.txt"))
                {
                    SQLInsertion SqlInsertObj = new SQLInsertion("exchange", Objprofile);
                    File.AppendAllText(strExchangFolder + "\\SQLInstanceRunning.txt", "");
                }

                // Both m_Objprofile and m_ObjProfile hold the same profile; later code reads each
                // of them under its own spelling.
                m_Objprofile = Objprofile;
                m_ProfileName = Objprofile.Name;

                WriteErrorLog("Start Exchange OTF. ");

                //Profile Creation->Path to store structure & all profile oriented information
                if (string.IsNullOrEmpty(m_ProfileFolderpath))
                {
                    // The Profiles folder beside the assembly is used only when no folder path was
                    // set earlier.
                    m_ProfileFolderpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd('\\') + "\\Profiles";
                }

                string dbPath = GetExecutingDirectoryName();
                WriteErrorLogForAlert("DB File Path : " + dbPath + "\\dbinfo.dat");
                // A failed read is logged with the reason held in ErrorString, but startup
                // continues. bIsOTFStarted is assigned again later, so this result does not decide
                // the return value.
                bIsOTFStarted = ReadDBInfo(dbPath + "\\dbinfo.dat");
                if (!bIsOTFStarted)
                {
                    WriteErrorLogForAlert(ErrorString);
                }

                //Start Exchange
                
                DataDiscovery ObjDataDiscovery = new DataDiscovery(Objprofile);
                    // Schema 4 is the default for the EWS logon. The on-premises path may change
                    // it to 1 through the EWS fallback, or through GetExchangeServerSchema once
                    // the build version is known.
                    int iSchemaVersion = 4;
                    string strErrorMsg = string.Empty;
                    string strMbName = Objprofile.Dataset.Username;
                    // The dataset password is stored encrypted. It is decrypted once here and
                    // passed in plain form to the EWS and PowerShell logons.
                    string strPassword = SysazoEncryption.DecryptString(Objprofile.Dataset.Password);
                    string strExchangeIP = "";
                    string strExchangeServerName = "";

                    // strProfileId is the key every UpdateOTFErrorToProfile call in this class
                    // uses, so it must be set before the first error report.
                    m_lProfileCheckSum = Objprofile.ProfileChecksum;
                m_strProfilechecksum = m_lProfileCheckSum.ToString();
                m_strProfId = Objprofile.ProfileID.ToString();
                strProfileId = m_strProfId;

                // Writes the current ErrorString (the ReadDBInfo failure text, or whatever it
                // already held) to the profile before connecting. It then pauses for 10 seconds.
                UpdateOTFErrorToProfile(ErrorString, strProfileId);
                Thread.Sleep(10000);
                int iMailboxType = Objprofile.Dataset.MailboxType;
                string strMode = m_Objprofile.FileMask.Mode;
                // The mode sets exactly one of the three file-type flags. Only "Include Selected"
                // and "Exclude Selected" copy the profile's type list. Any other text, including
                // null, means all file types, and m_listFileTypes keeps its previous contents.
                if(strMode == "Include Selected")
                {
                    m_bIncludeFileType = true;
                    m_bExcludeFileType = false;
                    m_bAllFileType = false;
                    m_listFileTypes = m_Objprofile.FileMask.Masks.FileTypes;
                }
                else if(strMode == "Exclude Selected")
                {
                    m_bExcludeFileType = true;
                    m_bIncludeFileType = false;
                    m_bAllFileType = false;
                    m_listFileTypes = m_Objprofile.FileMask.Masks.FileTypes;
                }
                else
                {
                    m_bAllFileType = true;
                    m_bExcludeFileType = false;
                    m_bIncludeFileType = false;
                }
                // The lower-cased component value picks the path: only "exchange onpremise" takes
                // the on-premises branch, and everything else is treated as online.
                string strExchangFrom = Objprofile.Dataset.Component.ToLower();
                bool bDiscoverExch = true;
                string strBuildVersion = "";
                // On-premises: the server address comes from the first share folder, which must
                // exist or the outer catch reports the index error.
                if ("exchange onpremise" == strExchangFrom)
                {
                    m_bIsOnline = false;
                    bDiscoverExch = false;
                    strExchangeIP = Objprofile.Dataset.Sharefolders[0].Server;

                    // The server name is looked up in three steps. First a host lookup on the
                    // address, then the EWS X-BEServer header with schema 4, then the same header
                    // with schema 1. If only the schema 1 logon yields a name, iSchemaVersion
                    // stays 1 for the main logon.
                    strExchangeServerName = getHostName(strExchangeIP);
                    if (strExchangeServerName == "")
                    {
                        strExchangeServerName = GetServerNameUsingEWS(strMbName, strPassword, strExchangeIP, bDiscoverExch, iSchemaVersion, ref strErrorMsg);
                            if (strExchangeServerName == "")
                            {
                                strExchangeServerName = GetServerNameUsingEWS(strMbName, strPassword, strExchangeIP, bDiscoverExch, 1, ref strErrorMsg);
                                if (strExchangeServerName != "")
                                {
                                    iSchemaVersion = 1;
                                }
                            }
                    }

                    WriteErrorLog("Computer Name : " + strExchangeServerName);
                    // An empty name after all three attempts ends startup with "The server is not
                    // operational."
                    if (strExchangeServerName == "")
                    {
                        ErrorString = "The server is not operational.";
                        UpdateOTFErrorToProfile(ErrorString, strProfileId);
                        return false;
                    }

                    // The PowerShell query against the resolved server returns the build string.
                    // An empty result with no error text is read as a PowerShell too old for the
                    // query.
                    strBuildVersion = GetExchangeServerDetailsUsingPs(strExchangeServerName, strMbName, strPassword, false, ref strErrorMsg);//find exchange version & server name
                    if (strBuildVersion == "" && strErrorMsg == "")
                    {
                        ErrorString = "Please update version of powershell.";
                        WriteErrorLog(strErrorMsg);
                        UpdateOTFErrorToProfile(ErrorString, strProfileId);
                        return false;
                    }

                    WriteErrorLog("Build Version :" + strBuildVersion);
                    // Known PowerShell error texts are mapped to user messages, and unknown texts
                    // get the generic services message. The raw text is logged in every case.
                    if (strBuildVersion == "")
                    {
                        if (strErrorMsg != "")
                        {
                            if (strErrorMsg.StartsWith("The response received from the service didn't contain valid XML", StringComparison.OrdinalIgnoreCase))
                            {
                                ErrorString = "Please make sure all exchange server services are running.";
                            }
                            else if (strErrorMsg.Contains("The user name or password is incorrect."))
                            {
                                ErrorString = "The user name or password is incorrect";
                            }
                            else if (strErrorMsg.Contains("configuration for accessing the computer is correct"))
                            {
                                ErrorString = "The server is not operational.";
                            }
                            else
                            {
                                ErrorString = "Please make sure all exchange server services are running.";
                            }
                        }
                        WriteErrorLog(strErrorMsg);
                        UpdateOTFErrorToProfile(ErrorString, strProfileId);
                        return false;
                    }

                    // The second space-separated token, with its last two characters dropped,
                    // gives the major build number. For example the token "14.3" becomes "14" and
                    // yields schema 1, and "8.3" becomes "8" and yields schema 0. A token of one
                    // or two characters leaves the schema unchanged. A trimmed value that is not
                    // an integer throws, and the outer catch reports it.
                    string[] arrMajorBuildNo = strBuildVersion.Split(' ');
                    if (arrMajorBuildNo.Count() >= 2 && arrMajorBuildNo[1].Length > 2)
                    {
                        iSchemaVersion = GetExchangeServerSchema((Convert.ToInt32(arrMajorBuildNo[1].Substring(0, arrMajorBuildNo[1].Length - 2))));
                    }

                    if (strBuildVersion == "")
                    {
                        iSchemaVersion = 4;
                    }
                }
                else
                {
                    // Online: the tenant region is passed to the logon in place of a server
                    // address, and the backend server name is read later from the X-BEServer
                    // response header.
                    m_bIsOnline = true;
                    strExchangeIP = Objprofile.Dataset.TenantRegion;
                }

                EwsEditorAppSettings oAppSettings = null;
                ExchangeService objService = null;

                // Sets the process-wide certificate callback, which every later HTTPS request in
                // the process goes through, including the EWS logon below.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidationCallbackHelper.CertificateValidationCallBack);
                ServiceDialog dlgSvrDialog = new ServiceDialog();
                if (objService != null)
                {
                    dlgSvrDialog.CurrentService = objService;
                }
                if (oAppSettings != null)
                {
                    dlgSvrDialog.CurrentAppSettings = oAppSettings;
                }
                try
                {
                    // On success, the dialog's CurrentService and CurrentAppSettings carry the
                    // logged-on service and its settings. Both are read right after this try
                    // block.
                    dlgSvrDialog.OnstartLogon(strMbName, strPassword, strExchangeIP, iSchemaVersion);  
                    bIsOTFStarted = true;
                }
                catch (Exception ex)
                {
                    ErrorString = ex.Message;

                    // Two known logon failures get friendlier text; any other message is stored in
                    // the profile as it stands.
                    if (ErrorString.StartsWith("The response received from the service didn't contain valid XML", StringComparison.OrdinalIgnoreCase))
                    {
                        ErrorString = "Please make sure all exchange server services are running.";
                    }
                    else if (ErrorString.StartsWith("The request failed. The remote name could not be resolved: 'outlook.office", StringComparison.OrdinalIgnoreCase))
                    {
                        ErrorString = "Make sure you are connected to internet and try again.";
                    }

                    UpdateOTFErrorToProfile(ErrorString, strProfileId);
                    WriteErrorLog("Logon Failed due to Error :" + ex.Message);
                    return false;

                }
                objService = dlgSvrDialog.CurrentService;
                m_objService = objService;

                // The server's major version from the logon. Only the on-premises header fallback
                // below checks it, against 14.
                int irequestVersion = objService.ServerInfo.MajorVersion;
                oAppSettings = dlgSvrDialog.CurrentAppSettings;
                // Online (bDiscoverExch is true only on that path): the backend server name comes
                // from the logon's X-BEServer response header. Any exception reading the header
                // ends startup.
                if (bDiscoverExch)
                {
                    try
                    {
                        var oResponseHeaders = objService.HttpResponseHeaders;
                        strExchangeServerName = oResponseHeaders["X-BEServer"];
                    }
                    catch (Exception ex)
                    {
                        ErrorString = ex.Message;
                        UpdateOTFErrorToProfile(ErrorString, strProfileId);
                        return false;
                    }
                }


                if (bDiscoverExch == false && strExchangeServerName == "" && irequestVersion >= 14)
                {
                    try
                    {
                        var oResponseHeaders = objService.HttpResponseHeaders;
                        strExchangeServerName = oResponseHeaders["X-BEServer"];
                    }
                    catch (Exception ex)
                    {
                        ErrorString = ex.Message;
                        UpdateOTFErrorToProfile(ErrorString, strProfileId);
                        return false;
                    }
                }

                // Both paths must end here with a server name, because the PowerShell mailbox
                // listing needs it.
                if (strExchangeServerName == "")
                {
                    strErrorMsg = "The server is not operational.";
                    ErrorString = strErrorMsg;
                    UpdateOTFErrorToProfile(ErrorString, strProfileId);
                    return false;
                }

                // An empty list that comes with error text counts as a failure. An empty list with
                // no error text returns the current bIsOTFStarted, which is true after the logon,
                // without subscribing or entering the wait loop.
                List<ExchangeMailboxes> listMailbox = GetAllMailboxListUsingPowerShell(strExchangeServerName, oAppSettings, bDiscoverExch, ref strErrorMsg);
                if (listMailbox.Count == 0)
                {
                    if (strErrorMsg != "")
                    {
                        bIsOTFStarted = false;
                        ErrorString = strErrorMsg;
                        UpdateOTFErrorToProfile(ErrorString, strProfileId);
                        WriteErrorLog("Mailbox enumeration Failed due to error :" + ErrorString);
                    }
                    return bIsOTFStarted;
                }

                bool bIsALLMB = false;
                List<ExchangeMailboxes> listMbAfterClassify = new List<ExchangeMailboxes>();
                // A first share folder whose mailbox name is "All" (any case) subscribes every
                // listed mailbox. Any other name sends the list through IsClassifyForAllMb, which
                // fills listMbAfterClassify, and only those mailboxes are subscribed.
                if (Objprofile.Dataset.Sharefolders[0].MailboxName.Equals("All", StringComparison.OrdinalIgnoreCase))
                {
                    bIsALLMB = true;
                }

                if (bIsALLMB == false)
                {
                    IsClassifyForAllMb(Objprofile, listMailbox, ref listMbAfterClassify);
                    m_pExchangeMailboxes = listMbAfterClassify;
                    if (m_pExchangeMailboxes.Count != 0)
                    {
                        bIsOTFStarted = ExchangeEvent(listMbAfterClassify, oAppSettings, objService, Objprofile, ObjDataDiscovery, bDiscoverExch);
                    }
                }
                else
                {
                    m_pExchangeMailboxes = listMailbox;
                    if (m_pExchangeMailboxes.Count != 0)
                    {
                        bIsOTFStarted = ExchangeEvent(listMailbox, oAppSettings, objService, Objprofile, ObjDataDiscovery, bDiscoverExch);//logic perform included here for OTF start
                    }
                }

                // Dispose runs only in the all-mailboxes case, after ExchangeEvent returns and
                // before the wait loop starts.
                if (bIsALLMB == true)
                {
                    Dispose();
                }

                // Holds this thread, checking every 10 seconds, until m_bToStopOTF is set. In this
                // class that happens in OnSubscriptionEventError and when AddGroupSubscriptions
                // fails. Notifications and the reconnect timer keep running on their own threads
                // meanwhile.
                while (true)
                {
                    if (m_bToStopOTF)
                    {
                        break;
                    }
                    Thread.Sleep(10000);
                }

                // Shutdown step: cached results move from ExchCache\<profile>\Success and \Failed
                // into the matching folders under ExchCache\TempFileServer\<profile>.
                string strSucessPath1 = m_DllFolderPath + "\\DDCModule\\ExchCache\\TempFileServer\\" + m_ObjProfile.Name + "\\Success";
                string strSucessPath = m_DllFolderPath + "\\DDCModule\\ExchCache\\" + m_ObjProfile.Name+ "\\Success";
                string strfailedPath1 = m_DllFolderPath + "\\DDCModule\\ExchCache\\TempFileServer\\" + m_ObjProfile.Name + "\\Failed";
                string strfailedPath = m_DllFolderPath + "\\DDCModule\\ExchCache\\" + m_ObjProfile.Name + "\\Failed";
                string strPathForSqlRunningFile = m_DllFolderPath + "\\DDCModule\\ExchCache\\" + m_ObjProfile.Name + "\\SQLInstanceRunning.txt";
                try
                {
                    if (!Directory.Exists(strSucessPath1))
                    {
                        Directory.CreateDirectory(strSucessPath1 + "\\");
                    }
                    if (Directory.Exists(strSucessPath))
                    {
                        var dir1 = new DirectoryInfo(strSucessPath);
                        // Success moves only files with the m_Extension ending. The sort uses the
                        // creation day of the year and then the time of day, so files from 31
                        // December (day 365) sort after files from 1 January (day 1).
                        var files = dir1.GetFiles("*" + m_Extension);
                        var sortedfiles = files.OrderBy(file => file.CreationTime.DayOfYear).ThenBy(file => file.CreationTime.TimeOfDay).ToList();
                        foreach (var file in sortedfiles) File.Move(file.FullName, strSucessPath1 + "\\" + file.Name);
                    }

                    if (!Directory.Exists(strfailedPath1))
                    {
                        Directory.CreateDirectory(strfailedPath1 + "\\");
                    }
                    if (Directory.Exists(strfailedPath))
                    {
                        var dir1 = new DirectoryInfo(strfailedPath);
                        var files = dir1.GetFiles("*.txt");
                        var sortedfiles = files.OrderBy(file => file.CreationTime.DayOfYear).ThenBy(file => file.CreationTime.TimeOfDay).ToList();
                        // Failed moves only .txt files, in the same creation order.
                        foreach (var file in sortedfiles) File.Move(file.FullName, strfailedPath1 + "\\" + file.Name);
                    }

                    // Deleting the marker makes the next start build SQLInsertion again.
                    if(File.Exists(strPathForSqlRunningFile))
                        File.Delete(strPathForSqlRunningFile);
                }
                catch (Exception ex)
                {
                    // If any move throws, for example because a file of the same name is already
                    // in the target folder, the marker is still deleted. Files not yet moved stay
                    // where they are.
                    File.Delete(strPathForSqlRunningFile);
                }

            }
            catch (Exception ex)
            {
                // Any unexpected exception during startup or shutdown is reported to the profile,
                // and the method returns false.
                bIsOTFStarted = false;
                ErrorString = ex.Message;
                UpdateOTFErrorToProfile(ErrorString, strProfileId);
                WriteErrorLog("Start Exchange OTF failed due to Error :" + ex.Message);
            }

            return bIsOTFStarted;
        }


        private bool ReadDBInfo(string DataBaseInfoPath)
        {
            bool bRead = false;
            try
            {
                string[] strDBInfoArr = File.ReadAllLines(DataBaseInfoPath,System.Text.Encoding.Unicode);
                if (strDBInfoArr.Length > 5)
                {
                    m_DBInfo = new DatabaseInfo();
                    m_DBInfo.ServerName = strDBInfoArr[1];
                    WriteErrorLogForAlert("DB Server Name : " + m_DBInfo.ServerName);

                    m_DBInfo.WindowsAuthentication = true;
                    // A flag of 0 switches to SQL authentication and reads the user and password
                    // lines; any other integer keeps Windows authentication. A flag that is not an
                    // integer throws, is logged, and returns false with m_DBInfo only partly
                    // filled.
                    if (Int32.Parse(strDBInfoArr[2]) == 0)
                    {
                        m_DBInfo.WindowsAuthentication = false;
                        m_DBInfo.UserName =strDBInfoArr[3];
                        m_DBInfo.Password = SysazoEncryption.DecryptString(strDBInfoArr[4]);
                    }
                    m_DBInfo.DatabaseName = strDBInfoArr[5];
                    WriteErrorLogForAlert("DB Name : " + m_DBInfo.DatabaseName);
                    bRead = true;
                }
            }
            catch (Exception ex)
            {
                WriteErrorLogForAlert("Function Name : ReadDBInfo , Error :" + ex.Message);
            }

            return bRead;
        }

        /// <summary>
        /// Needs a successful ReadDBInfo first; if m_DBInfo is null, the resulting exception is
        /// logged and false is returned. On success the caller owns the open connection. If the
        /// constructor succeeds but Open fails, the ref argument still receives the unopened
        /// connection object.
        /// </summary>
        private bool MakeSQLConnection(ref SqlConnection ObjSqlConnection)
        {
            bool bMakeConn = false;
            try
            {
                SqlConnectionStringBuilder ConStr = new SqlConnectionStringBuilder();
                ConStr.InitialCatalog = m_DBInfo.DatabaseName;
                ConStr.DataSource = m_DBInfo.ServerName;
                ConStr.ConnectTimeout = 120;
                // OR-ing into the process-wide flags adds TLS 1.0, 1.1 and 1.2 and keeps any
                // protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls
                                        | SecurityProtocolType.Tls11
                                        | SecurityProtocolType.Tls12;

                if (m_DBInfo.WindowsAuthentication)
                {
                    ConStr.IntegratedSecurity = true;
                }
                else
                {
                    ConStr.UserID = m_DBInfo.UserName;
                    ConStr.Password = m_DBInfo.Password;
                }

                string strCon = ConStr.ConnectionString;
                if (m_DBInfo.WindowsAuthentication)
                {
                    // SqlClient accepts "SSPI" and "True" as the same Integrated Security setting.
                    // The text is swapped only when Windows authentication is used.
                    strCon = strCon.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }


                ObjSqlConnection = new SqlConnection(strCon);
                ObjSqlConnection.Open();

                bMakeConn = true;
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : MakeSQLConnection , Error :" + ex.Message);
            }

            return bMakeConn;
        }

        /// <summary>
        /// Does its own logon through a new ServiceDialog and returns the X-BEServer response
        /// header, or an empty string on any failure. Only a logon failure reports its message
        /// through strErrorReturn. A header failure in the on-premises branch writes the shared
        /// ErrorString instead, and one in the online branch writes nothing.
        /// </summary>
        public string GetServerNameUsingEWS(string strUserName, string strPassword, string strExchangeIP, bool bIsForOnline, int iSchemaVersion, ref string strErrorReturn)
        {
            string strReturn = "";
            EwsEditorAppSettings oAppSettings = null;
            ExchangeService objService = null;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidationCallbackHelper.CertificateValidationCallBack);
            ServiceDialog dlgSvrDialog = new ServiceDialog();
            if (objService != null)
            {
                dlgSvrDialog.CurrentService = objService;
            }
            if (oAppSettings != null)
            {
                dlgSvrDialog.CurrentAppSettings = oAppSettings;
            }
            try
            {
                dlgSvrDialog.OnstartLogon(strUserName, strPassword, strExchangeIP, iSchemaVersion);
            }
            catch (Exception ex)
            {
                strErrorReturn = ex.Message;
                return "";
            }

            if (bIsForOnline)
            {
                try
                {
                    var oResponseHeaders = dlgSvrDialog.CurrentService.HttpResponseHeaders;
                    strReturn = oResponseHeaders["X-BEServer"];
                }
                catch (Exception ex)
                {
                    string strError = ex.Message;
                    return "";
                }
            }

            // This branch runs for every call with bIsForOnline false, because strReturn is still
            // empty at that point. StartExchangeOTF calls this method only in that way.
            if (bIsForOnline == false && strReturn == "")
            {
                try
                {
                    var oResponseHeaders = dlgSvrDialog.CurrentService.HttpResponseHeaders;
                    strReturn = oResponseHeaders["X-BEServer"];
                }
                catch (Exception ex)
                {
                    ErrorString = ex.Message;
                    return "";
                }
            }

            return strReturn;
        }

        /// <summary>
        /// Replaces every "&lt;" with LEP_SYML and every "&gt;" with LEP_SYMG. The regexes only
        /// test whether the character is present, and each while loop runs at most once. For
        /// example "a&lt;b&gt;" becomes "aLEP_SYMLbLEP_SYMG". A null input throws from Regex.Match.
        /// </summary>
        public string MatchSpecialChar(string strMbName)
        {
            bool bIsMatch = false;
            string strFinalMbName = "";
            string mPattern = "<";
            string Pattern1 = ">";

            Regex r = new Regex(mPattern, RegexOptions.IgnoreCase);
            Match m = r.Match(strMbName);
            while (m.Success)
            {
                bIsMatch = true;
                strFinalMbName = strMbName.Replace("<", "LEP_SYML");
                break;
            }
            if (!bIsMatch)
            {
                strFinalMbName = strMbName;
            }


            Regex r1 = new Regex(Pattern1, RegexOptions.IgnoreCase);
            Match m1 = r1.Match(strFinalMbName);
            while (m1.Success)
            {
                strFinalMbName = strFinalMbName.Replace(">", "LEP_SYMG");
                break;
            }

            return strFinalMbName;
        }

        /// <summary>
        /// Maps a major build number to the schema index passed to OnstartLogon: 8 gives 0, 14
        /// gives 1, and 15 or any other value gives 4.
        /// </summary>
        public int GetExchangeServerSchema(int iVersionBuild)
        {
            int iSchemaVersion = 4;

            switch (iVersionBuild)
            {
                case 8:
                    iSchemaVersion = 0;
                    break;
                case 14:
                    iSchemaVersion = 1;
                    break;

                case 15:
                    iSchemaVersion = 4;
                    break;

                default:
                    iSchemaVersion = 4;
                    break;

            }

            return iSchemaVersion;
        }
       
        /// <summary>
        /// Stores the profile and the discovery object, creating a discovery object when none is
        /// given. It then groups the mailboxes and opens their subscriptions. It returns true only
        /// when ConnectToSubscriptions reports no error, and any exception is logged and returns
        /// false. StartExchangeOTF passes bDiscoverExch as bIsOnline.
        /// </summary>
        public bool ExchangeEvent(List<ExchangeMailboxes> pExchangeMailboxes, EwsEditorAppSettings oAppSettings, ExchangeService objService, Profile Objprofile, DataDiscovery ObjDataDiscovery, bool bIsOnline)
        {
            bool Result = false;
            m_Objprofile = Objprofile;
            m_ObjDataDiscovery = ObjDataDiscovery;
            if(m_ObjDataDiscovery == null)
                m_ObjDataDiscovery = new DataDiscovery(Objprofile);
            try
            {
                CreateGroups(pExchangeMailboxes, oAppSettings, bIsOnline);

                string strErrorMsg = "";
                if (ConnectToSubscriptions(oAppSettings, objService, _logger, ref strErrorMsg))
                {
                    Result = true;
                    WriteErrorLog("Connected to subscription(s)");
                }
                else
                {
                    Result = false;
                    WriteErrorLog(strErrorMsg);
                }

            }
            catch (Exception ex)
            {
                WriteErrorLog("Failed: " + ex.Message);
            }

            return Result;
        }

        //EventSubscription
        public void CreateGroups(List<ExchangeMailboxes> pExchangeMailboxes, EwsEditorAppSettings oAppSettings, bool bIsOnline)
        {
            try
            {
                m_oAppSettings = oAppSettings;
                _groups = new Dictionary<string, GroupInfo>();
                _mailboxes.Credentials = new WebCredentials(oAppSettings.UserName, oAppSettings.Password);

                string strURI = "";
                // Only the on-premises path builds an EWS URL from DomainIP. Online mailboxes are
                // added with an empty URL.
                if (bIsOnline == false)
                {
                    strURI = "https://" + oAppSettings.DomainIP + "/EWS/Exchange.asmx";
                    Uri ExchangeURI = new Uri(strURI);
                }

                foreach (var omb in pExchangeMailboxes)
                {
                    if (!m_bIsThreadRunning)
                    {
                        break;
                    }
                    _mailboxes.AddMailbox(omb.PrimarySmtpAddress, strURI, omb.ServerNameForGroupping, bIsOnline);
                    MailboxInfo mbInfo = _mailboxes.Mailbox(omb.PrimarySmtpAddress);

                    // A mailbox whose lookup returns null is skipped and joins no group.
                    if (mbInfo != null)
                    {
                        GroupInfo group = null;
                        if (_groups.ContainsKey(mbInfo.GroupName))
                        {
                            group = _groups[mbInfo.GroupName];
                        }
                        else
                        {
                            // The mailbox that causes a group to be created supplies the group's
                            // SMTP address and EWS URL.
                            group = new GroupInfo(mbInfo.GroupName, mbInfo.SMTPAddress, mbInfo.EwsUrl, oAppSettings.bIsExchange2k10, _traceListener);
                            _groups.Add(mbInfo.GroupName, group);
                        }
                        // Caps a group at 200 mailboxes. A full group is renamed to its name plus
                        // the first free number, and a fresh group takes the original name. For
                        // example, the first time "G" fills up it becomes "G1"; the next time the
                        // new "G" fills up it becomes "G2".
                        if (group.Mailboxes.Count > 199)
                        {
                            int i = 1;
                            while (_groups.ContainsKey(string.Format("{0}{1}", group.Name, i)) == true)
                            {
                                i++;
                            }
                            _groups.Remove(group.Name);
                            _groups.Add(string.Format("{0}{1}", group.Name, i), group);

                            group = new GroupInfo(mbInfo.GroupName, mbInfo.SMTPAddress, mbInfo.EwsUrl, oAppSettings.bIsExchange2k10, _traceListener);
                            try
                            {

                                _groups.Add(mbInfo.GroupName, group);
                            }
                            catch (Exception ex)
                            {
                                WriteErrorLog("Failed to Groupping add" + ex.Message);
                            }
                        }

                        try
                        {
                            // A duplicate or failed add is logged and skipped, so one bad mailbox
                            // does not stop the rest.
                            group.Mailboxes.Add(omb.PrimarySmtpAddress);
                        }
                        catch (Exception ex)
                        {
                            WriteErrorLog("Failed to Mailbox.add" + ex.Message);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                WriteErrorLog("Failed : CreateGroups with : " + ex.Message);
            }
        }

        /// <summary>
        /// ConnectToSubscription
        /// </summary>
        /// <param name="oAppSettings"></param>
        /// <param name="objService"></param>
        /// <param name="Logger"></param>
        /// <param name="strErrorMsg"></param>
        /// <returns>Return true or false after ConnectToSubscription</returns>
        private bool ConnectToSubscriptions(EwsEditorAppSettings oAppSettings, ExchangeService objService, ClassLogger Logger, ref string strErrorMsg)
        {
            try
            {
                strErrorMsg = "";
                AddAllSubscriptions(oAppSettings, objService, Logger, ref strErrorMsg);
                foreach (var connection in _connections.Values)
                {
                    if (!m_bIsThreadRunning)
                    {
                        break;
                    }
                    connection.Open();
                }

            }
            catch (Exception ex)
            {
                strErrorMsg = ex.Message;
                WriteErrorLog("Failed ConnectToSubscriptions with : " + ex.Message);
            }

            DateTime dtTimerOffsetTime = DateTime.Now;

            SetTimer();

            if (strErrorMsg != "")
            {
                return false;
            }

            return true;
        }

        #region Create Timer/ Timer event

        /// <summary>
        /// Ticks every 10 seconds and repeats. Handlers run on thread-pool threads, so the tick can
        /// run alongside StartExchangeOTF and the subscription event handlers.
        /// </summary>
        private void SetTimer()
        {
            timerMonitorConnections = new System.Timers.Timer(10000);
            timerMonitorConnections.Elapsed += new ElapsedEventHandler(timerMonitorConnections_Tick);
            timerMonitorConnections.AutoReset = true;
            timerMonitorConnections.Enabled = true;
        }

        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
        }

        /// <summary>
        /// timerMonitorConnections_Tick
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void timerMonitorConnections_Tick(Object source, ElapsedEventArgs e)
        {
            if (!_reconnect)
            {
                return;
            }

            try
            {
                timerMonitorConnections.Stop();

                bool connectionsReady = ReconnectToSubscriptions();

                if (connectionsReady)
                {
                    _reconnect = false;
                }
                else
                {
                    _reconnect = true;
                }


                timerMonitorConnections.Start();
            }
            catch
            {
            }
        }


        #endregion

        /// <summary>
        /// An unknown group name does nothing. An existing connection first has each subscription
        /// unsubscribed and is then closed, ignoring errors. After that a new connection is built
        /// around the primary mailbox's subscription and the other mailboxes are added to it. A
        /// failing mailbox is only logged. A failure on the primary mailbox or on the connection
        /// sets m_bToStopOTF, which ends StartExchangeOTF's wait loop.
        /// </summary>
        private void AddGroupSubscriptions(string sGroup, EwsEditorAppSettings oAppSettings, ExchangeService objService, ClassLogger Logger, ref string strErrorMsg)
        {
            if (_groups.ContainsKey(sGroup) == false)
                return;
            if (_connections.ContainsKey(sGroup))
            {
                foreach (var subscription in _connections[sGroup].CurrentSubscriptions)
                {
                    if (!m_bIsThreadRunning)
                    {
                        break;
                    }
                    try
                    {
                        subscription.Unsubscribe();
                    }
                    catch (Exception ex)
                    {
                        string strErrMsg = ex.Message;
                    }
                }
                try
                {
                    _connections[sGroup].Close();
                }
                catch (Exception ex)
                {
                    string strErrMsg = ex.Message;
                }

            }
            {
                try
                {
                    GroupInfo group = _groups[sGroup];
                    StreamingSubscription subscription = AddSubscription(group.PrimaryMailbox, group, oAppSettings, objService);
                    if (_connections.ContainsKey(sGroup))
                    {
                        // A connection with a 30-minute lifetime on the primary subscription's
                        // service. The new connection is not opened here; ConnectToSubscriptions
                        // or a later reconnect pass opens it.
                        _connections[sGroup] = new StreamingSubscriptionConnection(subscription.Service, 30);
                    }
                    else
                    {
                        _connections.Add(sGroup, new StreamingSubscriptionConnection(subscription.Service, 30));
                    }

                    SubscribeConnectionEvents(_connections[sGroup]);
                    _connections[sGroup].AddSubscription(subscription);
                    // Replaces the shared _logger with the one passed in, so later handlers log
                    // through it.
                    _logger = Logger;
                    _logger.Log(string.Format("{0} (primary mailbox) subscription created in group {1}", group.PrimaryMailbox, sGroup), "", false);
                    foreach (string sMailbox in group.Mailboxes)

                    {
                        if (!m_bIsThreadRunning)
                        {
                            break;
                        }
                        // The primary mailbox already has its subscription above, so it is skipped
                        // here to avoid subscribing it twice.
                        if (!sMailbox.Equals(group.PrimaryMailbox))
                        {
                            try
                            {
                                if (!m_bIsThreadRunning)
                                {
                                    break;
                                }
                                subscription = AddSubscription(sMailbox, group, oAppSettings, objService);
                                _connections[sGroup].AddSubscription(subscription);

                                _logger.Log(string.Format("{0} subscription created in group {1}", sMailbox, sGroup), "", false);
                            }

                            catch (Exception ex)
                            {
                                _logger.Log(string.Format("ERROR when subscribing {0} in group {1}: {2}", sMailbox, sGroup, ex.Message), "", false);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Log(string.Format("ERROR when creating subscription connection group {0}: {1}", sGroup, ex.Message), "", false);
                    ErrorString = ex.Message;

                    WriteErrorLog(ex.Message);

                    m_bToStopOTF = true;
                    UpdateOTFErrorToProfile(ErrorString, strProfileId);

                    Thread.Sleep(10000);
                }
            }
        }

        /// <summary>
        /// SubscribeConnectionEvents
        /// </summary>
        /// <param name="connection"></param>
        private void SubscribeConnectionEvents(StreamingSubscriptionConnection connection)
        {
            if (!m_bIsThreadRunning)
            {
                return;
            }

            connection.OnNotificationEvent += new StreamingSubscriptionConnection.NotificationEventDelegate(OnEvent);
            connection.OnDisconnect += new StreamingSubscriptionConnection.SubscriptionErrorDelegate(OnDisconnectEvent);
            connection.OnSubscriptionError += new StreamingSubscriptionConnection.SubscriptionErrorDelegate(OnSubscriptionEventError);
        }

        /// <summary>
        /// OnSubscriptionError
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnSubscriptionEventError(object sender, SubscriptionErrorEventArgs args)
        {
            try
            {
                _logger.Log(string.Format("OnSubscriptionError received for {0}: {1}", args.Subscription.Service.ImpersonatedUserId.Id, args.Exception.Message), "", false);

                string message = "The underlying connection was closed";

                if (args.Exception.Message.Contains(message))
                {
                    if (m_bIsOnline)
                    {
                        ErrorString = "Make sure you are connected to internet and try again.";
                        m_bToStopOTF = true;
                    }
                    else
                    {
                        ErrorString = "Please check the services of the exchange and try again.";
                        m_bToStopOTF = true;
                    }
                }
                else if (m_bIsOnline)
                {
                    ErrorString = "Make sure you are connected to internet and try again.";
                    m_bToStopOTF = true;
                }
                else
                {
                    ErrorString = "Please check the services of the exchange and try again.";
                    m_bToStopOTF = true;
                }

                UpdateOTFErrorToProfile(ErrorString, strProfileId);
                // Holds the connection's event thread for 10 seconds after reporting.
                Thread.Sleep(10000);

            }
            catch
            {
                _logger.Log("OnSubscriptionError received", "", false);
            }
        }

        /// <summary>
        /// ReconnectToSubscriptions
        /// </summary>
        /// <returns>true/false after connecting/reconnecting subscription</returns>
        private bool ReconnectToSubscriptions()
        {
            bool connectionsReady = false;

            StreamingSubscriptionConnection connection = null;

            try
            {
                _reconnect = true;
                lock (_reconnectLock)
                {
                    foreach (string sGroup in _connections.Keys.ToList())
                    {
                        if (!m_bIsThreadRunning)
                        {
                            break;
                        }
                        connection = _connections[sGroup];
                        if (connection.IsOpen == false)
                        {
                            try
                            {
                                try
                                {
                                    connection.Open();
                                    if (!m_bIsThreadRunning)
                                    {
                                        break;
                                    }
                                    _logger.Log(string.Format("Re-opened connection for group {0}", sGroup), "", false);
                                    connectionsReady = true;
                                    WriteErrorLog("Re-opened connection for group {0}" + sGroup);
                                    ErrorString = "";
                                    UpdateOTFErrorToProfile(ErrorString, strProfileId);
                                    Thread.Sleep(3000);
                                    _reconnect = false;
                                }
                                catch (Exception e)
                                {

                                    // A connection with no subscriptions left cannot be opened, so
                                    // the group's subscriptions are rebuilt with a null service.
                                    // The rebuilt connection stays closed until the next timer
                                    // tick opens it.
                                    if (e.Message.StartsWith("You must add at least one subscription to this connection before it can be opened"))
                                    {
                                        string strMsg = "";

                                        AddGroupSubscriptions(sGroup, m_oAppSettings, null, _logger, ref strMsg);
                                    }
                                    else
                                    {
                                        _logger.Log(string.Format("Failed to reopen connection: {0}", e.Message), "", false);
                                        string message = "The underlying connection was closed";
                                        // Only a closed underlying connection writes the internet
                                        // message to the profile; any other failure is only
                                        // logged.
                                        if (e.Message.Contains(message))
                                        {

                                            ErrorString = "Make sure you are connected to internet and try again.";
                                            UpdateOTFErrorToProfile(ErrorString, strProfileId);
                                            Thread.Sleep(3000);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Log(string.Format("Failed to reopen connection: {0}", ex.Message), "", false);
                            }
                        }
                    }
                    // Ready only when every group's connection is open again; otherwise the next tick retries the rest.
                    connectionsReady = connectionsReady && _connections.Values.All(c => c.IsOpen);
                }

            }
            catch (Exception ex)
            {

            }

            return connectionsReady;
        }

        /// <summary>
        /// OnDisconnectEvent
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnDisconnectEvent(object sender, SubscriptionErrorEventArgs args)
        {
            try
            {
                _logger.Log(string.Format("OnDisconnection received for {0}", args.Subscription.Service.ImpersonatedUserId.Id), "", false);
            }
            catch
            {
                _logger.Log("OnDisconnection received", "", false);
                WriteErrorLog("OnDisconnection received");
            }
            
            _reconnect = true;
        }
    }
}
