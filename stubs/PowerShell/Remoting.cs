// Stand-in: not the real PowerShell library. The remoting error of System.Management.Automation.Remoting
// that a runspace of the Exchange management shell stand-in throws when it cannot connect.
namespace System.Management.Automation.Remoting
{
    /// <summary>Thrown by Runspace.Open when the server cannot be reached or the logon is refused.</summary>
    public class PSRemotingTransportException : RuntimeException
    {
        public PSRemotingTransportException(string message) : base(message) { }
    }
}
