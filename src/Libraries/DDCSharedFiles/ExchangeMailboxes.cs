namespace DDCSharedFiles
{
    /// <summary>One mailbox as the management shell lists it (Get-Mailbox) or as a profile names it.</summary>
    public class ExchangeMailboxes
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string PrimarySmtpAddress { get; set; }
        public string SamAccountName { get; set; }
        public string MicrosoftOnlineServicesID { get; set; }
        public string ServerNameForGroupping { get; set; }
    }
}
