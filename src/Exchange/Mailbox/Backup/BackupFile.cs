/*
 * Wraps one PowerShell result object, such as a Get-ChildItem entry, and reads its Name member as
 * text, or null if it isn't a string.
 */
using System.Management.Automation;

namespace Exchange.Mailbox.Backup
{
    public class BackupFile
    {
        private PSObject m_Result = null;

        public BackupFile(PSObject cmdResult)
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
    }
}
