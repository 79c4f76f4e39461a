/*
 * Holds one trace message and its level. Instances are made only through the Trace factory and are
 * not changed afterwards. MessageType turns the level into display text through a shared lookup
 * table.
 */
using System.Collections.Generic;

namespace Exchange.Mailbox.Backup
{
    public enum TraceType
    {
        INFO = 0,
        ERROR,
        DEBUG
    }

    public class DebugMessage
    {
        private TraceType m_Type = TraceType.INFO;
        private string m_Message = "";

        public static DebugMessage Trace(TraceType tp, string msg)
        {
            return new DebugMessage(tp, msg);
        }

        private DebugMessage(TraceType tp, string msg)
        {
            m_Type = tp;
            m_Message = msg;
        }

        /// <summary>
        /// Has an entry for each of the three TraceType values, so a TraceType cast from any other
        /// number makes MessageType throw KeyNotFoundException.
        /// </summary>
        static Dictionary<TraceType, string> m_TraceTypeText = new Dictionary<TraceType, string>{
            {TraceType.INFO, "Information"},
            {TraceType.ERROR, "Error"},
            {TraceType.DEBUG, "Debug"}
        };

        public string MessageType
        {
            get
            {
                return m_TraceTypeText[m_Type];
            }
        }

        public string Message
        {
            get
            {
                return m_Message;
            }
        }
    }

}
