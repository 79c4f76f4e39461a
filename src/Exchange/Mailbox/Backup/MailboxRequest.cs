/*
 * Wraps one export or import request object returned by the mailbox request cmdlets. Status and
 * Mailbox read as strings, or null when they aren't strings, and RequestGuid unboxes a Guid.
 */
using System;
using System.Management.Automation;


namespace Exchange.Mailbox.Backup
{
    public class MailboxRequest
    {
        PSObject m_Result = null;

        public MailboxRequest(PSObject cmdResult)
        {
            m_Result = cmdResult;
        }

        public string Status
        {
            get
            {
                return m_Result.Members["Status"].Value as string;
            }
        }

        public string Mailbox
        {
            get
            {
                return m_Result.Members["Mailbox"].Value as string;
            }
        }

        public Guid RequestGuid
        {
            get
            {
                // A null RequestGuid value raises a plain Exception naming the property, not a
                // NullReferenceException from the unboxing cast.
                if (m_Result.Members["RequestGuid"].Value != null)
                    return (Guid)m_Result.Members["RequestGuid"].Value;
                else
                    throw new Exception("Invalid Property: RequestGuid");
            }
        }
    }
}
