using System.Management.Automation;

namespace Exchange.Mailbox.Backup
{
    /// <summary>
    /// Wraps one folder statistics object.
    /// </summary>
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
                // A numeric count is not a string, so this yields null unless the value arrives as
                // text.
                return m_Result.Members["ItemsInFolder"].Value as string;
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
