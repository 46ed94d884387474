using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Threading;
using System.Runtime.InteropServices;

using HwMgr.Devices;

using HwMgr.Addresses.Serial;


using HMDefinitions = HwMgr.Definitions;

namespace HwMgr.Addresses.Serial
{
	/// <summary>
	/// Used to wait for SRQ (interrupt) from an SBUS
	/// device on interrupt line n
	/// </summary>
    [XmlType("SRQnQueue")]
    [SimulationType(typeof(SRQnQueueRamAddress))]
	public class SRQnQueueAddress : SerialAddress, IDisposable
	{
        const byte AbortReturn = 0xff;

        bool m_IsDisposed;
        SerialAddressBufferMgr.IoCtrlStruct m_IoCtrl;
        ManualResetEvent	m_AbortWaitEvent;
        ManualResetEvent	m_WaitEvent;
		ManualResetEvent	m_DisableEvent;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="hdwIn"></param>
        /// <param name="abortHandle"></param>
		public SRQnQueueAddress(Devices.HardwareDevice hdwIn, EventWaitHandle abortHandle):
			base( hdwIn, abortHandle )
		{
			m_IoCtrl = new SerialAddressBufferMgr.IoCtrlStruct( );
			m_AbortWaitEvent = new ManualResetEvent( false );
			m_WaitEvent = new ManualResetEvent( false );
			// Starts set, so WaitOnIntplus does not block until SetOnInt is called with null data.
			m_DisableEvent = new ManualResetEvent( true );

			// The order matters: the wait event is added first and the abort event second.
			m_IoCtrl.Events.Add( m_WaitEvent );
			m_IoCtrl.Events.Add( m_AbortWaitEvent );
		}

        public override AccessType DefaultAccess
        {
            get { return AccessType.WriteOnly; }
        }

        #region IDisposable Members

        /// <summary>
        /// m_IsDisposed is never set, so a second call disposes m_IoCtrl again.
        /// </summary>
        public void Dispose( )
        {
            if( !m_IsDisposed )
            {
                m_IoCtrl.Dispose();
                GC.SuppressFinalize(this);
            }
        }

        #endregion

		/// <summary>
		/// Queue an I/O Control to abort the queued Control in 
		/// the interrupt thread.
		///
		/// Queue the I/O control for the interrupt thread
		/// Wait for the I/O Control to perform its task. If the 
		/// queued Wait is signalled the operation completed successfully, 
		/// if the abort Wait is signalled we exit
		///
		/// </summary>
		/// <param name="function"></param>
		/// <param name="data"></param>
		public override int Ctrl(int function, ref object data )
		{
			// Unknown functions return the function code itself as the result.
			int err = function;

			switch(function)
			{
                case (int)HMDefinitions.IOControlFunc.WaitOnIntplus:
				{
					// Blocks with no timeout while SetOnInt with null data has the interrupt
					// disabled, unless an abort is signalled. An earlier abort is cleared first, as
					// queueOnInterrupt does.
					m_AbortWaitEvent.Reset( );
					if( 1 == WaitHandle.WaitAny( new WaitHandle[]{ m_DisableEvent, m_AbortWaitEvent } ) )
					{
						err = AbortReturn;
						break;
					}
					err = queueOnInterrupt( function, data );
					break;
				}
                case (int)HMDefinitions.IOControlFunc.ReleaseOnIntPluts:
				{
					err = releaseInterrupt( function );
					break;
				}
                case (int)HMDefinitions.IOControlFunc.SetOnInt:
				{
					// Null data disables the wait and any other value enables it; in both cases
					// the value is passed on to setInterrupt.
					if( null == data )
					{
						m_DisableEvent.Reset( );
					}
					else
					{
						m_DisableEvent.Set( );
					}
					err = setInterrupt( function, data );				
					break;
				}
                case (int)HMDefinitions.IOControlFunc.AbortOnIntPluts:
				{
					// Signals the abort event in m_IoCtrl, which ends a pending queueOnInterrupt
					// wait or a wait for the interrupt to be enabled.
					if( m_AbortWaitEvent.Set( ) )
					{
						err = 0;
					}
					else
					{
						err = Marshal.GetLastWin32Error( );
					}
					break;
				}
				default:
				{
					break;
				}
			}

			return( err );
		}

		protected override void vwrite( byte value )
		{
		}

		protected override void vwrite( ushort value )
		{
		}

		protected override void vwrite( uint value )
		{
		}

		protected override void vwrite( ulong value )
		{
		}

		protected override void vread( out byte rtrn )
		{
			rtrn = 0;
		}

		protected override void vread( out ushort rtrn )
		{
			rtrn = 0;
		}

		protected override void vread( out uint rtrn )
		{
			rtrn = 0;
		}

		protected override void vread( out ulong rtrn )
		{
			rtrn = 0;
		}

		/// <summary>
		/// Create an IO Control packet and queue to wait for an hardware interrupt or an IO Control 
		/// that signals we want to exit.  When the Wait completes execute the function
		/// specified and return the result.
		/// </summary>
		/// <param name="function"></param>
		/// <param name="data">Converted to uint before pass to the interrupt thread</param>
		/// <returns></returns>
		private int queueOnInterrupt( int function, object data )
		{
			int err = 0;
			// Data must convert to uint; Convert.ToUInt32 gives 0 for null and throws on negative
			// values.
			uint val = Convert.ToUInt32(data);

			// Both events are reset before queueing, so an earlier abort or completion cannot end
			// this wait at once.
			m_AbortWaitEvent.Reset();
			m_WaitEvent.Reset();
			
			try
			{
				// The converted value is passed as the wait timeout.
				err = BufferMgr.IoCtrlWait( (uint)function, null, 0, null, 0, m_IoCtrl, (int)val ); 
			}
			catch( Exception e )
			{
				SerialAddressBufferMgr.TimeStampRuntimeError(
					"SRQnQueueAddress::queueOnInterrupt, " +  e.Message);
			} 

			return err;
		}


		/// <summary>
		/// Release an IO Control in the interrupt thread.  Because this uses the thread
		/// the HardwareManager thread is freed  to continue while waiting
		/// for the release to complete.
		/// </summary>
		private int releaseInterrupt( int function )
		{
			int err = 0;

			SetupBlockingIo();

			try
			{
				err = BufferMgr.IoCtrlWait ((uint)function, null, 0u, null, 0u, BufferIoCtrl, -1 );
			}
			catch( Exception e )
			{
				SerialAddressBufferMgr.TimeStampRuntimeError(
					"SRQnQueueAddress::releaseInterrupt, " +  e.Message);
			} 

			return err;
		}


		/// <summary>
		/// Set an IO Control in the interrupt thread.  Because this uses the thread
		/// the HardwareManager thread is freed  to continue while waiting
		/// for the set to complete.
		/// </summary>
		private int setInterrupt( int function, object data )
		{
			int err = 0;
			// Convert.ToInt32 gives 0 for null, so a disable request is sent down with the value
			// 0.
			int val = Convert.ToInt32( data );

			SetupBlockingIo();
			
			try
			{ 
				BufferMgr.IoCtrlWait( (uint)function, val, sizeof(int), null, 0u, BufferIoCtrl, -1 );
			}
			catch( Exception e )
			{
				SerialAddressBufferMgr.TimeStampRuntimeError(
					"SRQnQueueAddress::setInterrupt, " +  e.Message);
			} 

			// The result of IoCtrlWait is dropped, so this method always returns 0.
			return err;
		}
	}

    /// <summary>
    /// This is the simulation version of the SRQnQueueAddress
    /// 
    /// Scheme to de-activate the interrupt
    /// 
    /// In normal address we use the SetOnInt to de-assert the interrupt, we can't use the AbortOnIntPlus because
    /// we don't officially exit the SRQnQueueAddress, and AbortOnIntPlus is supposed to take us out of the WaitOnIntPlus
    /// </summary>
    public class SRQnQueueRamAddress : Address
    {
        const short NumWaitEvents = 2;
        const short AbortReturn = -1;

        /// <summary>
        /// Set by a queued wait or by a non-zero SetOnInt; while it is false, ReleaseOnIntPluts
        /// does nothing and returns the function code.
        /// </summary>
        bool activeFlag;
	    ManualResetEvent	m_AbortWaitEvent;
        ManualResetEvent	m_WaitEvent;
        ManualResetEvent[]	m_WaitArray;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="devIn">Parent device</param>
        public SRQnQueueRamAddress(HwMgr.Devices.HardwareDevice devIn)
            : base(devIn)
        {
            activeFlag = false;

            m_AbortWaitEvent = new ManualResetEvent(false);
            m_WaitEvent = new ManualResetEvent(false);

            m_WaitArray = new ManualResetEvent[NumWaitEvents];
            // Index 0 is the release event and index 1 is abort; queueOnInterrupt decodes WaitAny
            // results by these positions.
            m_WaitArray[0] = m_WaitEvent;
            m_WaitArray[1] = m_AbortWaitEvent;
        }

        public override AccessType DefaultAccess
        {
            get { return AccessType.WriteOnly; }
        }

        /// <summary>
        /// This virtual function allows us to perform and control tasks that are not 
        /// simply writes or reads. These tasks could involve the control of one or
        /// multiple addresses.
        /// </summary>
        public override int Ctrl(int function, ref object data)
        {
            int err = function;
            switch ((HMDefinitions.IOControlFunc)function)
            {
                case HMDefinitions.IOControlFunc.WaitOnIntplus:
                    {
                        err = queueOnInterrupt();
                        
                        break;
                    }
                case HMDefinitions.IOControlFunc.ReleaseOnIntPluts:
                    {
                        if (activeFlag)
                        {
                            if( m_WaitEvent.Set() )
                            {
                                err = 0;
                            }
                            else
                            {
                                err = AbortReturn;
                            }
                        }
                        break;
                    }

                case HMDefinitions.IOControlFunc.SetOnInt:
                    {
                        err = setInterrupt( data );
                        break;
                    }

                case HMDefinitions.IOControlFunc.AbortOnIntPluts:
                    {
                        if( m_AbortWaitEvent.Set() )
                        {
                            err = 0;
                        }
                        else
                        {
                            err = AbortReturn;
                        }
                        break;                       
                    }
                default:
                {
                    break;
                }
            }

            return (err);
        }

        // Note: In this address there is not need for the read
        // functions.
        protected override void vwrite(byte value)
        {
        }

        protected override void vwrite(ushort value)
        {
        }

        protected override void vwrite(uint value)
        {
        }

        protected override void vwrite(ulong value)
        {
        }

        protected override void vread(out byte rtrn)
        {
            rtrn = 0;
        }

        protected override void vread(out ushort rtrn)
        {
            rtrn = 0;
        }

        protected override void vread(out uint rtrn)
        {
            rtrn = 0;
        }

        protected override void vread(out ulong rtrn)
        {
            rtrn = 0;
        }

        private int queueOnInterrupt()
        {
            int err;

            m_AbortWaitEvent.Reset();
            m_WaitEvent.Reset();

            // Let release know the interrupt is active
            activeFlag = true;

            WaitHandle[] waitArray = m_WaitArray;
            // Waits with no timeout until a release or an abort arrives.
            int retWait = WaitHandle.WaitAny(waitArray, -1);

            // If we wake up via the m_WaitEvent, then decode err for success
            switch (retWait)
            {
                case 0:
                    {
                        err = 0;
                        break;
                    }
                case 1:
                default:
                {
                        // signal it fell thru that wait because of an abort message
                        err = AbortReturn;
                        break;
                    }
            }

            return (err);
        }

        private int setInterrupt( object data )
        {
            // A zero or null value clears activeFlag; any other value sets it.
            int err = Convert.ToInt32( data );

            // If the value is 0 then deactivate the interrupt
            if( 0 == err)
            {
                activeFlag = false;
            }
            else
            {
                activeFlag = true;
            }

            return 0;
        }
    }
}
