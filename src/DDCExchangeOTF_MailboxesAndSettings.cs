/*
 * Lists Exchange user mailboxes through a remote PowerShell runspace, matches a user against that
 * list, checks an Exchange logon, builds lists of image and document file extensions, and parses
 * an alert settings file. Mailbox listing and matching both check m_bIsThreadRunning inside their
 * loops, so clearing it elsewhere ends them early with partial results. Failure messages go to
 * ErrorString instead of being thrown in most methods. For alerts, GetValuesPerAccount turns the
 * file into per-account records joined by "<LEP_SEP>", and GetStringAndUpdate splits one such
 * record into the member fields for sender, login, password, server, SSL, port, recipients, alert
 * type, action and body.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Management;
using DDCSharedFiles;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Win32;
using System.Text.RegularExpressions; 

namespace LansaZo
{
    /// <summary>
    /// Summary description for DDCExchangeOTF.
    /// </summary>
    public partial class DDCExchangeOTF : IDisposable
    {
        /// <summary>
        /// Method to get Mailbox using PowerShell in a list.
        /// </summary>
        /// <param name="strExchangeServerName"></param>
        /// <param name="oAppSettings"></param>
        /// <param name="bIsForOnline"></param>
        /// <param name="strRes"></param>
        /// <returns></returns>
        public List<ExchangeMailboxes> GetAllMailboxListUsingPowerShell(string strExchangeServerName, EwsEditorAppSettings oAppSettings, bool bIsForOnline, ref string strRes)
        {
            // Dispose runs here and again just before the final return, so the whole PowerShell
            // run sits between the two calls; the list is created after the first call so that
            // every return path hands back a non-null, possibly empty list.
            Dispose();
            List<ExchangeMailboxes> lstMbInfo = new List<ExchangeMailboxes>();
            try
            {
                strRes = "";
                string strAccountPath = "";
                string strConnectionUri = "";
                
                if (bIsForOnline == false)
                {
                    strConnectionUri = "";
                    strAccountPath = oAppSettings.DomainName + "\\" + oAppSettings.UserName;
                }
                else
                {
                    strAccountPath = oAppSettings.UserName;
                    var strTempDomain = oAppSettings.DomainName.ToLower();
                    if (strTempDomain == "outlook.office.cn")
                    {
                        strConnectionUri = "https://partner.outlook.cn";
                    }
                    else if (strTempDomain == "outlook.office.de")
                    {
                        strConnectionUri = "https://outlook.office.de";
                    }
                    else
                    {
                        strConnectionUri = "https://ps.outlook.com";
                    }
                }
                // If CreateRunspace returns null the empty list is returned at once, and the
                // closing Dispose is skipped on that path. strRes is passed by reference, so
                // whatever CreateRunspace writes there reaches the caller.
                Runspace oRunspaceTemp = CreateRunspace(strExchangeServerName, strAccountPath, oAppSettings.Password,  bIsForOnline, ref strRes, strConnectionUri);
                if (oRunspaceTemp == null)
                    return lstMbInfo;
                AddImpersonatePermission(oRunspaceTemp, strAccountPath);

                // The command is bound to the runspace created above, so Get-Mailbox runs in that
                // remote session. ResultSize Unlimited lifts the cmdlet's default cap on results,
                // and RecipientTypeDetails UserMailbox limits the output to user mailboxes.
                using (PowerShell psInstance = PowerShell.Create())
                {
                    psInstance.AddCommand("Get-Mailbox");
                    psInstance.AddParameter("ResultSize", "Unlimited");
                    psInstance.AddParameter("RecipientTypeDetails", "UserMailbox");
                    psInstance.Runspace = oRunspaceTemp;

                    Collection<PSObject> colResult = psInstance.Invoke();

                    if (colResult != null && colResult.Count > 0)
                    {
                        foreach (var psMailbox in colResult)
                        {
                            // Clearing m_bIsThreadRunning stops the loop between mailboxes; those
                            // already read are kept and returned, and the runspace is still closed
                            // below.
                            if (m_bIsThreadRunning == false)
                                break;
                            ExchangeMailboxes objMailBoxTemp = new ExchangeMailboxes();
                            string strMbName = "";
                            // Each property is read with Value.ToString(), so a missing property
                            // or null value throws, jumps to the catch and leaves only the
                            // mailboxes added so far. In the name, "<" becomes LEP_SYML and "> "
                            // (only when a space follows) becomes LEP_SYMG, which also drops the
                            // space: "A<b> c" becomes "ALEP_SYMLbLEP_SYMGc".
                            strMbName = psMailbox.Properties["Name"].Value.ToString();
                            strMbName = strMbName.Replace("<", "LEP_SYML").Replace("> ", "LEP_SYMG");
                            objMailBoxTemp.Name = strMbName;

                            // The grouping key is the lowercased server name cut at its first "mb"
                            // and then uppercased: "EXCH01MB02" gives "EXCH01", a name without
                            // "mb" is kept whole, and a name that starts with "mb" gives an empty
                            // key.
                            string strServerName = psMailbox.Properties["ServerName"].Value.ToString().ToLower();
                            string[] strServerTemp = System.Text.RegularExpressions.Regex.Split(strServerName, "mb");
                            objMailBoxTemp.ServerNameForGroupping = strServerTemp[0].ToUpper();

                            objMailBoxTemp.PrimarySmtpAddress = psMailbox.Properties["PrimarySmtpAddress"].Value.ToString();
                            // MicrosoftOnlineServicesID is read only for online sessions;
                            // on-premises mailboxes store an empty string in its place.
                            if (bIsForOnline == true)
                            {
                                objMailBoxTemp.MicrosoftOnlineServicesID = psMailbox.Properties["MicrosoftOnlineServicesID"].Value.ToString();
                            }
                            else
                            {
                                objMailBoxTemp.MicrosoftOnlineServicesID = "";
                            }
                            objMailBoxTemp.SamAccountName = psMailbox.Properties["SamAccountName"].Value.ToString();
                            objMailBoxTemp.DisplayName = psMailbox.Properties["displayName"].Value.ToString();

                            lstMbInfo.Add(objMailBoxTemp);
                        }
                    }
                    // The runspace is closed here, inside the using block, after each result has
                    // been copied into ExchangeMailboxes objects holding plain strings.
                    oRunspaceTemp.Close();
                    oRunspaceTemp.Dispose();
                    psInstance.Stop();
                    psInstance.Dispose();
                    oRunspaceTemp = null;
                }
            }
            catch (Exception ex)
            {
                // Failures are stored in ErrorString and strRes rather than thrown, and any
                // mailboxes gathered before the failure are still returned.
                ErrorString = ex.Message;
                strRes = ex.Message;
            }
            Dispose();
            return lstMbInfo;
        }

        /// <summary>
        /// Finds the first mailbox whose Name equals samAccountName, ignoring case, and copies its
        /// fields into the ref parameters. The comparison is against Name, not SamAccountName, and
        /// Name carries the LEP_SYML/LEP_SYMG escaping from GetAllMailboxListUsingPowerShell, so a
        /// value containing "&lt;" must be passed in that escaped form to match. With no match the
        /// ref parameters keep the values the caller passed in.
        /// </summary>
        public bool IsMatchedMbForClassify(string strEmailAddress, string samAccountName, List<ExchangeMailboxes> listExchangeMailboxes, ref string strName, ref string strsamAccountName, ref string strEmailAddressFromPS, ref string strMicrosoftOnlineServicesID, ref string strServerNameForGroupping)
        {
            // samAccountName is lowercased before the try, so a null argument throws to the caller
            // instead of producing false.
            string strUserNameTemp = samAccountName.ToLower();
            bool bIsMatched = false;
            
            try
            {
                string strTemp1 = "";
                foreach (var Mbx in listExchangeMailboxes)
                {
                    // A cleared m_bIsThreadRunning ends the search with false, because a match
                    // would already have left the loop.
                    if (m_bIsThreadRunning == false)
                        break;

                    string strEma = Mbx.PrimarySmtpAddress.ToLower();
                    strTemp1 = Mbx.Name.ToLower();
                    if (strUserNameTemp == strTemp1)
                    {
                        strMicrosoftOnlineServicesID = Mbx.MicrosoftOnlineServicesID;
                        strsamAccountName = Mbx.SamAccountName;
                        strEmailAddressFromPS = Mbx.PrimarySmtpAddress;
                        strName = Mbx.Name;
                        strServerNameForGroupping = Mbx.ServerNameForGroupping;
                        bIsMatched = true;
                        break;
                    }
                }
            }
            catch { }
            // Any exception in the loop, such as a mailbox with a null Name or PrimarySmtpAddress,
            // is swallowed and gives false, since bIsMatched is set only immediately before the
            // break.
            return bIsMatched;
        }
        /// <summary>
        /// Resolves strServerIp through DNS and returns the first label of the resolved host name:
        /// "mail01.corp.example" gives "mail01", and a name with no dots is returned whole. A
        /// failed lookup returns the empty string and stores the message in ErrorString;
        /// ValidateExchange reads that empty string as an unreachable server.
        /// </summary>
        public string getHostName(string strServerIp)
        {
            string strHostName = "";
            try
            {
                System.Net.IPHostEntry objIpHostEntry = System.Net.Dns.GetHostEntry(strServerIp);

                if (objIpHostEntry.HostName.Contains("."))
                {
                     string [] strHostNameTemp = objIpHostEntry.HostName.Split('.');
                     strHostName = strHostNameTemp[0];
                }
                else
                strHostName = objIpHostEntry.HostName;
                
                
            }
            catch (Exception ex)
            {
                ErrorString = ex.Message;
            }
            return strHostName;
        }

        /// <summary>
        /// Reads the Install value under the PowerShell 3 key in HKEY_LOCAL_MACHINE.
        /// Registry.GetValue returns null when the key or value is absent, and ToString on that
        /// throws to the caller because there is no try here.
        /// </summary>
        public int GetPowershellVersion()
        {
            int intPsVersion = 0;
            
            string strInstallValue = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\PowerShell\3", "Install", null).ToString();
            strInstallValue.Equals("1");

            return intPsVersion;
        }

        /// <summary>
        /// Checks whether the given credentials can log on to Exchange, returning true on success
        /// and a user-facing message in strErrorReturn on failure. The on-premises path resolves
        /// the host, asks PowerShell for server details and derives a schema version from them; the
        /// online path skips all of that.
        /// </summary>
        public bool ValidateExchange(string strUserName, string strPassword, string strExchangeIP, bool bIsOnLine, ref string strErrorReturn)
        {
            // This version is what OnstartLogon receives whenever none is read from the server,
            // which includes every online call.
            int intExchangeVersion = 4;
            string strHostName = "";
            string strDetails = "";
            bool bIsSuccess = false;
            try
            {
                if (bIsOnLine == false)
                {
                    // An empty host name means the DNS lookup in getHostName failed, so the method
                    // stops before any PowerShell call.
                    strHostName = getHostName(strExchangeIP);
                    WriteErrorLog("Computer Name : " + strHostName);
                    if (strHostName == "")
                    {
                        strErrorReturn = "The server is not operational.";
                        return false;
                    }

                    //Get exchange version from Powershell
                    strDetails = GetExchangeServerDetailsUsingPs(strHostName, strUserName, strPassword, false, ref strErrorReturn);
                    // Empty details with no error text sets only ErrorString and leaves
                    // strErrorReturn empty, so a caller reading only strErrorReturn sees false
                    // with no message.
                    if (strDetails == "" && strErrorReturn == "")
                    {
                        ErrorString = "Please update the version of powershell.";
                        return false;
                    }
                    if (strDetails == "")
                    {
                        // Known raw PowerShell errors are swapped for shorter messages, and any
                        // other text stays in strErrorReturn unchanged. On this path ErrorString
                        // gets the generic services message whatever the error was.
                        if (strErrorReturn != "")
                        {
                            if (strErrorReturn.StartsWith("The response received from the service didn't contain valid XML", StringComparison.OrdinalIgnoreCase))
                            {
                                strErrorReturn = "Please make sure all exchange server services are running.";
                            }
                            else if (strErrorReturn.Contains("The user name or password is incorrect."))
                            {
                                strErrorReturn = "The user name or password is incorrect";
                            }
                            else if (strErrorReturn.Contains("configuration for accessing the computer is correct"))
                            {
                                strErrorReturn = "The server is not operational.";
                            }
                        }
                        ErrorString = "Please make sure all exchange server services are running.";
                        WriteErrorLog(strErrorReturn);
                        
                        return bIsSuccess;
                    }
                    // The second space-separated token, minus its last two characters, is passed
                    // to GetExchangeServerSchema: a token of "1520" becomes 15. The length check
                    // leaves at least one character after trimming. A trimmed token that is not
                    // numeric makes Convert.ToInt32 throw, which lands in the outer catch.
                    string[] strTemp = strDetails.Split(' ');
                    if (strTemp.Count() >= 2 && strTemp[1].Length > 2)
                    {
                        intExchangeVersion = GetExchangeServerSchema(Convert.ToInt32(strTemp[1].Substring(0, strTemp[1].Length - 2)));
                    }
                    if (strDetails == "")
                    {
                        intExchangeVersion = 4;
                    }
                }
                EwsEditorAppSettings AppSettings = null;
                ExchangeService currentService = null;

                // ServicePointManager.ServerCertificateValidationCallback is process-wide, so this
                // callback applies to every later HTTPS request in the process, not just this
                // logon.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidationCallbackHelper.CertificateValidationCallBack);

                ServiceDialog objServiceDialog = new ServiceDialog();
                if (currentService != null)
                    objServiceDialog.CurrentService = currentService;
                if (AppSettings != null)
                    objServiceDialog.CurrentAppSettings = AppSettings;
                try
                {
                    // Reaching the next line means OnstartLogon returned without throwing, which
                    // is the only way this method reports success.
                    objServiceDialog.OnstartLogon(strUserName, strPassword, strExchangeIP, intExchangeVersion);
                    bIsSuccess = true;
                }
                catch (Exception Ex)
                {
                    strErrorReturn = Ex.Message;
                    // Errors are mapped by prefix: the invalid-XML response becomes the services
                    // message, and an unresolved outlook.office host becomes the connectivity
                    // message. Other messages are kept as they are, and the raw exception text is
                    // logged either way.
                    if (strErrorReturn.StartsWith("The response received from the service didn't contain valid XML", StringComparison.OrdinalIgnoreCase))
                    {
                        strErrorReturn = "Please make sure all exchange server services are running.";
                    }
                    else if (strErrorReturn.StartsWith("The request failed. The remote name could not be resolved: 'outlook.office", StringComparison.OrdinalIgnoreCase))
                    {
                        strErrorReturn = "Make sure you are connected to internet and try again.";
                    }
                    ErrorString = strErrorReturn;
                    WriteErrorLog("Logon Failed due to Error :" + Ex.Message);
                    return bIsSuccess;
                }
            }
            catch (Exception ex)
            {
                // Failures outside the logon attempt, such as a non-numeric version token, are
                // copied into both ErrorString and strErrorReturn, and the method returns false.
                ErrorString = ex.Message;
                strErrorReturn = ErrorString;
            }
            
            return bIsSuccess;
        }
        #region Fill Extension
        /// <summary>
        /// Object for filling all image file type extensions in table.
        /// </summary>
        private void FillImageExtention()
        {
            // The list is rebuilt on every call, replacing any earlier ImageFileExtention
            // instance. Entries are mixed case and some appear in both forms (".pcx" and ".PCX",
            // ".tga" and ".TGA"), so a case-sensitive List.Contains matches only the exact casing
            // listed; ".PNG", for example, is not found.
            try
            {
                ImageFileExtention = new List<string>();

                ImageFileExtention.Add(".png");
                ImageFileExtention.Add(".jpg");
                ImageFileExtention.Add(".bmp");
                ImageFileExtention.Add(".tif");
                ImageFileExtention.Add(".gif");
                ImageFileExtention.Add(".ico");
                ImageFileExtention.Add(".tga");
                ImageFileExtention.Add(".pcx");
                ImageFileExtention.Add(".wbmp");
                ImageFileExtention.Add(".wmf");
                ImageFileExtention.Add(".jp2");
                ImageFileExtention.Add(".jpc");
                ImageFileExtention.Add(".pgx");
                ImageFileExtention.Add(".pnm");
                ImageFileExtention.Add(".ras");
                ImageFileExtention.Add(".mng");
                ImageFileExtention.Add(".ska");
                ImageFileExtention.Add(".raw");
                ImageFileExtention.Add(".psd");

                ImageFileExtention.Add(".TIFF");
                ImageFileExtention.Add(".JPEG");
                ImageFileExtention.Add(".PCX");
                ImageFileExtention.Add(".SKA");
                ImageFileExtention.Add(".PICT");
                ImageFileExtention.Add(".PCT");
                ImageFileExtention.Add(".PNTG");
                ImageFileExtention.Add(".QTIF");
                ImageFileExtention.Add(".SGI");
                ImageFileExtention.Add(".TGA");
                ImageFileExtention.Add(".TPIC");
                ImageFileExtention.Add(".WMF");
                ImageFileExtention.Add(".WMZ");

                ImageFileExtention.Add(".DDS");
                ImageFileExtention.Add(".apng");
                ImageFileExtention.Add(".cur");
                ImageFileExtention.Add(".jfif");
                ImageFileExtention.Add(".jfi");

                ImageFileExtention.Add(".webp");

                ImageFileExtention.Add(".arw");
                ImageFileExtention.Add(".cr2");
                ImageFileExtention.Add(".nrw");
                ImageFileExtention.Add(".k25");

                ImageFileExtention.Add(".dib");
                ImageFileExtention.Add(".heif");
                ImageFileExtention.Add(".heic");
                ImageFileExtention.Add(".ind");
                ImageFileExtention.Add(".indd");
                ImageFileExtention.Add(".indt");
                ImageFileExtention.Add(".j2k");
                ImageFileExtention.Add(".jpf");
                ImageFileExtention.Add(".jpx");
                ImageFileExtention.Add(".jpm");
                ImageFileExtention.Add(".mj2");
                ImageFileExtention.Add(".svg");
                ImageFileExtention.Add(".svgz");
                ImageFileExtention.Add(".ai");
                ImageFileExtention.Add(".eps");

                ImageFileExtention.Add(".EMF");
                ImageFileExtention.Add(".EMZ");
            }
            catch (Exception ex)
            {
                // The message is kept only in a local, so a failure here leaves the list holding
                // the entries added before it.
                string msg = ex.Message;
            }
        }
        /// <summary>
        /// Object for filling all OCR file type extensions in table.
        /// </summary>
        private void FillOCRExtention()
        {
            try
            {
                // Like the image list, this one is recreated on each call. All entries are
                // lowercase with a leading dot, so an exact, case-sensitive lookup needs a key
                // such as ".pdf".
                OCRFileExtention = new List<string>();

                OCRFileExtention.Add(".csv");
                OCRFileExtention.Add(".dot");
                OCRFileExtention.Add(".doc");
                OCRFileExtention.Add(".docx");
                OCRFileExtention.Add(".dotx");
                OCRFileExtention.Add(".dotm");
                OCRFileExtention.Add(".docm");
                OCRFileExtention.Add(".dif");
                OCRFileExtention.Add(".dbf");
                OCRFileExtention.Add(".html");
                OCRFileExtention.Add(".pot");
                OCRFileExtention.Add(".ppa");
                OCRFileExtention.Add(".ppam");
                OCRFileExtention.Add(".pps");
                OCRFileExtention.Add(".ppsm");
                OCRFileExtention.Add(".pptm");
                OCRFileExtention.Add(".potx");
                OCRFileExtention.Add(".pdf");
                OCRFileExtention.Add(".ppt");
                OCRFileExtention.Add(".pptx");
                OCRFileExtention.Add(".mht");
                OCRFileExtention.Add(".mhtml");
                OCRFileExtention.Add(".odg");
                OCRFileExtention.Add(".otg");
                OCRFileExtention.Add(".ott");
                OCRFileExtention.Add(".otp");
                OCRFileExtention.Add(".ots");
                OCRFileExtention.Add(".odt");
                OCRFileExtention.Add(".odp");
                OCRFileExtention.Add(".sxw");
                OCRFileExtention.Add(".stw");
                OCRFileExtention.Add(".uot");
                OCRFileExtention.Add(".sxi");
                OCRFileExtention.Add(".sti");
                OCRFileExtention.Add(".sxc");
                OCRFileExtention.Add(".stc");
                OCRFileExtention.Add(".xlm");
                OCRFileExtention.Add(".xml");
                OCRFileExtention.Add(".xlr");
                OCRFileExtention.Add(".xlsm");
                OCRFileExtention.Add(".xps");
                OCRFileExtention.Add(".xls");
                OCRFileExtention.Add(".xlsx");
                OCRFileExtention.Add(".xlsb");
                OCRFileExtention.Add(".tex");
                OCRFileExtention.Add(".rtf");
                OCRFileExtention.Add(".wks");
                OCRFileExtention.Add(".wps");
                OCRFileExtention.Add(".wpd");

            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
        }
        #endregion
        /// <summary>
        /// Builds one delimited string from an alert file in file order. Each recognised
        /// single-line tag has its opening tag removed and its closing tag replaced by
        /// "&lt;LEP_SEP&gt;", so "&lt;PORT&gt;25&lt;/PORT&gt;" adds "25&lt;LEP_SEP&gt;". Lines that
        /// start with no known tag are skipped.
        /// </summary>
        public string GetValues(string strAlertFilePathName)
        {
            string strAlert = "";
            try
            {
                // The file is read twice: as whole text for RCPT and BODY, whose content may span
                // several lines, and as lines for the single-line tags.
                string strData = File.ReadAllText(strAlertFilePathName);
                string[] strRows = File.ReadAllLines(strAlertFilePathName);

                for (int i = 0; i < strRows.Count(); i++)
                {
                    if (strRows[i] != "")
                    {
                        if (strRows[i].StartsWith("<ALERT_FLAG"))
                        {
                            strAlert += strRows[i].Replace("<ALERT_FLAG>", "").Replace("</ALERT_FLAG>", "<LEP_SEP>");
                        }
                        else if (strRows[i].StartsWith("<EMAIL_ACCOUNT"))
                        {
                            strAlert = strAlert + strRows[i].Replace("<EMAIL_ACCOUNT>", "").Replace("</EMAIL_ACCOUNT>", "<LEP_SEP>");
                        }
                        else if (strRows[i].StartsWith("<SENDER"))
                        {
                            strAlert = strAlert + strRows[i].Replace("<SENDER>", "").Replace("</SENDER>", "<LEP_SEP>");
                        }
                        else if (strRows[i].StartsWith("<LOGIN"))
                        {
                            strAlert = strAlert + strRows[i].Replace("<LOGIN>", "").Replace("</LOGIN>", "<LEP_SEP>");
                        }
                        else if (strRows[i].StartsWith("<PWD"))
                        {
                            strAlert = strAlert + strRows[i].Replace("<PWD>", "").Replace("</PWD>", "<LEP_SEP>");
                        }
                        else if (strRows[i].StartsWith("<SERVER"))
                        {
                            strAlert = strAlert + strRows[i].Replace("<SERVER>", "").Replace("</SERVER>", "<LEP_SEP>");
                        }
                        else if (strRows[i].StartsWith("<SSL_FLAG"))
                        {
                            strAlert = strAlert + strRows[i].Replace("<SSL_FLAG>", "").Replace("</SSL_FLAG>", "<LEP_SEP>");
                        }
                        else if (strRows[i].StartsWith("<PORT"))
                        {
                            strAlert = strAlert + strRows[i].Replace("<PORT>", "").Replace("</PORT>", "<LEP_SEP>");
                        }
                        else if (strRows[i].StartsWith("<RCPT"))
                        {
                            // Recipients run from the first "<RCPT>" to the last "</RCPT>" in the
                            // whole file, with line breaks removed, so a list spread over several
                            // lines becomes one field. If the closing tag is missing, end is -1
                            // and Substring throws; the catch then returns the text built so far.
                            int start = strData.IndexOf("<RCPT>") + "<RCPT>".Length;
                            int end = strData.LastIndexOf("</RCPT>");
                            string result = strData.Substring(start, end - start);
                            result = result.Replace(Environment.NewLine, "");
                            strAlert = strAlert + result + "<LEP_SEP>";
                        }
                        else if (strRows[i].StartsWith("<BODY"))
                        {
                            // BODY is appended with no separator after it, so it stays the last
                            // field, and its inner line breaks are kept.
                            int start = strData.IndexOf("<BODY>") + "<BODY>".Length;
                            int end = strData.LastIndexOf("</BODY>");
                            string result = strData.Substring(start, end - start);
                            strAlert = strAlert + result;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                string str = ex.Message;
            }
            return strAlert;
        }
        /// <summary>
        /// Splits one "&lt;LEP_SEP&gt;" record into member fields by fixed position: 0 sender, 1
        /// login, 2 encrypted password, 3 server, 4 SSL flag, 5 port, 6 recipients, 7 alert type, 8
        /// action, 9 body. This matches a GetValuesPerAccount record whose tags appear in that
        /// order in the file. The return value is the empty string on every path, so the results
        /// are read from the fields.
        /// </summary>
        public string GetStringAndUpdate(string strAlert)
        {
            string strRetrun = "";
            try
            {
                string[] strAlertValues = Regex.Split(strAlert, "<LEP_SEP>");
                m_strSenderEmailAddress = strAlertValues[0];
                m_strLoginUserName = strAlertValues[1];
                // The password is decrypted with SysazoEncryption.DecryptString before it is
                // stored. m_bIsWithoutCred is reset and then set only when both the login and the
                // decrypted password are empty.
                m_strLoginPassword = SysazoEncryption.DecryptString(strAlertValues[2]);
                m_strLoginserverIp = strAlertValues[3];
                m_bIsWithoutCred = false;
                if (m_strLoginUserName == "" && m_strLoginPassword == "")
                {
                    m_bIsWithoutCred = true;
                }
                string strFalg = strAlertValues[4];
                // Only "true", in any casing, turns SSL on; any other text, such as "1" or "yes",
                // turns it off.
                if (strFalg.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    m_bSSLFlag = true;
                }
                else
                {
                    m_bSSLFlag = false;
                }
                // Fields are assigned in order, so a failure stops part way. A non-numeric port
                // makes int.Parse throw after sender through SSL have been updated, and recipients
                // onward keep their previous values. A record with fewer than ten fields fails the
                // same way at its first missing index.
                m_iPort = int.Parse(strAlertValues[5]);
                m_strReceiverEmailAddress = strAlertValues[6];

                m_strAlertTypeForAlert = strAlertValues[7];
                m_strActionForAlert = strAlertValues[8];

                // A body from GetValuesPerAccount ends with Environment.NewLine, so that trailing
                // line break is carried into m_strEmailBodyFormat.
                m_strEmailBodyFormat = strAlertValues[9];


            }
            catch (Exception ex)
            {
                string str=ex.Message;
            }
            return strRetrun;
        }
        /// <summary>
        /// Splits an alert file into one record per account by cutting the text at each
        /// "&lt;EMAIL_ACCOUNT&gt;". Text before the first cut supplies ALERT_FLAG. Each later chunk
        /// is parsed like GetValues into a "&lt;LEP_SEP&gt;"-joined record, which is added to the
        /// list when its BODY row is reached.
        /// </summary>
        public List<string> GetValuesPerAccount(string strAlertFilePathName,ref string ALERT_FLAG)
        {
            string strAlert = "";
            List<string> lstAlert = new List<string>();
            try
            {
                string strAllData = File.ReadAllText(strAlertFilePathName);
                string[] strAlertData = Regex.Split(strAllData, "<EMAIL_ACCOUNT>");
                // ALERT_FLAG is set only when at least one account exists. Its tags, CR CR LF
                // sequences and all spaces are removed, so "<ALERT_FLAG> true </ALERT_FLAG>" gives
                // "true".
                if (strAlertData.Count() > 1)
                {
                    ALERT_FLAG = strAlertData[0].Replace("<ALERT_FLAG>", "").Replace("</ALERT_FLAG>", "").Replace("\r\r\n","");
                    ALERT_FLAG = ALERT_FLAG.Replace(" ", "");
                }
                // Each chunk starts just after the "<EMAIL_ACCOUNT>" opening tag, so its first row
                // begins with the account value, matches no tag and is left out. A record
                // therefore starts with the first recognised tag after the account.
                for (int i = 1; i < strAlertData.Count(); i++)
                {
                    // Rows are split on the three-character sequence CR CR LF, so only lines
                    // ending that way are seen as separate rows by the tag checks.
                    string[] strRows = Regex.Split(strAlertData[i],"\r\r\n");
                    for (int j = 0; j < strRows.Count(); j++)
                    {
                        if (strRows[j] != "")
                        {
                            if (strRows[j].StartsWith("<ALERT_FLAG"))
                            {
                                strAlert += strRows[j].Replace("<ALERT_FLAG>", "").Replace("</ALERT_FLAG>", "<LEP_SEP>");

                            }
                            else if (strRows[j].StartsWith("<EMAIL_ACCOUNT"))
                            {
                                strAlert = strAlert + strRows[j].Replace("<EMAIL_ACCOUNT>", "").Replace("</EMAIL_ACCOUNT>", "<LEP_SEP>");
                            }
                            else if (strRows[j].StartsWith("<SENDER"))
                            {
                                strAlert = strAlert + strRows[j].Replace("<SENDER>", "").Replace("</SENDER>", "<LEP_SEP>");
                            }
                            else if (strRows[j].StartsWith("<LOGIN"))
                            {
                                strAlert = strAlert + strRows[j].Replace("<LOGIN>", "").Replace("</LOGIN>", "<LEP_SEP>");
                            }
                            else if (strRows[j].StartsWith("<PWD"))
                            {
                                strAlert = strAlert + strRows[j].Replace("<PWD>", "").Replace("</PWD>", "<LEP_SEP>");
                            }
                            else if (strRows[j].StartsWith("<SERVER"))
                            {
                                strAlert = strAlert + strRows[j].Replace("<SERVER>", "").Replace("</SERVER>", "<LEP_SEP>");
                            }
                            else if (strRows[j].StartsWith("<SSL_FLAG"))
                            {
                                strAlert = strAlert + strRows[j].Replace("<SSL_FLAG>", "").Replace("</SSL_FLAG>", "<LEP_SEP>");
                            }
                            else if (strRows[j].StartsWith("<PORT"))
                            {
                                strAlert = strAlert + strRows[j].Replace("<PORT>", "").Replace("</PORT>", "<LEP_SEP>");
                            }
                            else if (strRows[j].StartsWith("<RCPT"))
                            {
                                // Recipients come from the first "<RCPT>" to the last "</RCPT>"
                                // within this account's chunk only, so each account keeps its own
                                // list, with line breaks removed.
                                int start = strAlertData[i].IndexOf("<RCPT>") + "<RCPT>".Length;
                                int end = strAlertData[i].LastIndexOf("</RCPT>");
                                string result = strAlertData[i].Substring(start, end - start);
                                result = result.Replace(Environment.NewLine, "");
                                strAlert = strAlert + result + "<LEP_SEP>";
                            }
                            else if (strRows[j].StartsWith("<BODY"))
                            {
                                // BODY closes the record: the body and a trailing
                                // Environment.NewLine are appended, the record is added and
                                // strAlert is cleared. Fields after BODY, or in a chunk with no
                                // BODY, stay in strAlert and begin the next account's record, and
                                // a final chunk without BODY is never added.
                                int start = strAlertData[i].IndexOf("<BODY>") + "<BODY>".Length;
                                int end = strAlertData[i].LastIndexOf("</BODY>");
                                string result = strAlertData[i].Substring(start, end - start);
                                strAlert = strAlert + result + Environment.NewLine;
                                lstAlert.Add(strAlert);
                                strAlert = "";
                            }
                            else if (strRows[j].StartsWith("<ALERTTYPE"))
                            {
                                // ALERTTYPE and ACTION join a record only when they come before
                                // BODY in the chunk, because BODY closes the record.
                                strAlert += strRows[j].Replace("<ALERTTYPE>", "").Replace("</ALERTTYPE>", "<LEP_SEP>");
                            }
                            else if (strRows[j].StartsWith("<ACTION"))
                            {
                                strAlert += strRows[j].Replace("<ACTION>", "").Replace("</ACTION>", "<LEP_SEP>");
                            }
                            
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse failure, such as a missing "</RCPT>", is swallowed, and the records
                // completed before it are still returned.
                string str = ex.Message;
            }
            return lstAlert;
        }
        public string GetExecutingDirectoryName()
        {
            // This is the folder holding the executing assembly file, which need not be the
            // process working directory.
            return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }

    }
}
