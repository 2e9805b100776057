/*
 * Holds one entry of the save progress list: the step name, its message and its message type. Each
 * setter stores the value and then calls RaisePropertyChanged for that property, so a bound view
 * picks up later changes. The constructor writes the fields directly, so creating an entry raises
 * no change notices.
 */
using System;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model
{
    /// <summary>
    /// One row of the save status list: the step, its message and its state.
    /// </summary>
    public class SaveState : ModelBase
    {
        private string m_sActionName;
        private string m_sMessage;
        private E_SAVESTATEMSGTYP m_eMessageType;

        public SaveState(string sActionName, string sMessage, E_SAVESTATEMSGTYP eMessageType)
        {
            m_sActionName = sActionName;
            m_sMessage = sMessage;
            m_eMessageType = eMessageType;
            // Milliseconds, on the same scale as App.lStartTime.
            lAddTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Only the constructor assigns this, so later changes to the name, message or type keep
        /// the entry's original time. The integer division drops partial milliseconds: 25 000 ticks
        /// become 2 ms.
        /// </summary>
        public long lAddTime { get; private set; }

        public string sActionName
        {
            get { return m_sActionName; }
            set { m_sActionName = value; RaisePropertyChanged(() => sActionName); }
        }

        public string sMessage
        {
            get { return m_sMessage; }
            set { m_sMessage = value; RaisePropertyChanged(() => sMessage); }
        }

        public E_SAVESTATEMSGTYP eMessageType
        {
            get { return m_eMessageType; }
            set { m_eMessageType = value; RaisePropertyChanged(() => eMessageType); }
        }
    }
}
