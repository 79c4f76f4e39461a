/*
 * Runs each RemoteExec job against a local store file and checks both the command text it builds
 * and the effect on the store. Exports write PST files into a per-test temporary folder, and
 * imports read those files back into other mailboxes. Folder contents are then compared as
 * "name:count" pairs to see what went through. Most restore tests depend on export and import
 * running in that order within the same test.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Exchange.Mailbox.Backup;
using RemoteExchangePS.Stubs;
using Xunit;

namespace RemoteExchangePS.Tests
{
    /// <summary>
    /// RemoteExec's jobs, run against the stand-in server on stubs/store.json, a fresh one a test.
    /// </summary>
    public class RemoteExecTests : IDisposable
    {
        private static readonly DateTime From = new DateTime(2024, 3, 4, 9, 0, 0);
        private static readonly DateTime To = new DateTime(2024, 3, 6, 17, 45, 0);

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own connection on a
        /// fresh store and its own empty folder; Dispose closes both sessions and deletes the
        /// folder with its PST files.
        /// </summary>
        private readonly RemoteExec m_Exec = StandInServer.Connect(Path.Combine(AppContext.BaseDirectory, "store.json"));
        private readonly string m_Folder = Directory.CreateTempSubdirectory().FullName;
        private string m_Command;

        public void Dispose()
        {
            m_Exec.CloseConnections();
            Directory.Delete(m_Folder, true);
        }

        /// <summary>
        /// Gives each folder as "name:count", e.g. "Inbox:3", so a whole mailbox can be compared in
        /// one assertion.
        /// </summary>
        private string[] Folders(string mailbox)
        {
            return m_Exec.GetMailBoxFolders(mailbox).Select(f => f.Name + ":" + f.ItemsInFolder).ToArray();
        }

        private string Pst(string name)
        {
            return Path.Combine(m_Folder, name + ".pst");
        }

        [Fact]
        public void GetExchangeServersListsEveryServer()
        {
            Assert.Equal(new[] { "EXCH01", "EXCH02" }, m_Exec.GetExchangeServers());
        }

        [Fact]
        public void GetMailboxDatabasesListsTheServersDatabasesAndThrowsTheServersError()
        {
            Assert.Equal(new[] { "DB01" }, m_Exec.GetMailboxDatabases("EXCH01"));

            var ex = Assert.Throws<Exception>(() => m_Exec.GetMailboxDatabases("EXCH09"));
            Assert.Equal("The Exchange server 'EXCH09' couldn't be found.", ex.Message);
        }

        [Fact]
        public void GetMailboxesReadsNameAliasServerAndQuota()
        {
            var mailboxes = m_Exec.GetMailboxes("EXCH01");

            Assert.Equal(new[] { "jdoe", "o'neil", "restore" }, mailboxes.Select(m => m.Alias));
            Assert.Equal("John Doe", mailboxes[0].Name);
            Assert.Equal("EXCH01", mailboxes[0].ServerName);
            Assert.Equal("2 GB (2,147,483,648 bytes)", mailboxes[0].ProhibitSendQuota);
            Assert.Equal("Unlimited", mailboxes[1].ProhibitSendQuota);
        }

        [Fact]
        public void GetMailBoxFoldersGivesCountsAndSizes()
        {
            var folders = m_Exec.GetMailBoxFolders("jdoe");

            // Folders come back in name order with item counts, and sizes come back as text with
            // the byte count in brackets.
            Assert.Equal(new[] { "Inbox:3", "Projects:1", "Sent Items:2" }, folders.Select(f => f.Name + ":" + f.ItemsInFolder));
            Assert.Equal("6.3 KB (6,500 bytes)", folders[0].FolderSize);
            Assert.Equal(new[] { "Inbox:1" }, Folders("o'neil"));
        }

        [Fact]
        public void EveryQuoteFormInAnArgumentReachesTheServerIntact()
        {
            // The name holds a right and a left single quotation mark, which PowerShell also reads
            // as quotes; the not-found error must return it with both marks unchanged.
            var ex = Assert.Throws<Exception>(() => m_Exec.GetMailBoxFolders("o\u2019neil\u2018s"));
            Assert.Equal("The mailbox 'o\u2019neil\u2018s' couldn't be found.", ex.Message);
        }

        [Fact]
        public void FullBackupRestoresIntoAnEmptyMailbox()
        {
            var export = m_Exec.CreateFullBackupRequest("jdoe", Pst("jdoe"), ref m_Command);

            // The expected command has the cmdlet and each parameter value wrapped in single
            // quotes, with no other switches for a plain full export.
            Assert.Equal("New-MailboxExportRequest -Mailbox 'jdoe' -FilePath '" + Pst("jdoe") + "'", m_Command);
            Assert.Equal("Completed", export[0].Status);
            Assert.Equal("jdoe", export[0].Mailbox);

            var import = m_Exec.CreateImportBackupRequest("restore", Pst("jdoe"), ref m_Command);

            Assert.Equal("New-MailboxImportRequest -Mailbox 'restore' -FilePath '" + Pst("jdoe") + "'", m_Command);
            Assert.Equal("restore", import[0].Mailbox);
            Assert.Equal(new[] { "Inbox:3", "Projects:1", "Sent Items:2" }, Folders("restore"));
        }

        [Fact]
        public void BackupWithIncludeListAndRestoreWithExcludeList()
        {
            // The list mixes double quotes with an empty entry between commas; the command must
            // end with 'Inbox','Projects', so the empty entry is dropped and each name is
            // requoted.
            m_Exec.CreateFullBackupRequestWithIncludeFilter("jdoe", "\"Inbox\",,\"Projects\"", Pst("jdoe"), ref m_Command);
            Assert.EndsWith("-IncludeFolders 'Inbox','Projects'", m_Command);

            // The import takes a single name and uses the singular -ExcludeFolder switch; this
            // leaves Inbox:3 out of the two exported folders.
            m_Exec.CreateImportBackupRequestWithExcludeFilter("restore", "Projects", Pst("jdoe"), ref m_Command);
            Assert.EndsWith("-ExcludeFolder 'Projects'", m_Command);

            Assert.Equal(new[] { "Inbox:3" }, Folders("restore"));
        }

        [Fact]
        public void BackupWithExcludeListAndRestoreWithIncludeList()
        {
            // Only Projects is left in the PST file, so the import that asks for Projects and
            // Inbox can restore just Projects:1.
            m_Exec.CreateFullBackupRequestWithExcludeFilter("jdoe", "\"Inbox\",\"Sent Items\"", Pst("jdoe"), ref m_Command);
            Assert.EndsWith("-ExcludeFolders 'Inbox','Sent Items'", m_Command);
            m_Exec.CreateImportBackupRequestWithIncludeFilter("restore", "Projects,Inbox", Pst("jdoe"), ref m_Command);

            Assert.Equal(new[] { "Projects:1" }, Folders("restore"));
        }

        [Fact]
        public void IncrementalBackupHoldsTheRangeWithBothBounds()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture is set around the call to show that the filter's date text does not
            // follow the current culture; finally restores the culture for other tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                m_Exec.CreateIncrementalBackupRequest("jdoe", Pst("jdoe"), From, To, ref m_Command);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            // Both bounds are present, with -ge and -le, written month/day/year with a 12-hour
            // clock and AM/PM.
            Assert.Contains("(Received -ge \"03/04/2024 09:00:00 AM\") -and (Received -le \"03/06/2024 05:45:00 PM\")", m_Command);

            m_Exec.CreateImportBackupRequest("restore", Pst("jdoe"), ref m_Command);

            // The range keeps one item per folder, against 3, 1 and 2 for a full backup.
            Assert.Equal(new[] { "Inbox:1", "Projects:1", "Sent Items:1" }, Folders("restore"));
        }

        [Fact]
        public void IncrementalBackupWithFolderLists()
        {
            // Excluding Inbox within the range leaves Projects:1 and Sent Items:1.
            m_Exec.CreateIncrementalBackupRequestWithExcludeFilter("jdoe", "Inbox", Pst("exclude"), From, To, ref m_Command);
            m_Exec.CreateImportBackupRequest("restore", Pst("exclude"), ref m_Command);
            Assert.Equal(new[] { "Projects:1", "Sent Items:1" }, Folders("restore"));

            // The single Inbox item is imported into a mailbox that already holds Inbox:1, so
            // items are added to it and the count becomes Inbox:2.
            m_Exec.CreateIncrementalBackupRequestIncludeWithFilter("jdoe", "Inbox", Pst("include"), From, To, ref m_Command);
            m_Exec.CreateImportBackupRequest("o'neil", Pst("include"), ref m_Command);
            Assert.Equal(new[] { "Inbox:2" }, Folders("o'neil"));
        }

        [Fact]
        public void RequestsAreListedUntilRemoved()
        {
            // The store starts with no requests, so the counts below come only from this test.
            Assert.Empty(m_Exec.GetAllBackupRequest());
            Guid export = m_Exec.CreateFullBackupRequest("o'neil", Pst("o'neil"), ref m_Command)[0].RequestGuid;
            Guid import = m_Exec.CreateImportBackupRequest("restore", Pst("o'neil"), ref m_Command)[0].RequestGuid;

            // Only the export appears as a backup request; the import appears only in the restore
            // list.
            var backup = Assert.Single(m_Exec.GetAllBackupRequest());
            Assert.Equal(export, backup.RequestGuid);
            Assert.Equal("o'neil", backup.Mailbox);
            Assert.Equal(import, Assert.Single(m_Exec.GetAllRestoreRequest()).RequestGuid);

            // Removing by the GUID string takes out only the matching request; removing the same
            // export again throws.
            m_Exec.RemoveAllBackupRequest(export.ToString());
            Assert.Empty(m_Exec.GetAllBackupRequest());
            Assert.Single(m_Exec.GetAllRestoreRequest());
            m_Exec.RemoveAllImportRequest(import.ToString());
            Assert.Empty(m_Exec.GetAllRestoreRequest());

            Assert.Throws<Exception>(() => m_Exec.RemoveAllBackupRequest(export.ToString()));
        }

        [Fact]
        public void ShareFolderGivesWin32ShareCodesAndTheShareIsListed()
        {
            string folder = Directory.CreateDirectory(Path.Combine(m_Folder, "O'Neil backups")).FullName;

            // The folder name has an apostrophe and a space. Sharing it gives 0, and sharing
            // another folder under the name already used gives 22 instead of 0.
            Assert.Equal(0, m_Exec.ShareFolder(folder, "Backups"));
            Assert.Equal(22, m_Exec.ShareFolder(m_Folder, "Backups"));

            // After the refused second share, just one share is listed, and it still points at the
            // first folder.
            var share = Assert.Single(m_Exec.GetSharedFolders());
            Assert.Equal("Backups", share.Name);
            Assert.Equal(folder, share.Path);
        }

        [Fact]
        public void GetDirBackupFolderListsTheWrittenFiles()
        {
            m_Exec.CreateFullBackupRequest("jdoe", Pst("jdoe"), ref m_Command);
            m_Exec.CreateFullBackupRequest("o'neil", Pst("o'neil"), ref m_Command);

            // Names are sorted before comparing because GetDirBackupFolder's order isn't checked;
            // each export left one file named after its mailbox.
            Assert.Equal(new[] { "jdoe.pst", "o'neil.pst" }, m_Exec.GetDirBackupFolder(m_Folder).Select(f => f.Name).OrderBy(n => n));
        }
    }
}
