/*
 * Base for the latch classes: holds the name, an optional lock object that subclasses wrap their
 * hardware access in, and the most recently logged exception message.
 */
using System;
using System.Linq;

namespace HwMgr.Latches
{
    public class LatchBase
    {
        private object m_LockObject;

        // Holds the label associated with this latch. This value is used from errors or exceptions.
        private string m_Name;

        private string m_ExceptionMsg;
        private bool m_ExceptionReported;

        public LatchBase(string nameIn)
        {
            m_Name = nameIn;
            m_LockObject = null;
        }

        public LatchBase(string nameIn, object lockIn)
        {
            m_Name = nameIn;
            m_LockObject = lockIn;               
        }

        public string Name
        {
            get { return m_Name; }
        }
        
        public virtual bool reportErrors
        {
            get { return true; }
        }

        public string LastException
        {
            get
            {
                // Each logged message is returned once: after LogException("x"), reads give "x"
                // and then "". Before any LogException, the first read returns null.
                if (m_ExceptionReported) { m_ExceptionMsg=String.Empty; }
                m_ExceptionReported = true;
                return m_ExceptionMsg;
            }
        }

        protected object ResourceLock
        {
            get { return m_LockObject; }
        }

        protected void LogException(string exception)
        {
            m_ExceptionMsg = exception;
            m_ExceptionReported = false;
        }
    }
}
