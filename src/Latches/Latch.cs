/*
 * Wraps an AddressHandle so callers can read and write a hardware value as a byte, a 16-, 32- or
 * 64-bit integer, a float, a double, or an array of these, and can pass it control codes. Each Set
 * or Get overload takes ResourceLock and forwards to the matching write or read on the handle. Any
 * exception becomes a false return after its message is recorded through LogException, so callers
 * fetch the reason from LastException. While the virtual Lock reports true, writes are skipped but
 * still return true, and reads ignore Lock. Ctrl works differently: it is not taken under the
 * lock, and it rethrows after logging.
 */
using System;
using System.Diagnostics;
using HwMgr.AddressHandles;
using HwMgr.Addresses;
using Agilent.Physics.Logging;

namespace HwMgr.Latches
{
    public class Latch : LatchBase
    {       
        /// <summary>
        /// The handle that every operation and size property forwards to; it is not null-checked,
        /// so a null handle makes the properties below throw NullReferenceException, while the Set
        /// and Get overloads catch it and return false.
        /// </summary>
        protected AddressHandle m_AddrHandle;

        /// <summary>
        /// Stored from the constructor and exposed only through ReportErrors.
        /// </summary>
        private bool m_ReportErrors;

        // Value that turns trace on or off. Starts off with trace trun off.
        private const uint TRACE_LEVEL_VERBOSE = (uint)SourceLevels.Verbose; 
        /// <summary>
        /// Holds the last SourceLevels value reported by PhysicsTrace, as a number; it stays 0
        /// until the first TraceLevelChanged event arrives.
        /// </summary>
        private uint m_TraceLevel;
        /// <summary>
        /// Method of gathering information about a specific instance of hardware/firmware functionality.
        /// </summary>
        public Latch(String nameIn, AddressHandle addrHandleIn, object resourceLockIn, bool repErrorsIn)
            : base(nameIn, (resourceLockIn != null) ? resourceLockIn : new object())
        {
            // The base call substitutes a new private object when resourceLockIn is null, so
            // ResourceLock is never null for a Latch and every Set and Get runs under a lock;
            // passing the same object to several latches serializes their hardware access
            // together.
            m_AddrHandle = addrHandleIn;
            m_ReportErrors = repErrorsIn;
            // Subscribing makes m_TraceLevel follow changes made after construction; the level in
            // force at construction is not read here.
            PhysicsTrace.TraceLevelChanged += new PhysicsTrace.TraceLevelMonitor(PhysicsTrace_TraceLevelChanged); 
        }

        #region Callbacks
        /// <summary>
        /// Keeps the new level as its numeric SourceLevels value, the same form TRACE_LEVEL_VERBOSE
        /// uses.
        /// </summary>
        private void PhysicsTrace_TraceLevelChanged(SourceLevels level)
        {
            m_TraceLevel = (UInt32)level;
        }
        #endregion

        #region Properties
        /// <summary>
        /// A plain Latch is never locked: the setter discards the value and the getter returns
        /// false. HdwLatch overrides this with a stored flag; while it reads true, every Set and
        /// SetFloating skips the write but returns true, and the Get overloads are unaffected.
        /// </summary>
        public virtual bool Lock
        {
            set { }
            get { return false; }
        }

        /// <summary>
        /// A convenience view through the 64-bit overloads with their Boolean results discarded: a
        /// failed read yields 0, a failed write is silent apart from LastException, and a locked
        /// write does nothing.
        /// </summary>
        public UInt64 Value
        {
            get { UInt64 val = 0; this.Get(ref val); return val; }
            set { this.Set(value); }
        }

        /// <summary>
        /// Overridable; here the byte count comes straight from the handle.
        /// </summary>
        public virtual int NumBytes
        {
            get { return m_AddrHandle.NumBytes; }
        }

        public int NumElements
        {
            get { return m_AddrHandle.NumElements; }
        }

        public bool ContinuousDataStream
        {
            get { return m_AddrHandle.ContinuousDataStream; }
        }

        /// <summary>
        /// Distinct from LatchBase.reportErrors, whose name differs only in case and which always
        /// returns true; this one returns the flag given to the constructor.
        /// </summary>
        public virtual bool ReportErrors { get { return m_ReportErrors; } }

        public bool UsesFloatingPointValues
        {
            get
            {
                return m_AddrHandle.UseFloatingPointValues;
            }
        }
        #endregion

        public bool Set(Byte bitStream)
        {
            // When locked, no write happens and the method still returns true, so true means "did
            // not fail" rather than "was written".
            if (!this.Lock)
            {
                try
                {
                    // ResourceLock may be shared with other latches, so holding it keeps this
                    // write from interleaving with their accesses made under the same object.
                    if (this.ResourceLock != null)
                    {
                        lock (this.ResourceLock)
                        {
                            m_AddrHandle.write(bitStream);
                        }
                    }
                    else
                    {
                        m_AddrHandle.write(bitStream);
                    }
                }
                catch (Exception e)
                {
                    // The exception is swallowed: its message replaces any earlier unread one in
                    // LastException, and the caller sees only false.
                    LogException(e.Message);
                    return false;
                }
            }
            return true;
        }

        public bool Set(UInt16 bitStream)
        {
            if (!this.Lock)
            {
                try
                {
                    if (this.ResourceLock != null)
                    {
                        lock (this.ResourceLock)
                        {
                            m_AddrHandle.write(bitStream);
                        }
                    }
                    else
                    {
                        m_AddrHandle.write(bitStream);
                    }
                }
                catch (Exception e)
                {
                    LogException(e.Message);
                    return false;
                }
            }
            return true;
        }
        
        public bool Set(UInt32 bitStream)
        {
            if (!this.Lock)
            {
                try
                {
                    if (this.ResourceLock != null)
                    {
                        lock (this.ResourceLock)
                        {
                            m_AddrHandle.write(bitStream);
                        }
                    }
                    else
                    {
                        m_AddrHandle.write(bitStream);
                    }
                }
                catch (Exception e)
                {
                    LogException(e.Message);
                    return false;
                }
            }
            return true;
        }

        public bool Set(Int32 bitStream)
        {
            if (!this.Lock)
            {
                try
                {
                    if (this.ResourceLock != null)
                    {
                        lock (this.ResourceLock)
                        {
                            // The cast keeps the two's-complement bits in the default unchecked
                            // context, so for example -1 is written as 0xFFFFFFFF.
                            m_AddrHandle.write((UInt32)bitStream);
                        }
                    }
                    else
                    {
                        m_AddrHandle.write((UInt32)bitStream);
                    }
                }
                catch (Exception e)
                {
                    LogException(e.Message);
                    return false;
                }
            }
            return true;
        }

        public bool Set(UInt64 bitStream)
        {
            if (!this.Lock)
            {
                try
                {
                    if (this.ResourceLock != null)
                    {
                        lock (this.ResourceLock)
                        {
                            m_AddrHandle.write(bitStream);
                        }
                    }
                    else
                    {
                        m_AddrHandle.write(bitStream);
                    }
                }
                catch (Exception e)
                {
                    LogException(e.Message);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Real type based latch to be used with floating point driver calls.
        /// </summary>
        /// <param name="value">Float value to be used from set or to be read to get.</param>
        /// <returns></returns>
        public bool SetFloating(float value)
        {
            // Same lock and error handling as Set, but the value goes to WriteFloating, which
            // leaves the conversion to the hardware format to the handle.
            if (!this.Lock)
            {
                try
                {
                    if (this.ResourceLock != null)
                    {
                        lock (this.ResourceLock)
                        {
                            m_AddrHandle.WriteFloating(value);
                        }
                    }
                    else
                    {
                        m_AddrHandle.WriteFloating(value);
                    }
                }
                catch (Exception e)
                {
                    LogException(e.Message);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Real type based latch to be used with floating point driver calls.
        /// </summary>
        /// <param name="value">Double value to be used from set or to be read to get.</param>
        /// <returns></returns>
        public bool SetFloating(double value)
        {
            if (!this.Lock)
            {
                try
                {
                    if (this.ResourceLock != null)
                    {
                        lock (this.ResourceLock)
                        {
                            m_AddrHandle.WriteFloating(value);
                        }
                    }
                    else
                    {
                        m_AddrHandle.WriteFloating(value);
                    }
                }
                catch (Exception e)
                {
                    LogException(e.Message);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// count and start pass through unchanged, so the handle decides their units and bounds;
        /// any exception it throws for a bad range is logged and returned as false.
        /// </summary>
        public bool Set(int count, Byte[] srcArray, UInt32 start = 0)
        {
            try
            {
                if (!this.Lock)
                {
                    if (this.ResourceLock != null)
                    {
                        lock (this.ResourceLock)
                        {
                            m_AddrHandle.write(count, srcArray, start);
                        }
                    }
                    else
                    {
                        m_AddrHandle.write(count, srcArray, start);
                    }
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                return false;
            }
            return true;
        }

        public bool Set(int count, UInt16[] srcArray, UInt32 start = 0)
        {
            try
            {
                if (!this.Lock)
                {
                    if (this.ResourceLock != null)
                    {
                        lock (this.ResourceLock)
                        {
                            m_AddrHandle.write(count, srcArray, start);
                        }
                    }
                    else
                    {
                        m_AddrHandle.write(count, srcArray, start);
                    }
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                return false;
            }
            return true;
        }
        
        public bool Set(int count, UInt32[] srcArray, UInt32 start = 0)
        {
            try
            {
                if (!this.Lock)
                {
                    if (this.ResourceLock != null)
                    {
                        lock (this.ResourceLock)
                        {
                            m_AddrHandle.write(count, srcArray, start);
                        }
                    }
                    else
                    {
                        m_AddrHandle.write(count, srcArray, start);
                    }
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                return false;
            }
            return true;
        }

        public bool Set(int count, UInt64[] srcArray, UInt32 start = 0)
        {
            try
            {
                if (!this.Lock)
                {
                    if (this.ResourceLock != null)
                    {
                        lock (this.ResourceLock)
                        {
                            m_AddrHandle.write(count, srcArray, start);
                        }
                    }
                    else
                    {
                        m_AddrHandle.write(count, srcArray, start);
                    }
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads are taken even while Lock is true, so a locked latch still reports its hardware
        /// value.
        /// </summary>
        public bool Get(ref Byte bitStream)
        {           
            try
            {
                if (this.ResourceLock != null)
                {
                    lock (this.ResourceLock)
                    {
                        m_AddrHandle.read(out bitStream);
                    }
                }
                else
                {
                    m_AddrHandle.read(out bitStream);
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                return false;
            }
            return true;
        }

        public bool Get(ref UInt16 bitStream)
        {  
            try
            {
                if (this.ResourceLock != null)
                {
                    lock (this.ResourceLock)
                    {
                        m_AddrHandle.read(out bitStream);
                    }
                }
                else
                {
                    m_AddrHandle.read(out bitStream);
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                return false;
            }
            return true;
        }

        public bool Get(ref UInt32 bitStream)
        {         
            try
            {
                if (this.ResourceLock != null)
                {
                    lock (this.ResourceLock)
                    {
                        m_AddrHandle.read(out bitStream);
                    }
                }
                else
                {
                    m_AddrHandle.read(out bitStream);
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the value as a UInt32 and reinterprets its bits, so 0xFFFFFFFF becomes -1; because
        /// bitStream is assigned only after read returns, a failed read leaves the caller's value
        /// unchanged.
        /// </summary>
        public bool Get(ref Int32 bitStream)
        {
            UInt32 i;

            try
            {
                if (this.ResourceLock != null)
                {
                    lock (this.ResourceLock)
                    {
                        m_AddrHandle.read(out i);
                        bitStream = (int)i;
                    }
                }
                else
                {
                    m_AddrHandle.read(out i);
                    bitStream = (int)i;
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                return false;
            }
            return true;
        }

        public bool Get(ref UInt64 bitStream)
        {          
            try
            {
                if (this.ResourceLock != null)
                {
                    lock (this.ResourceLock)
                    {
                        m_AddrHandle.read(out bitStream);
                    }
                }
                else
                {
                    m_AddrHandle.read(out bitStream);
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Real type based latch to be used with floating point driver calls.
        /// </summary>
        /// <param name="value">Float value to be used from set or to be read to get.</param>
        /// <returns></returns>
        public bool GetFloating(ref float value)
        {           
            try
            {
                if (this.ResourceLock != null)
                {
                    lock (this.ResourceLock)
                    {
                        m_AddrHandle.ReadFloating(out value);
                    }
                }
                else
                {
                    m_AddrHandle.ReadFloating(out value);
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Real type based latch to be used with floating point driver calls.
        /// </summary>
        /// <param name="value">Double value to be used from set or to be read to get.</param>
        /// <returns></returns>
        public bool GetFloating(ref double value)
        {          
            try
            {
                if (this.ResourceLock != null)
                {
                    lock (this.ResourceLock)
                    {
                        m_AddrHandle.ReadFloating(out value);
                    }
                }
                else
                {
                    m_AddrHandle.ReadFloating(out value);
                }
            }
            catch (Exception e)
            {


                LogException(e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// As with the array Set overloads, count and start go to the handle untouched, and
        /// destArray must be large enough for whatever the handle writes into it, or the call is
        /// logged and returns false.
        /// </summary>
        public bool Get(int count, Byte[] destArray, UInt32 start = 0)
        {
            try
            {
                if (this.ResourceLock != null)
                {
                    lock (this.ResourceLock)
                    {
                        m_AddrHandle.read(count, destArray, start);
                    }
                }
                else
                {
                    m_AddrHandle.read(count, destArray, start);
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                return false;
            }
            return true;
        }

        public bool Get(int count, UInt16[] destArray, UInt32 start = 0)
        {
            try
            {
                if (this.ResourceLock != null)
                {
                    lock (this.ResourceLock)
                    {
                        m_AddrHandle.read(count, destArray, start);
                    }
                }
                else
                {
                    m_AddrHandle.read(count, destArray, start);
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                return false;
            }
            return true;
        }
        
        public bool Get(int count, UInt32[] destArray, UInt32 start = 0)
        {
            try
            {
                if (this.ResourceLock != null)
                {
                    lock (this.ResourceLock)
                    {
                        m_AddrHandle.read(count, destArray, start);
                    }
                }
                else
                {
                    m_AddrHandle.read(count, destArray, start);
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                return false;
            }
            return true;
        }

        public bool Get(int count, UInt64[] destArray, UInt32 start = 0)
        {
            try
            {
                if (this.ResourceLock != null)
                {
                    lock (this.ResourceLock)
                    {
                        m_AddrHandle.read(count, destArray, start);
                    }
                }
                else
                {
                    m_AddrHandle.read(count, destArray, start);
                }
            }
            catch (Exception e)
            {
                LogException(e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the whole array, passing array.Length as count and 0 as start; a null array throws
        /// NullReferenceException here, before the called overload's try, so the exception
        /// propagates instead of returning false.
        /// </summary>
        public bool Get(Byte[] array)
        {
            return this.Get(array.Length, array, 0);
        }

        public bool Get(UInt16[] array)
        {
            return this.Get(array.Length, array, 0);
        }

        public bool Get(UInt32[] array)
        {
            return this.Get(array.Length, array, 0);
        }

        public bool Get(UInt64[] array)
        {
            return this.Get(array.Length, array, 0);
        }

        /// <summary>
        /// Sends the control code with data 0 and drops whatever the handle returns through data,
        /// keeping only the integer result.
        /// </summary>
        public int Ctrl(int function = 0)
        {
            UInt64 data = 0;
            return Ctrl(function, ref data);
        }

        /// <summary>
        /// Unlike Set and Get, this call is not taken under ResourceLock; the handle may hand a
        /// value back through data.
        /// </summary>
        public int Ctrl(int function, ref UInt64 data)
        {
            try
            {
                return m_AddrHandle.ctrl(function, ref data);
            }
            catch (Exception e)
            {
                LogException(e.Message);
                // Rethrows after logging, so Ctrl failures reach the caller as exceptions rather
                // than a false result; a bare throw keeps the original stack trace.
                throw;
            }
        }        
    }
}
