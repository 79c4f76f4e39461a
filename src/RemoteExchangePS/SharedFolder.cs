/*
 * Wraps one Win32_Share object returned by GetSharedFolders and reads its Name and Path members as
 * strings when asked. Values that aren't strings give null.
 */
using System.Management.Automation;

namespace RemoteExchangePS
{
    public class SharedFolder
    {
        private PSObject m_Result = null;

        public SharedFolder(PSObject cmdResult)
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

        public string Path
        {
            get
            {
                return m_Result.Members["Path"].Value as string;
            }
        }
    }
}
