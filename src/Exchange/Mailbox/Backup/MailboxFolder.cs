/*
 * Wraps one folder object returned by Get-MailboxFolderStatistics and reads Name, ItemsInFolder
 * and FolderSize from it on demand. Name and FolderSize use an as cast, so a non-string value
 * gives null.
 */
using System.Management.Automation;

namespace Exchange.Mailbox.Backup
{
    public class MailboxFolder
    {
        private PSObject m_Result = null;

        public MailboxFolder(PSObject cmdResult)
        {
            m_Result = cmdResult;
        }

        public string Name
        {
            get
            {
                return m_Result.Members["Name"].Value as string;
            }
        }

        public string ItemsInFolder
        {
            get
            {
                // Exchange sends the count as a number, so it is turned into text here.
                return m_Result.Members["ItemsInFolder"].Value?.ToString();
            }
        }

        public string FolderSize
        {
            get
            {
                return m_Result.Members["FolderSize"].Value as string;
            }
        }
    }
}
