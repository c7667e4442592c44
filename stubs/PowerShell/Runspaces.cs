// Stand-in: not the real PowerShell library. The remote runspace of System.Management.Automation.Runspaces
// as the back end uses it to reach the Exchange management shell, played over the folder store
// (see ExchangeStore.cs): opening it checks the account, and its commands run in ExchangeStandIn.ManagementShell.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Remoting;
using ExchangeStandIn;

namespace System.Management.Automation.Runspaces
{
    public enum AuthenticationMechanism
    {
        Default,
        Basic,
        Kerberos
    }

    public enum RunspaceState
    {
        BeforeOpen,
        Opened,
        Closed,
        Broken
    }

    /// <summary>The connection to a remote shell. Any URI reaches the store; only the credential matters.</summary>
    public sealed class WSManConnectionInfo
    {
        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential)
        {
            if (uri == null)
                throw new ArgumentNullException("uri");
            ConnectionUri = uri;
            ShellUri = shellUri;
            Credential = credential;
        }

        internal Uri ConnectionUri { get; private set; }

        internal string ShellUri { get; private set; }

        internal PSCredential Credential { get; private set; }

        /// <summary>Milliseconds; recorded only.</summary>
        public int IdleTimeout { get; set; }

        public AuthenticationMechanism AuthenticationMechanism { get; set; }

        public bool SkipCACheck { get; set; }

        public bool SkipCNCheck { get; set; }

        public int MaximumConnectionRedirectionCount { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(WSManConnectionInfo connectionInfo)
        {
            if (connectionInfo == null)
                throw new ArgumentNullException("connectionInfo");
            return new Runspace(connectionInfo);
        }
    }

    public sealed class RunspaceStateInfo
    {
        internal RunspaceStateInfo(RunspaceState state)
        {
            State = state;
        }

        public RunspaceState State { get; private set; }
    }

    /// <summary>A session with the Exchange management shell of the store.</summary>
    public sealed class Runspace : IDisposable
    {
        private readonly WSManConnectionInfo m_connectionInfo;
        private string m_strAccount;
        private string m_strAccountMailbox;

        internal Runspace(WSManConnectionInfo connectionInfo)
        {
            m_connectionInfo = connectionInfo;
            RunspaceStateInfo = new RunspaceStateInfo(RunspaceState.BeforeOpen);
        }

        public RunspaceStateInfo RunspaceStateInfo { get; private set; }

        /// <summary>
        /// Connects: fails with PSRemotingTransportException (state Broken) when the store is unreachable
        /// or the account's name or password is wrong.
        /// </summary>
        public void Open()
        {
            if (RunspaceStateInfo.State != RunspaceState.BeforeOpen)
                throw new InvalidRunspaceStateException(string.Format(
                    "The runspace cannot be opened because its state is {0}; only a runspace in state BeforeOpen can be opened.", RunspaceStateInfo.State));

            string strRoot = ExchangeStore.Root;
            if (strRoot == null)
            {
                SetState(RunspaceState.Broken);
                throw new PSRemotingTransportException(ConnectFailed(
                    "The WinRM client cannot reach the server. Verify that the server name is valid, that the server is reachable over the network and that the configuration for accessing the computer is correct."));
            }

            PSCredential credential = m_connectionInfo.Credential;
            string strMailbox = credential == null ? null : ExchangeStore.Logon(strRoot, credential.UserName, credential.PlainPassword());
            if (strMailbox == null)
            {
                SetState(RunspaceState.Broken);
                throw new PSRemotingTransportException(ConnectFailed("The user name or password is incorrect."));
            }

            m_strAccount = credential.UserName;
            m_strAccountMailbox = strMailbox;
            SetState(RunspaceState.Opened);
        }

        public void Close()
        {
            SetState(RunspaceState.Closed);
        }

        public void Dispose()
        {
            Close();
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        /// <summary>Runs one command in the session; the runspace must be open and the store reachable.</summary>
        internal Collection<PSObject> Invoke(CommandCollection commands)
        {
            if (RunspaceStateInfo.State != RunspaceState.Opened)
                throw new InvalidRunspaceStateException(string.Format(
                    "The pipeline cannot be run because the runspace state is {0}, not Opened.", RunspaceStateInfo.State));
            if (commands.Items.Count == 0)
                throw new InvalidOperationException("No command is specified.");
            if (commands.Items.Count > 1)
                throw new NotSupportedException("The stand-in runs one command at a time.");

            string strRoot = ExchangeStore.Root;
            if (strRoot == null)
            {
                SetState(RunspaceState.Broken);
                throw new PSRemotingTransportException(string.Format(
                    "The connection to the remote server {0} was lost: the server cannot be reached.", m_connectionInfo.ConnectionUri.Host));
            }
            return ManagementShell.Run(strRoot, m_strAccount, m_strAccountMailbox, commands.Items[0]);
        }

        private void SetState(RunspaceState state)
        {
            RunspaceStateInfo = new RunspaceStateInfo(state);
        }

        private string ConnectFailed(string strReason)
        {
            return string.Format("Connecting to remote server {0} failed with the following error message : {1} For more information, see the about_Remote_Troubleshooting Help topic.",
                m_connectionInfo.ConnectionUri.Host, strReason);
        }
    }

    public sealed class Pipeline : IDisposable
    {
        private readonly Runspace m_runspace;

        internal Pipeline(Runspace runspace)
        {
            m_runspace = runspace;
            Commands = new CommandCollection();
            Error = new PipelineReader<object>();
        }

        public CommandCollection Commands { get; private set; }

        /// <summary>Errors that did not stop the command. The stand-in throws every error, so this stays empty.</summary>
        public PipelineReader<object> Error { get; private set; }

        public Collection<PSObject> Invoke()
        {
            return m_runspace.Invoke(Commands);
        }

        /// <summary>Invoke runs to the end before it returns, so there is nothing running to stop.</summary>
        public void Stop()
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class PipelineReader<T>
    {
        internal PipelineReader() { }

        public int Count
        {
            get { return 0; }
        }
    }

    public sealed class Command
    {
        public Command(string command)
        {
            if (command == null)
                throw new ArgumentNullException("command");
            CommandText = command;
            Parameters = new CommandParameterCollection();
        }

        internal string CommandText { get; private set; }

        public CommandParameterCollection Parameters { get; private set; }
    }

    public sealed class CommandCollection
    {
        internal readonly List<Command> Items = new List<Command>();

        internal CommandCollection() { }

        public void Add(Command command)
        {
            if (command == null)
                throw new ArgumentNullException("command");
            Items.Add(command);
        }
    }

    public sealed class CommandParameterCollection
    {
        /// <summary>The parameters by name (without a leading '-'), compared without case.</summary>
        internal readonly List<KeyValuePair<string, object>> Items = new List<KeyValuePair<string, object>>();

        internal CommandParameterCollection() { }

        public void Add(string name, object value)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            Items.Add(new KeyValuePair<string, object>(name.TrimStart('-'), value));
        }
    }

    /// <summary>Thrown when the runspace is not in a state that allows the call (not open, already opened).</summary>
    public class InvalidRunspaceStateException : SystemException
    {
        public InvalidRunspaceStateException(string message) : base(message) { }
    }
}
