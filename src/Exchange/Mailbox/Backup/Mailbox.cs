/*
 * Read-only view over one mailbox object returned by Get-Mailbox. Each property looks up its named
 * member on the wrapped PSObject when it is read, not when the Mailbox is built. Because of the as
 * cast, any member whose value isn't a string reads as null.
 */
using System.Management.Automation;

namespace Exchange.Mailbox.Backup
{
    public class Mailbox
    {
        PSObject m_Result = null;

        public Mailbox(PSObject cmdResult)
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

        public string Alias
        {
            get
            {
                return m_Result.Members["Alias"].Value as string;
            }
        }

        public string ServerName
        {
            get
            {
                return m_Result.Members["ServerName"].Value as string;
            }
        }

        public string ProhibitSendQuota
        {
            get
            {
                return m_Result.Members["ProhibitSendQuota"].Value as string;
            }
        }

    }
}
