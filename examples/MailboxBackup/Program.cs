using System;
using System.IO;
using Exchange.Mailbox.Backup;
using RemoteExchangePS.Stubs;

namespace MailboxBackup
{
    /// <summary>
    /// Lists an Exchange organisation and backs up one mailbox into a folder on the server.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Formatting goes through DebugMessage.Trace, so each line starts with the type's text,
        /// e.g. INFO prints "Information: Server ...".
        /// </summary>
        private static void Print(TraceType type, string message)
        {
            DebugMessage trace = DebugMessage.Trace(type, message);
            Console.WriteLine(trace.MessageType + ": " + trace.Message);
        }

        public static int Main(string[] args)
        {
            bool standIn = args.Length == 4 && args[0] == "--stand-in";
            if (!standIn && args.Length != 5)
            {
                Console.Error.WriteLine("usage: MailboxBackup SERVER USER PASSWORD MAILBOX BACKUPFOLDER");
                Console.Error.WriteLine("       MailboxBackup --stand-in STOREFILE MAILBOX BACKUPFOLDER");
                return 2;
            }
            string mailbox = args[args.Length - 2];
            string backupFolder = args[args.Length - 1];

            // Stays null when connecting throws, so finally closes only a connection that was
            // made.
            RemoteExec exec = null;
            try
            {
                exec = standIn ? StandInServer.Connect(args[1]) : new RemoteExec(args[0], args[1], args[2]);

                foreach (string server in exec.GetExchangeServers())
                {
                    Print(TraceType.INFO, "Server " + server);
                    foreach (string database in exec.GetMailboxDatabases(server))
                        Print(TraceType.INFO, "  Database " + database);
                    foreach (Mailbox box in exec.GetMailboxes(server))
                        Print(TraceType.INFO, "  Mailbox " + box.Name + " (" + box.Alias + "), quota " + box.ProhibitSendQuota);
                }

                foreach (MailboxFolder folder in exec.GetMailBoxFolders(mailbox))
                    Print(TraceType.INFO, "Folder " + folder.Name + ": " + folder.ItemsInFolder + " items, " + folder.FolderSize);

                // Filled through ref with the command text the call built, which is printed below
                // as a Debug line.
                string command = null;
                var requests = exec.CreateFullBackupRequest(mailbox, Path.Combine(backupFolder, mailbox + ".pst"), ref command);
                Print(TraceType.DEBUG, command);
                foreach (MailboxRequest request in requests)
                    Print(TraceType.INFO, "Backup of " + request.Mailbox + ": " + request.Status + " " + request.RequestGuid);

                foreach (MailboxRequest request in exec.GetAllBackupRequest())
                    Print(TraceType.INFO, "Backup request " + request.RequestGuid + " of " + request.Mailbox + ": " + request.Status);
                foreach (BackupFile file in exec.GetDirBackupFolder(backupFolder))
                    Print(TraceType.INFO, "File " + file.Name);
                return 0;
            }
            catch (Exception ex)
            {
                // Any failure, including a failed connection, ends as one Error line and exit code
                // 1.
                Print(TraceType.ERROR, ex.Message);
                return 1;
            }
            finally
            {
                if (exec != null)
                    exec.CloseConnections();
            }
        }
    }
}
