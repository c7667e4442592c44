// Stand-in: not the real PowerShell library. The parts of System.Management.Automation that the back end
// uses to run Exchange management shell commands, played over the folder store (see ExchangeStore.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Security;

namespace System.Management.Automation
{
    /// <summary>A credential for a remote session: a user name and a password held in a SecureString.</summary>
    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            if (userName == null)
                throw new ArgumentNullException("userName");
            if (password == null)
                throw new ArgumentNullException("password");
            UserName = userName;
            Password = password;
        }

        public string UserName { get; private set; }

        public SecureString Password { get; private set; }

        internal string PlainPassword()
        {
            IntPtr pBstr = Marshal.SecureStringToBSTR(Password);
            try
            {
                return Marshal.PtrToStringBSTR(pBstr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(pBstr);
            }
        }
    }

    /// <summary>One object a command returned: named properties only.</summary>
    public sealed class PSObject
    {
        internal PSObject(IEnumerable<KeyValuePair<string, object>> properties)
        {
            Properties = new PSMemberInfoCollection<PSPropertyInfo>(
                properties.Select(p => (PSPropertyInfo)new PSProperty(p.Key, p.Value)).ToList());
        }

        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; private set; }

        /// <summary>The object's Name, as the shell shows an Exchange object.</summary>
        public override string ToString()
        {
            PSPropertyInfo name = Properties["Name"];
            return name == null || name.Value == null ? "" : name.Value.ToString();
        }
    }

    public abstract class PSMemberInfo
    {
        internal PSMemberInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    public abstract class PSPropertyInfo : PSMemberInfo
    {
        internal PSPropertyInfo(string name, object value) : base(name, value) { }
    }

    public class PSProperty : PSPropertyInfo
    {
        internal PSProperty(string name, object value) : base(name, value) { }
    }

    /// <summary>The members of an object, in order; found by name without regard to case (null when absent).</summary>
    public sealed class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSMemberInfo
    {
        private readonly List<T> m_members;

        internal PSMemberInfoCollection(List<T> members)
        {
            m_members = members;
        }

        public T this[string name]
        {
            get { return m_members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return m_members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Builds one command with its parameters and runs it in the runspace it is given.</summary>
    public sealed class PowerShell : IDisposable
    {
        private readonly CommandCollection m_commands = new CommandCollection();
        private Command m_lastCommand;
        private bool m_bDisposed;

        private PowerShell() { }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public Runspace Runspace { get; set; }

        public PowerShell AddCommand(string cmdlet)
        {
            CheckNotDisposed();
            m_lastCommand = new Command(cmdlet);
            m_commands.Add(m_lastCommand);
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            CheckNotDisposed();
            if (m_lastCommand == null)
                throw new InvalidOperationException("A parameter cannot be added before a command is added.");
            m_lastCommand.Parameters.Add(parameterName, value);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            CheckNotDisposed();
            if (Runspace == null)
                throw new InvalidRunspaceStateException("No runspace is set on this PowerShell instance; set Runspace to an opened runspace before Invoke.");
            return Runspace.Invoke(m_commands);
        }

        /// <summary>Invoke runs to the end before it returns, so there is nothing running to stop.</summary>
        public void Stop()
        {
        }

        public void Dispose()
        {
            m_bDisposed = true;
        }

        private void CheckNotDisposed()
        {
            if (m_bDisposed)
                throw new ObjectDisposedException("PowerShell");
        }
    }

    public class RuntimeException : SystemException
    {
        public RuntimeException(string message) : base(message) { }
    }

    /// <summary>Thrown when a command is not one the Exchange management shell knows.</summary>
    public class CommandNotFoundException : RuntimeException
    {
        public CommandNotFoundException(string message) : base(message) { }
    }

    /// <summary>Thrown when a command fails on the server (bad parameters, an object that is not found).</summary>
    public class RemoteException : RuntimeException
    {
        public RemoteException(string message) : base(message) { }
    }
}
