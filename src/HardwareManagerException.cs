/*
 * Exception that carries only a message, for hardware manager errors.
 */
using System;

namespace HwMgr
{
    public class HardwareManagerException : System.Exception
    {
        public HardwareManagerException(string message) : base(message) {} 
    }
}
