// Stand-in for the WSMan transport, which PowerShell on Linux has no client library for. Connect
// makes a RemoteExec without its constructor (that would open WSMan) and points its two sessions at
// local runspaces: the Exchange one with ExchangeManagement.ps1 dot-sourced on a store file, the
// plain one with WindowsServer.ps1 dot-sourced. From there on, RemoteExec's own methods build,
// quote and run the commands.
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Runtime.CompilerServices;
using Exchange.Mailbox.Backup;

namespace RemoteExchangePS.Stubs
{
    public static class StandInServer
    {
        public static RemoteExec Connect(string storeFile)
        {
            RemoteExec exec = (RemoteExec)RuntimeHelpers.GetUninitializedObject(typeof(RemoteExec));
            Open(exec, "m_ExchangeRunSpace", "m_ExchangePS", "ExchangeManagement.ps1", Path.GetFullPath(storeFile));
            Open(exec, "m_PowershellRunSpace", "m_PowershellPS", "WindowsServer.ps1");
            return exec;
        }

        private static void Open(RemoteExec exec, string runspaceField, string psField, string script, params string[] args)
        {
            Runspace runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault());
            runspace.Open();
            PowerShell ps = PowerShell.Create();
            ps.Runspace = runspace;

            // false dot-sources the script, so its functions and variables stay in the session.
            ps.AddCommand(Path.Combine(AppContext.BaseDirectory, script), false);
            foreach (string arg in args)
                ps.AddArgument(arg);
            ps.Invoke();
            if (ps.HadErrors)
                throw new InvalidOperationException(ps.Streams.Error[0].ToString());

            typeof(RemoteExec).GetField(runspaceField, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(exec, runspace);
            typeof(RemoteExec).GetField(psField, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(exec, ps);
        }
    }
}
