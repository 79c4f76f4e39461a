/*
 * Drives a remote Exchange server over two WinRM PowerShell sessions. The Exchange management
 * session runs mailbox, export and import request cmdlets, and a general PowerShell session runs
 * directory listings, WMI share queries and share creation. The constructor opens both sessions.
 * Every public method then builds one script string, runs it through ExecExchangeCommand or
 * ExecPWshellCommand, and wraps each returned PSObject in a small view class such as
 * MailboxRequest or Mailbox. Caller values enter scripts through QuoteArgument, and folder lists
 * through FormatExcludeFilter. Errors written by a script come back as one thrown Exception, and
 * CloseConnections is called after the last command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Collections.ObjectModel;
using System.Security;
using RemoteExchangePS;

namespace Exchange.Mailbox.Backup
{
    public class RemoteExec
    {
        #region Private Fields

        /// <summary>
        /// Two runspace/PowerShell pairs: Exchange cmdlets go through the first pair and plain
        /// PowerShell commands through the second. Each PowerShell object is reused for every
        /// command of its kind, so commands on one RemoteExec must run one after another.
        /// </summary>
        private Runspace m_ExchangeRunSpace;
        private PowerShell m_ExchangePS;    
        private Runspace m_PowershellRunSpace;
        private PowerShell m_PowershellPS;

        /// <summary>
        /// The Exchange session connects to the URI built from SERVER_URI_TEMPLATE with this shell
        /// URI. The general session uses POWERSHELL_SHELL_URI with the /wsman application on port
        /// 5985, without SSL.
        /// </summary>
        private const string EXCHANGE_SHELL_URI = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";
        private const string POWERSHELL_SHELL_URI = "http://Schemas.Microsoft.com/PowerShell/Microsoft.PowerShell";
        private const string POWERSHELL_APPNAME = "/wsman";
        private const int POWERSHELL_DEFAULT_PORT = 5985;
        private const string SERVER_URI_TEMPLATE = "http://{0}/powershell?serializationLevel=Full";

        /// <summary>
        /// Templates whose {0} and {1} receive QuoteArgument output. The ones ending in a folder
        /// switch are completed by FormatExcludeFilter, which appends a quoted, comma-separated
        /// list.
        /// </summary>
        private const string GetExchangeServer = "Get-ExchangeServer";
        private const string GetMailboxDatabase = "Get-MailboxDatabase -Server {0}";
        private const string GetMailbox = @"Get-Mailbox -Server {0}";        
        private const string FullBackupMailbox = @"New-MailboxExportRequest -Mailbox {0} -FilePath {1}";
        private const string FullBackupMailboxWithExcludeFilter = @"New-MailboxExportRequest -Mailbox {0}  -FilePath {1} -ExcludeFolders";
        private const string FullBackupMailboxWithIncludeFilter = @"New-MailboxExportRequest -Mailbox {0}  -FilePath {1} -IncludeFolders";

        private const string GetBackupState = @"Get-MailboxExportRequest";
        private const string MailboxImportRequest = @"New-MailboxImportRequest -Mailbox {0} -FilePath {1}";
        private const string MailboxImportRequestWithExcludeFilter = @"New-MailboxImportRequest -Mailbox {0} -FilePath {1} -ExcludeFolder";
        private const string MailboxImportRequestWithIncludeFilter = @"New-MailboxImportRequest -Mailbox {0} -FilePath {1} -IncludeFolder";
        private const string GetImportState = @"Get-MailboxImportRequest";

        private const string DirBackupFolder = @"Get-ChildItem {0}";

        /// <summary>
        /// -Confirm:$false makes the removal run without a confirmation prompt.
        /// </summary>
        private const string RemoveExportRequest = @"Remove-MailboxExportRequest -Identity {0} -Confirm:$false";
        private const string RemoveImportRequest = @"Remove-MailboxImportRequest -Identity {0} -Confirm:$false";
        private const string GetMailboxFolders = @"Get-MailboxFolderStatistics {0}";
        private const string GetWin32Shares = @"Get-WmiObject -Class Win32_Share";

        #endregion

        /// <summary>
        /// A 12-hour time with its AM/PM marker, e.g. 03/05/2024 02:30:00 PM, written with the
        /// invariant culture; the text is embedded in a ContentFilter evaluated by the server.
        /// </summary>
        public const string DateTimeFormat = "MM/dd/yyyy hh:mm:ss tt";

        /// <summary>
        /// Both runspaces are opened here and stay open until CloseConnections; if the second
        /// runspace fails, the Exchange runspace is closed again before the error is rethrown.
        /// </summary>
        public RemoteExec(string serverName, string userName, string password)
        {
            // An empty user name or password makes CreateCredencials return null, and the runspace
            // is then built with that null credential.
            m_ExchangeRunSpace = GetExchangeRunspace(serverName, userName, password);
            m_ExchangePS = PowerShell.Create();
            m_ExchangePS.Runspace = m_ExchangeRunSpace;
            m_ExchangeRunSpace.Open();

            try
            {
                m_PowershellRunSpace = GetPowershellRunspace(serverName, userName, password);
                m_PowershellPS = PowerShell.Create();
                m_PowershellPS.Runspace = m_PowershellRunSpace;
                m_PowershellRunSpace.Open(); 
            }
            catch
            {
                m_ExchangeRunSpace.Close();
                throw;
            }
        }

        //http://msdn.microsoft.com/en-us/library/aa393617.aspx
        //0 The share was successfully added.
        //22 Unknown failure.
        //2147024829 Invalid name.
        //2147024828 Invalid level.
        //2147024830 Invalid parameter.
        //2147024891 Access denied.
        //2147024892 The user does not have a valid profile.
        //2147749895 The file system is not NTFS (above int range, so returned as its int bit pattern).
        //8 Restart required
        public int ShareFolder(string localPath, string shareName)
        {
            // Path and share name are both single-quoted by QuoteArgument, so a path such as
            // C:\it's reaches the WMI Create call as 'C:\it''s'.
            string cmd = @"([WMICLASS]""WIN32_Share"").Create(" + QuoteArgument(localPath) + "," + QuoteArgument(shareName) + ",0)";

            var result = ExecPWshellCommand(cmd);

            // -1 is what the caller gets when the call returns no object at all.
            int ret = -1;

            if (result.Count > 0)
                ret = unchecked((int)uint.Parse(result[0].Members["ReturnValue"].Value.ToString()));

            return ret;
        }

        public void CloseConnections()
        {
            // The PowerShell objects stay bound to these runspaces, so this belongs after the last
            // command; commands issued afterwards run against closed runspaces and fail.
            m_ExchangeRunSpace.Close();
            m_PowershellRunSpace.Close();
        }

        public static PSCredential CreateCredencials(string userName, string password)
        {
            // An empty user name or password yields null instead of a credential, and a null
            // string throws NullReferenceException at the Length check.
            if (userName.Length <= 0 || password.Length <= 0)
                return null;

            SecureString securePassword = new SecureString();
            // SecureString has no constructor taking a string, so the password is copied in one
            // character at a time.
            foreach (char p in password)
            {
                securePassword.AppendChar(p);
            }

            return new PSCredential(userName, securePassword);
        }

        public static Runspace GetPowershellRunspace(PSCredential cred, string serverName)
        {
            Uri uri = new Uri(String.Format(SERVER_URI_TEMPLATE, serverName));

            // false turns SSL off, so the session uses plain HTTP. cred may be null here when
            // CreateCredencials was given empty input.
            WSManConnectionInfo ci = new WSManConnectionInfo(
                                          false,
                                          serverName,
                                          POWERSHELL_DEFAULT_PORT,
                                          POWERSHELL_APPNAME,
                                          POWERSHELL_SHELL_URI,
                                          cred
              );

            return RunspaceFactory.CreateRunspace(ci);
        }


        public static Runspace GetPowershellRunspace(string serverName, string userName, string password)
        {
            return GetPowershellRunspace(CreateCredencials(userName, password), serverName);
        }
        
        public static Runspace GetExchangeRunspace(PSCredential cred, string serverName)
        {
            Uri uri = new Uri(string.Format(SERVER_URI_TEMPLATE, serverName));
            // serverName goes unquoted into the host part of SERVER_URI_TEMPLATE, so a name that
            // isn't a valid host makes the Uri constructor throw UriFormatException before any
            // connection is tried.
            WSManConnectionInfo wsManConnection = new WSManConnectionInfo(uri, EXCHANGE_SHELL_URI, cred);
            return RunspaceFactory.CreateRunspace(wsManConnection);
        }

       
        public static Runspace GetExchangeRunspace(string serverName, string userName, string password)
        {
            return GetExchangeRunspace( CreateCredencials(userName, password), serverName );
        }

        public IList<BackupFile> GetDirBackupFolder(string folder)
        {
            // The folder is single-quoted, so variables and subexpressions in it are not expanded,
            // and each listed entry becomes a BackupFile.
            return ExecPWshellCommand(string.Format(DirBackupFolder, QuoteArgument(folder)), "Name");
        }

        public IList<string> GetExchangeServers()
        {
            // Only the Name member of each server object is returned, and names that aren't
            // strings come back as null.
            return ExecExchangeCommand(GetExchangeServer, "Name");
        }

        public IList<string> GetMailboxDatabases(string serverName)
        {
            return ExecExchangeCommand(string.Format(GetMailboxDatabase, QuoteArgument(serverName)), "Name");
        }

        /// <summary>
        /// ExectedCommand is assigned before the script runs, so the caller holds the exact command
        /// text even when execution throws. Each returned object becomes a MailboxRequest.
        /// </summary>
        public IList<MailboxRequest> CreateFullBackupRequest(string MailboxName, string StorePath, ref string ExectedCommand)
        {
            ExectedCommand = string.Format(FullBackupMailbox, QuoteArgument(MailboxName), QuoteArgument(StorePath));

            var result = ExecExchangeCommand(ExectedCommand);

            List<MailboxRequest> lRequest = new List<MailboxRequest>();

            foreach (PSObject res in result)
                lRequest.Add(new MailboxRequest(res));

            return lRequest;
        }

        public IList<MailboxRequest> CreateFullBackupRequestWithIncludeFilter(string MailboxName, string IncludeFolders, string StorePath, ref string ExectedCommand)
        {
            // FormatExcludeFilter completes the include switch as well. For example,
            // IncludeFolders Inbox,Sent Items ends the command with -IncludeFolders 'Inbox','Sent
            // Items'.
            ExectedCommand = string.Format(FullBackupMailboxWithIncludeFilter, QuoteArgument(MailboxName), QuoteArgument(StorePath));
            ExectedCommand = FormatExcludeFilter(ExectedCommand, IncludeFolders);
            var result = ExecExchangeCommand(ExectedCommand);

            List<MailboxRequest> lRequest = new List<MailboxRequest>();

            foreach (PSObject res in result)
                lRequest.Add(new MailboxRequest(res));

            return lRequest;
        }

        public IList<MailboxRequest> CreateFullBackupRequestWithExcludeFilter(string MailboxName, string ExcludeFolders, string StorePath, ref string ExectedCommand)
        {
            // A null ExcludeFolders throws NullReferenceException in FormatExcludeFilter before
            // anything runs, and by then ExectedCommand already holds the command without its
            // folder list.
            ExectedCommand = string.Format(FullBackupMailboxWithExcludeFilter, QuoteArgument(MailboxName), QuoteArgument(StorePath));
            ExectedCommand = FormatExcludeFilter(ExectedCommand, ExcludeFolders);
            var result = ExecExchangeCommand(ExectedCommand);

            List<MailboxRequest> lRequest = new List<MailboxRequest>();

            foreach (PSObject res in result)
                lRequest.Add(new MailboxRequest(res));

            return lRequest;
        }

        /// <summary>
        /// The date range goes into a ContentFilter script block inside the command text. The dates
        /// skip QuoteArgument because DateTimeFormat with the invariant culture yields only digits,
        /// slashes, colons, spaces and AM or PM, and the DateTime values are written as they are,
        /// without local/UTC conversion.
        /// </summary>
        public IList<MailboxRequest> CreateIncrementalBackupRequestWithExcludeFilter(string MailboxName, string ExcludeFolders, string StorePath, DateTime from, DateTime to, ref string ExectedCommand)
        {
            // ContentFilter bounds are inclusive on both ends: items received exactly at from or
            // to are backed up.
            ExectedCommand = "New-MailboxExportRequest -Mailbox " + QuoteArgument(MailboxName) +
                              " -ContentFilter {(Received -ge \"" + from.ToString(DateTimeFormat, CultureInfo.InvariantCulture) + "\") -and (Received -le \"" + to.ToString(DateTimeFormat, CultureInfo.InvariantCulture) + "\")}" +
                              " -FilePath " + QuoteArgument(StorePath) + " -ExcludeFolders";

            // The folder list follows the -ExcludeFolders switch that ends the string built above.
            ExectedCommand = FormatExcludeFilter(ExectedCommand, ExcludeFolders);

            var result = ExecExchangeCommand(ExectedCommand);

            List<MailboxRequest> lRequest = new List<MailboxRequest>();

            foreach (PSObject res in result)
                lRequest.Add(new MailboxRequest(res));

            return lRequest;
        }

        /// <summary>
        /// Same as the exclude variant but with -IncludeFolders. A midnight bound is written with
        /// hour 12 and AM, because hh runs from 01 to 12.
        /// </summary>
        public IList<MailboxRequest> CreateIncrementalBackupRequestIncludeWithFilter(string MailboxName, string IncludeFolders, string StorePath, DateTime from, DateTime to, ref string ExectedCommand)
        {
            ExectedCommand = "New-MailboxExportRequest -Mailbox " + QuoteArgument(MailboxName) +
                              " -ContentFilter {(Received -ge \"" + from.ToString(DateTimeFormat, CultureInfo.InvariantCulture) + "\") -and (Received -le \"" + to.ToString(DateTimeFormat, CultureInfo.InvariantCulture) + "\")}" +
                              " -FilePath " + QuoteArgument(StorePath) + " -IncludeFolders";
            
            ExectedCommand = FormatExcludeFilter(ExectedCommand, IncludeFolders);
            var result = ExecExchangeCommand(ExectedCommand);

            List<MailboxRequest> lRequest = new List<MailboxRequest>();

            foreach (PSObject res in result)
                lRequest.Add(new MailboxRequest(res));

            return lRequest;
        }

        /// <summary>
        /// With no folder switch, the mailbox is limited only by the Received range, so there is no
        /// FormatExcludeFilter step.
        /// </summary>
        public IList<MailboxRequest> CreateIncrementalBackupRequest(string MailboxName, string StorePath, DateTime from, DateTime to, ref string ExectedCommand)
        {
            ExectedCommand = "New-MailboxExportRequest -Mailbox "+ QuoteArgument(MailboxName) + 
                              " -ContentFilter {(Received -ge \"" + from.ToString(DateTimeFormat, CultureInfo.InvariantCulture) + "\") -and (Received -le \"" + to.ToString(DateTimeFormat, CultureInfo.InvariantCulture) + "\")}" +
                              " -FilePath " + QuoteArgument(StorePath);
            
            var result = ExecExchangeCommand(ExectedCommand);

            List<MailboxRequest> lRequest = new List<MailboxRequest>();

            foreach (PSObject res in result)
                lRequest.Add(new MailboxRequest(res));

            return lRequest;
        }

        /// <summary>
        /// Import counterpart of CreateFullBackupRequest: the file at StorePath is imported into
        /// MailboxName, and ExectedCommand is set before execution in the same way.
        /// </summary>
        public IList<MailboxRequest> CreateImportBackupRequest(string MailboxName, string StorePath, ref string ExectedCommand)
        {
            ExectedCommand = string.Format(MailboxImportRequest, QuoteArgument(MailboxName), QuoteArgument(StorePath));
            
            var result = ExecExchangeCommand(ExectedCommand);

            List<MailboxRequest> lRequest = new List<MailboxRequest>();

            foreach (PSObject res in result)
                lRequest.Add(new MailboxRequest(res));

            return lRequest;
        }

        public IList<MailboxRequest> CreateImportBackupRequestWithIncludeFilter(string MailboxName, string IncludeFolders, string StorePath, ref string ExectedCommand)
        {
            // The import templates end in -IncludeFolder or -ExcludeFolder, and
            // FormatExcludeFilter appends the quoted list after that switch.
            ExectedCommand = string.Format(MailboxImportRequestWithIncludeFilter, QuoteArgument(MailboxName), QuoteArgument(StorePath));
            ExectedCommand = FormatExcludeFilter(ExectedCommand, IncludeFolders);
            var result = ExecExchangeCommand(ExectedCommand);

            List<MailboxRequest> lRequest = new List<MailboxRequest>();

            foreach (PSObject res in result)
                lRequest.Add(new MailboxRequest(res));

            return lRequest;
        }

        public IList<MailboxRequest> CreateImportBackupRequestWithExcludeFilter(string MailboxName, string ExcludeFolders, string StorePath, ref string ExectedCommand)
        {
            ExectedCommand = string.Format(MailboxImportRequestWithExcludeFilter, QuoteArgument(MailboxName), QuoteArgument(StorePath));
            ExectedCommand = FormatExcludeFilter(ExectedCommand, ExcludeFolders);
            var result = ExecExchangeCommand(ExectedCommand);

            List<MailboxRequest> lRequest = new List<MailboxRequest>();

            foreach (PSObject res in result)
                lRequest.Add(new MailboxRequest(res));

            return lRequest;
        }
   
        public IList<MailboxRequest> GetAllBackupRequest()
        {
            // Lists every export request without a filter. Each RequestGuid can be handed to
            // RemoveAllBackupRequest as text.
            var result = ExecExchangeCommand(GetBackupState);

            List<MailboxRequest> lRequest = new List<MailboxRequest>();

            foreach (PSObject res in result)
                lRequest.Add(new MailboxRequest(res));

            return lRequest;
        }

        public IList<MailboxFolder> GetMailBoxFolders(string mailbox)
        {
            // The mailbox identity is passed positionally to Get-MailboxFolderStatistics, and one
            // MailboxFolder is returned per folder object.
            var result = ExecExchangeCommand(string.Format(GetMailboxFolders, QuoteArgument(mailbox)));

            List<MailboxFolder> lMailboxFolder = new List<MailboxFolder>();

            foreach (PSObject res in result)
                lMailboxFolder.Add(new MailboxFolder(res));

            return lMailboxFolder;
        }

        public IList<SharedFolder> GetSharedFolders()
        {
            // Runs in the general PowerShell session, not the Exchange one, and each Win32_Share
            // object becomes a SharedFolder.
            var result = ExecPWshellCommand(GetWin32Shares);

            List<SharedFolder> lSharedFolder = new List<SharedFolder>();

            foreach (PSObject share in result)
                lSharedFolder.Add(new SharedFolder(share));

            return lSharedFolder;
        }

        public IList<MailboxRequest> GetAllRestoreRequest()
        {
            // Lists every import request. The objects use the same MailboxRequest view as export
            // requests, and their RequestGuid text can be handed to RemoveAllImportRequest.
            var result = ExecExchangeCommand(GetImportState);

            List<MailboxRequest> lRequest = new List<MailboxRequest>();

            foreach (PSObject res in result)
                lRequest.Add(new MailboxRequest(res));

            return lRequest;
        }

        public void RemoveAllBackupRequest(string RequestGuid)
        {
            // RequestGuid is text that is single-quoted as the -Identity value, so a Guid from
            // MailboxRequest is passed via ToString. The output is discarded, but script errors
            // still throw.
            ExecExchangeCommand(string.Format(RemoveExportRequest, QuoteArgument(RequestGuid)));
        }

        public void RemoveAllImportRequest(string RequestGuid)
        {
            ExecExchangeCommand(string.Format(RemoveImportRequest, QuoteArgument(RequestGuid)));
        }

        public IList<Mailbox> GetMailboxes(string serverName)
        {
            // serverName is single-quoted and limits Get-Mailbox to the mailboxes on that server.
            var result = ExecExchangeCommand(string.Format(GetMailbox, QuoteArgument(serverName)));

            List<Mailbox> lMailbox = new List<Mailbox>();

            foreach (PSObject mail in result)
                lMailbox.Add(new Mailbox(mail));

            return lMailbox;
        }

        /// <summary>
        /// Builds a PowerShell single-quoted literal. ASCII apostrophes and the four typographic
        /// single quotes that PowerShell also accepts are doubled, so it's becomes 'it''s', and
        /// null becomes ''.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder quoted = new StringBuilder("'");
            foreach (char ch in value ?? "")
            {
                quoted.Append(ch);
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                    quoted.Append(ch);
            }
            return quoted.Append("'").ToString();
        }

        /// <summary>
        /// Appends a quoted, comma-separated folder list after the switch at the end of cmd. Double
        /// quotes count as separators, empty entries are dropped and spaces are kept: Inbox,"Sent
        /// Items" gives 'Inbox','Sent Items', and Inbox, Sent gives 'Inbox',' Sent'. Empty input
        /// adds only the trailing space.
        /// </summary>
        private string FormatExcludeFilter(string cmd, string toAdd)
        {
            cmd = cmd + " ";
            toAdd = toAdd.Replace('"', ',');
            string[] aToAdd = toAdd.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < aToAdd.Length; i++)
            {
                cmd = cmd + QuoteArgument(aToAdd[i]);
                // A comma follows every name except the last.
                if (aToAdd.Length != (i + 1))
                    cmd += ",";
            }

            return cmd;
        }

        /// <summary>
        /// Keeps just one member per object, read with an as cast, so a non-string value becomes
        /// null.
        /// </summary>
        private IList<string> ExecExchangeCommand(string command, string selectColumn)
        {
            var result = ExecExchangeCommand(command);
            List<string> ret = new List<string>();

            foreach (PSObject ps in result)
            {
                ret.Add(ps.Members[selectColumn].Value as string);
            }

            return ret;
        }

        private Collection<PSObject> ExecExchangeCommand(string command)
        {
            try
            {
                // The same PowerShell object serves every Exchange command, so the previous
                // command and its error records are cleared first. Otherwise the old script would
                // run again, and old errors would make this call throw.
                m_ExchangePS.Commands.Clear();
                m_ExchangePS.Streams.Error.Clear();
                m_ExchangePS.AddScript(command);
                Collection<PSObject> objResults = m_ExchangePS.Invoke();

                // Non-terminating errors don't make Invoke throw, so the error stream is checked
                // here. All messages are joined without a separator into one Exception, and the
                // results of that run are dropped.
                if(m_ExchangePS.Streams.Error.Count > 0)
                {
                    StringBuilder oSb = new StringBuilder();

                    foreach (ErrorRecord error in m_ExchangePS.Streams.Error)
                    {
                        oSb.Append(error.Exception.Message);
                    }

                    throw new Exception(oSb.ToString());
                }
                else
                    return objResults;
            }
            catch
            {
                // Exceptions thrown by Invoke itself pass through unchanged.
                throw;
            }

        }

        private IList<BackupFile> ExecPWshellCommand(string command, string selectColumn)
        {
            var result = ExecPWshellCommand(command);
            List<BackupFile> ret = new List<BackupFile>();

            // Each returned object becomes a BackupFile, which reads its Name member when asked.
            foreach (PSObject ps in result)
                ret.Add(new BackupFile(ps));

            return ret;
        }

        private Collection<PSObject> ExecPWshellCommand(string command)
        {
            try
            {
                // Same reset, invoke and error-check sequence as ExecExchangeCommand, run on the
                // general PowerShell session.
                m_PowershellPS.Commands.Clear();
                m_PowershellPS.Streams.Error.Clear();
                m_PowershellPS.AddScript(command);
                Collection<PSObject> objResults = m_PowershellPS.Invoke();

                if (m_PowershellPS.Streams.Error.Count > 0)
                {
                    StringBuilder oSb = new StringBuilder();

                    foreach (ErrorRecord error in m_PowershellPS.Streams.Error)
                    {
                        oSb.Append(error.Exception.Message);
                    }

                    throw new Exception(oSb.ToString());
                }
                else
                    return objResults;
            }
            catch
            {
                throw;
            }

        }
    }
}
