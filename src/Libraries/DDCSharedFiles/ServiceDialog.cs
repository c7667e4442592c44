using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Exchange.WebServices.Data;

namespace DDCSharedFiles
{
    /// <summary>The settings an EWS logon was made with.</summary>
    public class EwsEditorAppSettings
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DomainName { get; set; }
        public string DomainIP { get; set; }
        public bool bIsExchange2k10 { get; set; }
    }

    /// <summary>Logs on to EWS and keeps the service and the settings of the logon.</summary>
    public class ServiceDialog
    {
        public ExchangeService CurrentService { get; set; }
        public EwsEditorAppSettings CurrentAppSettings { get; set; }

        /// <summary>
        /// Logs on to https://server/EWS/Exchange.asmx with the schema of iSchemaVersion (0 Exchange2007_SP1,
        /// 1 Exchange2010, 2 Exchange2010_SP1, 3 Exchange2010_SP2, 4 Exchange2013) and makes one request, so that
        /// the service's ServerInfo and response headers are filled. The EWS error is let through on failure.
        /// </summary>
        public void OnstartLogon(string strUserName, string strPassword, string strServer, int iSchemaVersion)
        {
            ExchangeVersion version = (ExchangeVersion)iSchemaVersion;
            ExchangeService service = new ExchangeService(version);
            service.Credentials = new WebCredentials(strUserName, strPassword);
            service.Url = new Uri("https://" + strServer + "/EWS/Exchange.asmx");
            Folder.Bind(service, WellKnownFolderName.MsgFolderRoot);

            EwsEditorAppSettings settings = new EwsEditorAppSettings();
            settings.Password = strPassword;
            settings.DomainIP = strServer;
            settings.bIsExchange2k10 = version >= ExchangeVersion.Exchange2010 && version <= ExchangeVersion.Exchange2010_SP2;
            int iSlash = strUserName.IndexOf('\\');
            int iAt = strUserName.IndexOf('@');
            settings.UserName = iSlash >= 0 ? strUserName.Substring(iSlash + 1) : strUserName;
            settings.DomainName = iSlash >= 0 ? strUserName.Substring(0, iSlash) : (iAt >= 0 ? strUserName.Substring(iAt + 1) : "");

            CurrentService = service;
            CurrentAppSettings = settings;
        }
    }

    public static class ValidationCallbackHelper
    {
        /// <summary>Accepts a certificate with no errors, or one whose only fault is a self-signed (untrusted) root.</summary>
        public static bool CertificateValidationCallBack(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            if (sslPolicyErrors != SslPolicyErrors.RemoteCertificateChainErrors || chain == null)
            {
                return false;
            }
            foreach (X509ChainStatus status in chain.ChainStatus)
            {
                if (status.Status != X509ChainStatusFlags.NoError && status.Status != X509ChainStatusFlags.UntrustedRoot)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
