/*
 * Talks to a bridge device through a driver handle using overlapped ReadFile, WriteFile and
 * DeviceIoControl calls, and builds small command packets on top of them. BindToChannel has to run
 * first. It records the simulation flag, wraps the handle in a NonTransparentBridgeChannel, asks
 * the driver for its path name, opens the named channel and sets m_Bound once SyncChannel
 * succeeds. The register, EEPROM and streaming methods then write a packet whose first byte is the
 * command and whose second byte is a length, or 0xFF when a 4-byte length follows, and they read
 * any reply on the same channel. The hotplug methods open a separate control channel from the
 * stored path name. Every transfer waits on the channel's completion event, plus an optional abort
 * handle. A failed streaming transfer sets m_ResyncNeeded, which ResyncChannel uses to abort the
 * channel, drain it and ping it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Threading;
using Agilent.Physics.Logging;
using System.Diagnostics;
using Agilent.Physics.Timing;
using HwMgr.Addresses;

namespace HwMgr.Devices
{
	/// <summary>
	///
	/// This class supports programming the WBDIF device.
	/// This module is responsible for performing all writes and reads that are targetted to the WBDIF.
	/// It has high-level routines for reading and writing registers in the WBDIF.  It has routines for reading and writing
	/// EEPROM in the WBDIF
	/// </summary>
	public class NonTransparentBridgeDevice : HardwareDevice, IHotplugDevice
	{
		#region Constants
		//! Miximum number of characters in internal channel names
		public const int MAX_CHANNEL_NAME_LENGTH = 64;
        #endregion Constants

        /// <summary>
        /// Latch file list. The copy constructor assigns the array reference, so a copy and its
        /// source share one array.
        /// </summary>
        protected string[] m_LatchFiles;

        /// <summary>
        /// PCI identity of the device; stays null until HotplugIsMe claims a device, and only a
        /// claiming call stores it.
        /// </summary>
        protected PciDeviceString m_DeviceString;

        #region Member variables

        /// <summary>
        /// Size of the buffer used for the driver's path-name query; DrainChannel also uses it as
        /// the size of its scratch buffer, which is why it reads at most 0x200 bytes per pass.
        /// </summary>
        const int PATHNAME_LENGTH = 512;

        /// <summary>
        /// Becomes true only when BindToChannel opens the named channel and SyncChannel returns.
        /// While it is false, the register and streaming methods return false or 0 without sending
        /// anything.
        /// </summary>
        private bool m_Bound;
        /// <summary>
        /// When true, the low-level helpers return false before touching any handle, and
        /// BindToChannel returns before creating a channel.
        /// </summary>
        private bool m_InSimulation;
        /// <summary>
        /// Set when a streaming packet transfer fails partway. ResyncChannel acts on it and clears
        /// it.
        /// </summary>
        private bool m_ResyncNeeded;
        
        /// <summary>
        /// Main channel, created by BindToChannel; null before binding and in simulation. The
        /// device's Dispose disposes it.
        /// </summary>
        private NonTransparentBridgeChannel m_FileChannel;
        /// <summary>
        /// Driver path name from the query control code. OpenNewChannel passes it to CreateFile,
        /// and HotplugDevicePresent overwrites it.
        /// </summary>
        private string m_PathName;
        private string m_ChannelName;
        /// <summary>
        /// IsHotplugEnabled requires both this control channel name and m_HotPlugId to be
        /// non-empty.
        /// </summary>
        private string m_HotPlugControlChannel;
        private string m_HotPlugId;
        private bool m_HotPlugActive;
        /// <summary>
        /// Milliseconds to sleep before CancelIo when the abort handle fires; 0 skips the sleep.
        /// Only SetAbortDelay changes it.
        /// </summary>
        private int m_AbortDelay;
        /// <summary>
        /// Limits the reset-status check in BindToChannel to the first successful channel open. The
        /// copy constructor leaves it at its default of false, so copies skip that check.
        /// </summary>
        private bool m_FirstTime;

        #endregion Member variables

        //! Constructor. Sets all member variables to their defaults
		public NonTransparentBridgeDevice(HardwareDevice devIn) : base(string.Empty, string.Empty)
		{
			// A new device starts unbound and outside simulation, with empty names and no channel;
			// m_FirstTime is set so the first bind checks the reset status.
			m_Bound = false;
			m_InSimulation = false;
			m_ResyncNeeded = false;
			m_ChannelName = "";
            m_HotPlugControlChannel = "";
            m_HotPlugId = "";
			m_AbortDelay = 0;
			m_FileChannel = null;
			m_HotPlugActive = false;
            m_FirstTime = true;
		}

        // Copy constructor. Copies properties from an existing NTB device.
        public NonTransparentBridgeDevice(NonTransparentBridgeDevice source)
            : base(source.Name, source.AssemblyId)
        {
            // Copies configuration only: the simulation flag, the channel names, the hotplug id
            // and the latch files. Binding, channel, path name and hotplug state start fresh, so
            // the copy must be bound again before use.
            m_Bound = false;
			m_InSimulation = source.m_InSimulation;
			m_ResyncNeeded = false;
			m_ChannelName = source.m_ChannelName;
			m_HotPlugControlChannel = source.m_HotPlugControlChannel;
			m_HotPlugId = source.m_HotPlugId;
			m_AbortDelay = 0;
			m_FileChannel = null;
			m_HotPlugActive = false;
            m_LatchFiles = source.m_LatchFiles;
        }

        /// <summary>
        /// Name of the channel to be opened
        /// </summary>
        [XmlProperty("ntbchannelname")]
		public string ChannelName 
		{
			get
			{
				return m_ChannelName;
			}
            set
            {
                // BindToChannel copies this name as ASCII into a zero-padded
                // MAX_CHANNEL_NAME_LENGTH array. A name longer than 64 bytes makes that
                // Buffer.BlockCopy throw.
                m_ChannelName = value;
            }
		}

        /// <summary>
		/// Name of the hotplug control channel to be opened
		/// </summary>
        [XmlProperty("hotplugcontrolchannel")]
        public string HotPlugChannel
        {
            get
            {
                return m_HotPlugControlChannel;
            }
            set
            {
                // OpenNewChannel opens this channel for each hotplug exchange, truncating the name
                // to 64 characters.
                m_HotPlugControlChannel = value;
            }
        }
        
		/// <summary>
        /// ID string to be used for finding hotplug device by NT driver
        /// </summary>
        [XmlProperty("hotplugid")]
        public string HotPlugId
        {
            get
            {
                return m_HotPlugId;
            }
            set
            {
                // HotplugDevicePresent sends this string to the control channel, and HotplugIsMe
                // compares the reply with it.
                m_HotPlugId = value;
            }
        }
        
        public string[] LatchFiles
        {
            get
            {
                return m_LatchFiles;
            }
            set
            {
                m_LatchFiles = value;
            }
        }

        public PciDeviceString DeviceString
        {
            get
            {
                // Null until a call to HotplugIsMe returns true.
                return m_DeviceString;
            }
        }

		public bool HotPlugActive
		{
			get
			{
				// Reflects only the last SetHotPlugState call; nothing else in this class changes
				// it.
				return m_HotPlugActive;
			}
		}

		public bool Bound
		{
			get
			{
				return m_Bound;
			}
		}

		public NonTransparentBridgeChannel Channel
		{
			get
			{
				// Null before BindToChannel runs, in simulation, and after a simulated bind.
				return m_FileChannel;
			}
		}

		public string PathName
		{
			get
			{
				return m_PathName;
			}
		}

        private byte[] PathNameArray
        {
            get
            {
                // Returns a fresh 512-byte zero-filled buffer holding the ASCII path name, cut off
                // at 512 bytes; a null path leaves the buffer all zeros.
                byte[] pn = new byte[PATHNAME_LENGTH];
                if (m_PathName != null)
                {
                    byte[] thePath = Encoding.ASCII.GetBytes(m_PathName);
                    Buffer.BlockCopy(thePath, 0, pn, 0, Math.Min(thePath.Length, PATHNAME_LENGTH));
                }
                return pn;
            }
        }

        public void Dispose()
        {
            // Only the main channel is disposed here; the hotplug methods dispose their control
            // channels themselves.
            if (m_FileChannel != null)
                m_FileChannel.Dispose();
        }

        //! This routine is used by DeviceManager to bind the file descriptor for this device to
        //! the device management object
        public void BindToChannel(SafeFileHandle deviceHandle, bool simulated)
		{
            
            uint bytesReturned;
            
            // The flag is stored before the early return so that every later helper sees
            // simulation mode.
            m_InSimulation = simulated;
            
            if (m_InSimulation)
                return;

            // The wrapper takes the handle, and disposing the wrapper closes the handle.
            m_FileChannel = new NonTransparentBridgeChannel(deviceHandle);

            byte[] pathName = new byte[PATHNAME_LENGTH];

            // The result is not checked. DeviceControl zeroes bytesReturned before it starts, so
            // the string below covers only the bytes the driver reported.
            DeviceControl(m_FileChannel, 0x22682Cu /* query path name */, null, 0, pathName, (uint)pathName.Length, out bytesReturned, 100);

            // Convert to string
            m_PathName = Encoding.ASCII.GetString(pathName, 0, (int)bytesReturned);

            // Open the channel to use for interacting with the device
            if (!String.IsNullOrEmpty(m_ChannelName)
                    && !m_Bound
                    && (!deviceHandle.IsInvalid))
            {   // Convert the channel name to a fixed-size array of bytes

                // The open-channel control code receives the name as a fixed 64-byte, zero-padded
                // array.
                byte[] Channel = new byte[MAX_CHANNEL_NAME_LENGTH];

                byte[] temp = Encoding.ASCII.GetBytes(m_ChannelName);
                Buffer.BlockCopy(temp, 0, Channel, 0, temp.Length);

                // Uses a 1000 ms timeout. A false result leaves m_Bound unchanged and skips the
                // reset check and the sync.
                if (DeviceControl(m_FileChannel, 0x22A818u /* open channel */, Channel, (uint)Channel.Length, null, 0, out bytesReturned, 1000))
                {
                    if (m_FirstTime)
                    {
                        byte[] reasonBuffer = new byte[4];
                        // Reads the 4-byte last-reset value into reasonBuffer and converts it to
                        // an int with BitConverter, which uses machine byte order.
                        DeviceControl(m_FileChannel, 0x226824u /* last reset status */, null, 0, reasonBuffer, 4, out bytesReturned, 100);
                        int reason = BitConverter.ToInt32(reasonBuffer, 0);
                        // When the reported reason equals 85, the device is reset, the thread
                        // blocks for 20 seconds, and the channel is opened again before the log
                        // entry. The result of the reopen is not checked; SyncChannel below still
                        // decides m_Bound.
                        if (reason == 85)
                        {
                            DeviceControl(m_FileChannel, 0x22A804u /* reset device */, null, 0, null, 0, out bytesReturned, 100);
                            Thread.Sleep(20000);
                            DeviceControl(m_FileChannel, 0x22A818u /* open channel */, Channel, (uint)Channel.Length, null, 0, out bytesReturned, 1000);
                            PhysicsTrace.PostToLog(EventLogEntryType.Warning, "A message from the WBDIF HW was received requesting a reboot which means the CPLD on the WBDIF did not load the FPGA. The HW was reset.");
                        }

                        // Cleared whatever the reason value was, so later binds on this instance
                        // skip the check.
                        m_FirstTime = false;
                    }

                    // SyncChannel throws when the ping times out. The exception then leaves
                    // BindToChannel with m_Bound still false.
                    m_Bound = SyncChannel(m_FileChannel);
                }
            }
		}

        // If both control channel and ID string are set, then device has hotplug support.
        public bool IsHotplugEnabled()
        {
            // Both strings must be non-null and non-empty; one of them alone is not enough.
            return (!String.IsNullOrEmpty(m_HotPlugControlChannel) &&
                    !String.IsNullOrEmpty(m_HotPlugId));
        }

        /// <summary>
        /// Reports whether the driver knows the device identified by m_HotPlugId. It refreshes the
        /// path name through the given handle, opens and syncs the control channel, then sends a
        /// 6-byte header (type 7, 0xFF, 4-byte length) followed by the id. The device is present
        /// when the one-byte reply is 't'.
        /// </summary>
        public bool HotplugDevicePresent(SafeFileHandle deviceHandle, bool simulated)
        {
            uint bytesReturned;
            bool success = false;
            bool retval = true;
            // Ten bytes are allocated; the header uses the first six, and the reply lands in byte
            // 0.
            byte[] packet = new byte[10];

            // A simulated bridge has no driver to ask and counts as present.
            if (simulated)
                return true;

            // Disposing this wrapper at the end of the using block closes deviceHandle, so the
            // caller's handle cannot be used after this method returns.
            using (NonTransparentBridgeChannel fileChannel = new NonTransparentBridgeChannel(deviceHandle))
            {
                // This shouldn't be needed, but Windows support has it, so adding it here, too
                byte[] pathName = new byte[PATHNAME_LENGTH];
                if (m_PathName != null)
                {
                    byte[] thePath = Encoding.ASCII.GetBytes(m_PathName);
                    Buffer.BlockCopy(thePath, 0, pathName, 0, Math.Min(thePath.Length, PATHNAME_LENGTH));
                }
                // Same query as in BindToChannel; the byte count returned bounds the refreshed
                // m_PathName that OpenNewChannel uses next.
                DeviceControl(fileChannel, 0x22682Cu /* query path name */, null, 0, pathName, PATHNAME_LENGTH, out bytesReturned, 100);

                // Convert to string
                m_PathName = Encoding.ASCII.GetString(pathName, 0, (int)bytesReturned);
            }

            // Get a channel and do the exchange.
            NonTransparentBridgeChannel ctrlChannel = OpenNewChannel(m_HotPlugControlChannel);
            // OpenNewChannel returns null on failure. SyncChannel then throws on the null channel,
            // or on a ping timeout, and the empty catch leaves success false, so the device is
            // reported absent.
            try
            {
                success = SyncChannel(ctrlChannel);
            }
            catch
            {
            }

            if (success)
            {
                // Counts characters. Encoding.ASCII writes one byte per character, so this also
                // equals the number of payload bytes sent.
                int hlen = m_HotPlugId.Length; // amount of data after "header" ==> id length
                packet[0] = 7; // device exists
                packet[1] = 255;
                // Little-endian example for an id of "abc": the header bytes are 07 FF 03 00 00
                // 00.
                Buffer.BlockCopy(BitConverter.GetBytes(hlen), 0, packet, 2, sizeof(int));
				try
                {
					// Stops at the first failing step. The header gets a 1000 ms timeout; the id
					// and the reply get 10000 ms each.
					if (!WriteToDevice(ctrlChannel, packet, 6, 1000))
					{
						retval = false;
					}
                    else if (!WriteToDevice(ctrlChannel, Encoding.ASCII.GetBytes(m_HotPlugId), hlen, 10000))
                    {
                        retval = false;
                    }
                    else if (!ReadFromDevice(ctrlChannel, packet, 1, 10000))
                    {
                        retval = false;
                    }
                    else
                    {
                        // Any byte other than 't' means not present.
                        retval = (packet[0] == 't');
                    }

                }
                catch
                {
                    retval = false;
                }
            }
            else
            {
                retval = false;
            }

            // The control channel is per call and disposed here, whether the exchange succeeded or
            // not.
            if (ctrlChannel != null)
            {
                ctrlChannel.Dispose();
            }

            return retval;
        }

        /// <summary>
        /// Asks the control channel whether the given PCI identity belongs to this device. It sends
        /// a type-8 header and then the text "subvendor:subdevice PCI_ANY vendor:device". The
        /// device is claimed when the reply matches m_HotPlugId. On a claim, the identity is stored
        /// in m_DeviceString.
        /// </summary>
        public bool HotplugIsMe(PciDeviceString path)
        {
            bool success = false;
            bool retval = true;

            // Get a channel and do the exchange.
            NonTransparentBridgeChannel ctrlChannel = OpenNewChannel(m_HotPlugControlChannel);
            try
            {
                success = SyncChannel(ctrlChannel);
            }
            catch
            {
            }

            if (success)
            {
                StringBuilder id = new StringBuilder();
                // One 100-byte buffer serves first as the 6-byte header and then as the reply
                // buffer.
                byte[] ids = new byte[100];
                id.Append(path.PciSubsystemVendor);
                id.Append(":");
                id.Append(path.PciSubsystemDevice);
                id.Append(" PCI_ANY ");
                id.Append(path.PciVendor);
                id.Append(":");
                id.Append(path.PciDevice);
                // The text length in characters is also the byte count sent, because ASCII
                // encoding writes one byte per character.
                int hlen = id.Length; // amount of data after "header"
                ids[0] = 8; // is device me
                ids[1] = 255;
                // Same header layout as HotplugDevicePresent, with byte 0 set to 8 and bytes 2-5
                // holding the text length.
                Buffer.BlockCopy(BitConverter.GetBytes(hlen), 0, ids, 2, sizeof(int));
                try
                {
                    // Each step runs only if the one before it succeeded; any failure makes the
                    // method return false.
                    if (!WriteToDevice(ctrlChannel, ids, 6, 1000))
                    {
                        retval = false;
                    }
                    else if (!WriteToDevice(ctrlChannel, Encoding.ASCII.GetBytes(id.ToString()), hlen, 10000))
                    {
                        retval = false;
                    }
                    else if (!ReadFromDevice(ctrlChannel, ids, 100, 10000, null, false))
                    {
                        retval = false;
                    }
                    else
                    {
                        // Convert to string
                        string idString = Encoding.ASCII.GetString(ids);

                        // String.CompareTo is a culture-sensitive comparison; only a result of 0
                        // counts as a match.
                        retval = (m_HotPlugId.CompareTo(idString) == 0);
                    }

                }
                catch
                {
                    retval = false;
                }
            }
            else
            {
                // A simulated bridge has no control channel and claims the device, as
                // HotplugDevicePresent counts it present.
                retval = m_InSimulation;
            }

            if (ctrlChannel != null)
            {
                ctrlChannel.Dispose();
            }

            // The PCI identity is kept only when this device claimed it.
            if (retval)
                m_DeviceString = path;

            return retval;
        }

        public void SetHotPlugState(bool state)
        {
            // Only stores the flag; no device traffic happens.
            m_HotPlugActive = state;
        }

        /// <summary>
        /// Write registers in the WBDIF
        /// </summary>
        /// <param name="regAddress"></param>
        /// <param name="assemblyId"></param>
        /// <param name="data"></param>
        /// <param name="numBytes"></param>
        /// <returns></returns>
        public bool WriteRegisters<DataType>(UInt32 regAddress, Byte assemblyId, ArraySegment<DataType> data, int numBytes)
        {
            // Picks one of three packet layouts from numBytes, which counts bytes, not elements:
            // inline data below 0x10, a short header below 0xE0, and a long header with a 4-byte
            // length otherwise.
            int wrCnt;
            byte[] packet = new byte[40];
            // Element size in bytes. Buffer.BlockCopy works in bytes, so the segment's element
            // offset must be scaled by this value.
            int typeSize = Marshal.SizeOf(typeof(DataType));

            if (!m_Bound)
                return false;

            //	Sending packed write to hardware
            if (numBytes < 0x10)
            {   // Write to device, type = 2
                packet[0] = 2;
                packet[1] = (byte)(numBytes + 5);
                packet[2] = assemblyId;
                Buffer.BlockCopy(BitConverter.GetBytes(regAddress), 0, packet, 3, 4);
                // Buffer.BlockCopy accepts only arrays of primitive element types, so DataType has
                // to be one of them.
                Buffer.BlockCopy(data.Array, data.Offset * typeSize, packet, 7, numBytes);
                wrCnt = 7 + numBytes;
                numBytes = 0;
            }
            else if (numBytes < 0xE0)
            {   // Write to device, header only, type = 2
                packet[0] = 2;
                packet[1] = (byte)(numBytes + 5);
                packet[2] = assemblyId;
                Buffer.BlockCopy(BitConverter.GetBytes(regAddress), 0, packet, 3, 4);
                wrCnt = 7;
            }
            else
            { // Write to device, header only, long format, type = 2
                packet[0] = 2;
                packet[1] = 0xFF;
                Buffer.BlockCopy(BitConverter.GetBytes(numBytes + 5), 0, packet, 2, 4);
                packet[6] = assemblyId;
                Buffer.BlockCopy(BitConverter.GetBytes(regAddress), 0, packet, 7, 4);
                wrCnt = 11;
            }

            try
            {
                if (!WriteToDevice(m_FileChannel, packet, wrCnt, 10000))
                {
                    return false;
                }

                // Write data
                if (numBytes != 0)
                {
                    // The data goes straight from the caller's segment through the generic
                    // WriteToDevice, which handles partial writes.
                    if (!WriteToDevice(m_FileChannel, data, numBytes, 10000))
                    {
                        return false;
                    }
                }
            }
            catch
            {
                // Exceptions from the helpers become false here; unlike the streaming methods,
                // this method does not set m_ResyncNeeded.
                return false;
            }

            return true;
        }

        public bool ReadRegisters<DataType>(UInt32 regAddress, Byte assemblyId, ArraySegment<DataType> data, int numBytes)
            where DataType : struct
        {
            // Request layout: type 1, length 9 (assembly id, 4-byte address and 4-byte count),
            // assembly id, address in bytes 3-6, byte count in bytes 7-10.
            byte[] packet = new byte[11];

            packet[0] = 1; // read device
            packet[1] = 9;
            packet[2] = assemblyId;

            if (!m_Bound)
                return false;

            Buffer.BlockCopy(BitConverter.GetBytes(regAddress), 0, packet, 3, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(numBytes), 0, packet, 7, 4);

            try
            {
                if (!WriteToDevice(m_FileChannel, packet, 11, 10000))
                {
                    return false;
                }

                // Read user data
                if (!ReadFromDevice(m_FileChannel, data, numBytes, 10000))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool ReadEeprom(int count, byte[] dataBuffer, int startOffset)
        {
            byte[] packet = new byte[11];

            if (!m_Bound)
                return false;

            // Request: type 7, length 8, start offset in bytes 2-5, count in bytes 6-9. Only 10 of
            // the 11 bytes allocated are sent.
            packet[0] = 7;
            packet[1] = 8;

            Buffer.BlockCopy(BitConverter.GetBytes(startOffset), 0, packet, 2, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(count), 0, packet, 6, 4);

            try
            {
                if (!WriteToDevice(m_FileChannel, packet, 10, 10000))
                {
                    return false;
                }

                // Read user data
                if (!ReadFromDevice(m_FileChannel, dataBuffer, count, 10000))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;

        }

        /// <summary>
        /// Write to EEPROM on PBI
        /// </summary>
        /// <param name="count"></param>
        /// <param name="dataBuffer"></param>
        /// <param name="startOffset"></param>
        /// <returns></returns>
        public bool WriteEeprom(int count, byte[] dataBuffer, int startOffset)
        {
            byte[] packet = new byte[10];
            // The long-form length covers the 4-byte offset field plus the data; for example,
            // count 16 gives 20.
            int xferCount = count + 4;

            if (m_InSimulation)
                return false;

            // Header: type 8, then 0xFF marking the 4-byte length in bytes 2-5, then the start
            // offset in bytes 6-9.
            packet[0] = 8;
            packet[1] = 0xFF;
            Buffer.BlockCopy(BitConverter.GetBytes(xferCount), 0, packet, 2, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(startOffset), 0, packet, 6, 4);

            try
            {
                // The header is written with a 1000 ms timeout and the data with 10000 ms.
                if (!WriteToDevice(m_FileChannel, packet, 10, 1000))
                {
                    return false;
                }

                if (!WriteToDevice(m_FileChannel, dataBuffer, count, 10000))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }


        //! This routine will request the WBDIF to wait for the passed number of microseconds before
        //! completing any subsequent transfers to the hardware.
        public bool Wait(uint microSeconds)
        {
            // Packet: type 3, length 4, then the microsecond count as 4 bytes.
            byte[] packet = new byte[6];

            packet[0] = 3; // wait
            packet[1] = 4;

            Buffer.BlockCopy(BitConverter.GetBytes(microSeconds), 0, packet, 2, 4);

            if (!m_Bound)
                return false;

            // A timeout of -1 equals Timeout.Infinite, so WaitAny blocks until the write
            // completes; no reply is read.
            return WriteToDevice(m_FileChannel, packet, 6, -1);
        }

		/// <summary>
		/// Read data from a streaming channel in the WBDIF
		/// </summary>
		/// <param name="channel"></param>
		/// <param name="dataBuffer"></param>
		/// <param name="length"></param>
		/// <param name="timeout"></param>
		/// <param name="abortHandle"></param>
		/// <returns></returns>
		public bool ReadData(int channel, IntPtr dataBuffer, int length, int timeout, EventWaitHandle abortHandle)
		{
			// length counts 32-bit words. Requests over 0x100 words, or for any channel other than
			// 0, go through one read-channel control call; smaller reads on channel 0 use the
			// packet path.
			uint bytesReturned;

			if (!m_Bound)
				return false;

			try
			{
				if ((length > 0x100) || (channel != 0))
				{
					// The channel number is the 4-byte input, and the output size is length * 4
					// bytes. For example, length 0x101 asks for 1028 bytes in a single control
					// call. A failure on this path does not set m_ResyncNeeded.
					if (!DeviceControl(m_FileChannel, 0x226832u /* read channel */, channel, 4, dataBuffer, (uint)(length * 4), out bytesReturned, timeout, abortHandle))
						return false;
				}
				else
				{
					byte[] xferInfo = new byte[6];

					// Packet path: type 4, length 4, then the word count. For example, length
					// 0x100 sends a count of 256 and then reads 1024 bytes.
					xferInfo[0] = 4; // read data
					xferInfo[1] = 4;
					Buffer.BlockCopy(BitConverter.GetBytes(length), 0, xferInfo, 2, 4);

					if (!WriteToDevice(m_FileChannel, xferInfo, 6, timeout, abortHandle))
					{
						// A failure here leaves the channel in an unknown state, so the flag asks
						// the next ResyncChannel to clear it out.
						m_ResyncNeeded = true;
						return false;
					}

					if (!ReadFromDevice(m_FileChannel, dataBuffer, length * sizeof(Int32), timeout, abortHandle))
					{
						m_ResyncNeeded = true;
						return false;
					}
				}
			}
			catch
			{
				// Exceptions are swallowed without setting m_ResyncNeeded.
				return false;
			}
			return true;
		}

        public bool ReadData<DataType>(int channel, ArraySegment<DataType> dataBuffer, int length, int timeout, EventWaitHandle abortHandle)
            where DataType : struct
        {
            uint bytesReturned;
            int DataTypeSize;

            if (!m_Bound)
                return false;

            try
            {
				// Same routing as the IntPtr overload, but length counts DataType elements, and
				// the byte counts use the element size.
				DataTypeSize = Marshal.SizeOf(typeof(DataType));
                if ((length > 0x100) || (channel != 0))
                {
                    // Both paths read length elements of the element type's size; the packet
                    // path asks the device for those bytes as 32-bit words.
                    if (!DeviceControl(m_FileChannel, 0x226832u /* read channel */, channel, 4, dataBuffer, (uint)(length* DataTypeSize), out bytesReturned, timeout, abortHandle))
                        return false;
                }
                else
                {
                    byte[] xferInfo = new byte[6];

                    xferInfo[0] = 4; // read data
                    xferInfo[1] = 4;
                    // The device counts 32-bit words. For example, 64 shorts of 2 bytes each send
                    // 64 * 2 / 4 = 32 words, and 128 bytes are read back. The division truncates
                    // when length * DataTypeSize is not a multiple of 4.
                    Buffer.BlockCopy(BitConverter.GetBytes(length * DataTypeSize / sizeof(Int32)), 0, xferInfo, 2, 4);

                    if (!WriteToDevice(m_FileChannel, xferInfo, 6, timeout, abortHandle))
                    {
                        m_ResyncNeeded = true;
                        return false;
                    }

                    if (!ReadFromDevice(m_FileChannel, dataBuffer, length * DataTypeSize, timeout, abortHandle))
                    {
                        m_ResyncNeeded = true;
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool FlushData(int channel, int length, int timeout, EventWaitHandle abortHandle)
		{
			if (!m_Bound)
				return false;

			try
			{
				byte[] packet = new byte[11];

				// Packet: type 16, length 9, the channel number cast to one byte, then the timeout
				// in bytes 3-6 and the length in bytes 7-10. No reply is read.
				packet[0] = 16; // flush channel
				packet[1] = 9;
				packet[2] = (byte)channel;

				// The same timeout value is sent to the device and also used for the local write
				// below.
				Buffer.BlockCopy(BitConverter.GetBytes(timeout), 0, packet, 3, 4);
				Buffer.BlockCopy(BitConverter.GetBytes(length), 0, packet, 7, 4);

				if (!WriteToDevice(m_FileChannel, packet, 11, timeout, abortHandle))
				{
					m_ResyncNeeded = true;
					return false;
				}
			}
			catch
			{
				return false;
			}
			return true;
		}

		public uint DataAvail(int channel, int timeout, EventWaitHandle abortHandle)
		{
			if (!m_Bound)
				return 0;
			uint retval;
			try
			{
				byte[] packet = new byte[3];

				// Packet: type 17, length 1, and the channel number cast to one byte. The reply is
				// a 4-byte unsigned count.
				packet[0] = 17; // data available
				packet[1] = 1;
				packet[2] = (byte)channel;

				if (!WriteToDevice(m_FileChannel, packet, 3, timeout, abortHandle))
				{
					m_ResyncNeeded = true;
					return 0;
				}
				byte[] resp = new byte[4];

				// The reply read uses a fixed 10000 ms timeout and no abort handle, and a failure
				// here does not set m_ResyncNeeded.
				if (!ReadFromDevice(m_FileChannel, resp, 4, 10000))
					return 0;

				retval = BitConverter.ToUInt32(resp, 0);
			}
			catch
			{
				return 0;
			}
			// A result of 0 cannot be told apart from a failure, an unbound device or an
			// exception, since each of those also returns 0.
			return retval;
		}

		public bool WriteData(int[] dataBuffer, int length, int timeout, EventWaitHandle abortHandle)
		{
			if (!m_Bound)
				return false;

			try
			{
				byte[] packet = new byte[6];

				// Converts the int count to bytes. For example, 10 ints become 40 bytes, and the
				// header is 06 FF 28 00 00 00 on a little-endian machine.
				length *= 4;

				packet[0] = 6; // write data
				packet[1] = 0xFF;

				Buffer.BlockCopy(BitConverter.GetBytes(length), 0, packet, 2, 4);

				if (!WriteToDevice(m_FileChannel, packet, 6, timeout, abortHandle))
				{
					m_ResyncNeeded = true;
					return false;
				}

				// The segment covers the whole array from element 0, and only the first length
				// bytes of it are written.
				if (!WriteToDevice(m_FileChannel, new ArraySegment<int>(dataBuffer), length, timeout, abortHandle))
				{
					m_ResyncNeeded = true;
					return false;
				}
			}
			catch
			{
				return false;
			}
			return true;
		}

        //! Determines if the connection with the WBDIF is functional
        public bool Ping(int timeOut)
        {
            // Packet: type 0, length 4, value 1. Any single reply byte within timeOut counts as
            // success; its value is not examined.
            byte[] packet = new byte[6];
            uint value = 1;

            if (m_InSimulation)
                return false;

            packet[0] = 0; // ping
            packet[1] = 4;

            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, packet, 2, 4);

            // Unlike most methods here, Ping has no try block, so exceptions from the helpers
            // reach the caller.
            if (!WriteToDevice(m_FileChannel, packet, 6, timeOut))
                return false;

            if (!ReadFromDevice(m_FileChannel, packet, 1, timeOut))
                return false;

            return true;
        }

		public void ResyncChannel(bool force)
		{
			uint status, count;
			// This 128-byte buffer serves as the ping packet, the status result and the discard
			// area for stray bytes.
			byte[] resp = new byte[128];
			uint retries;
			int one = 1;

			if (m_InSimulation)
				return;

			// Runs when a streaming failure has set the flag or when the caller forces it. The
			// flag is cleared before the steps that can fail, so a failed resync is not retried
			// automatically.
			if (m_ResyncNeeded | force)
			{
				// Abort any pending I/O, drain what is already buffered, then send a fresh ping
				// whose one-byte reply marks the point where the channel is in sync.
				WriteIobToDevice(m_FileChannel, 1 /* abort I/O */, 100);
				m_ResyncNeeded = false;
				DrainChannel(m_FileChannel);

				resp[0] = 0; // ping
				resp[1] = 4;
				Buffer.BlockCopy(BitConverter.GetBytes(one), 0, resp, 2, 4);
				WriteToDevice(m_FileChannel, resp, 6, 100);
				retries = 0;

				// The read-status value is the same buffered-byte count that DrainChannel uses. A
				// count of 1 means the ping reply is waiting. Larger counts are read off in single
				// reads of up to 128 bytes without using a retry. A count of 0 waits 10 ms and
				// uses one of 100 retries, giving about one second.
				while (retries < 100)
				{
					if (!DeviceControl(m_FileChannel, 0x226828u /* read status */, null, 0, resp, 4, out count, 100))
						return;
					status = BitConverter.ToUInt32(resp, 0);
					// Device is opened, I shouldn't be here again
					if (status == 1)
						break;
					else
					{
						// Don't want this, just getting bytes out of the way
						if (status > 1)
						{
							if (!ReadFromDevice(m_FileChannel, resp, 128, 1000, null, false))
								return;
						}
						else
						{
							SystemTimer.Tarry(.01);
							retries++;
						}
					}
				}
				// Removes the ping reply itself, along with anything that arrived after it.
				DrainChannel(m_FileChannel);
			}
		}
        #region internal functions

        public NonTransparentBridgeChannel OpenNewChannel(string channelName, bool bindToThreadPool = true)
        {
            byte[] cname;
            cname = new byte[MAX_CHANNEL_NAME_LENGTH];
            // Encodes up to 64 characters as ASCII into a zero-padded 64-byte array; longer names
            // are truncated.
            Encoding.ASCII.GetBytes(channelName, 0, Math.Min(channelName.Length, MAX_CHANNEL_NAME_LENGTH), cname, 0);
            return OpenNewChannel(cname, bindToThreadPool);
        }

        /// <summary>
        /// Returns null in simulation, when CreateFile fails, or when the open-channel call fails
        /// or throws. Otherwise the caller owns the returned channel and must dispose it.
        /// </summary>
        public NonTransparentBridgeChannel OpenNewChannel(byte[] channel, bool bindToThreadPool = true)
        {
			// Function returns a NonTransparentBridgeChannel
			// Caller is responsible for disposing of this data structure
            if (m_InSimulation)
                return null;

            SafeFileHandle fd;
            NonTransparentBridgeChannel ctrlChannel = null;


            // Uses m_PathName, so BindToChannel or HotplugDevicePresent must have stored a path
            // first. The overlapped flag makes every later I/O on this handle asynchronous, which
            // is what the wait loops in the helpers expect.
            fd = CreateFile(m_PathName, FileAccess.ReadWrite, FileShare.ReadWrite, new IntPtr(0), FileMode.Open, Win32ApiConstants.FILE_FLAG_OVERLAPPED, new IntPtr(0));

            if (!fd.IsInvalid)
            {
                // Binding routes overlapped completions on this handle to the thread pool, which
                // runs the channel's TaskCompletionCallback and so sets the event the helpers wait
                // on.
                if (bindToThreadPool)
                    // Bind the valid handle to the .Net thread pool
                    ThreadPool.BindHandle(fd);

                // Build the channel to communicate over
                ctrlChannel = new NonTransparentBridgeChannel(fd);

                // Open the named channel on the new handle
                try
                {
                    uint retval;
                    // If the open fails, the channel is disposed, which also closes fd, and null
                    // is returned.
                    if (!DeviceControl(ctrlChannel, 0x22A818u /* open channel */, channel, (uint)channel.Length, null, 0, out retval, 1000))
                    {
                        if (ctrlChannel != null)
                        {
                            ctrlChannel.Dispose();
                        }
                        ctrlChannel = null;
                    }
                }
                catch
                {
                    if (ctrlChannel != null)
                    {
                        ctrlChannel.Dispose();
                    }
                    ctrlChannel = null;
                }
            }

            return ctrlChannel;
        }

        public bool SyncChannel(NonTransparentBridgeChannel channel)
        {
            int i;
            byte[] packet = new byte[6];

            // Clears any pending operation on the given channel before the ping. The return value
            // is ignored.
            WriteIobToDevice(channel, 1 /* abort I/O */, 100);
            // Wait sends on m_FileChannel, not on the channel passed in, and returns false at once
            // while m_Bound is false, which is the case during the first bind.
            Wait(1000);
            DrainChannel(channel);
            i = 1;
            packet[0] = 0; // ping
            packet[1] = 4;
            Buffer.BlockCopy(BitConverter.GetBytes((uint)i), 0, packet, 2, 4);
            // The ping must be written within 100 ms and answered with one byte within 1000 ms.
            // Otherwise the method throws instead of returning false.
            if (!WriteToDevice(channel, packet, 6, 100) || !ReadFromDevice(channel, packet, 1, 1000))
            {
                throw new NonTransparentBridgeDeviceException("NonTransparentBridgeDevice:syncChannel: ping timed out");
            }

            bool success = true;

            i = 256;
            // Packet: type 5, length 4, value 256. Its result is ignored.
            packet[0] = 5; // buffer size
            packet[1] = 4;
            Buffer.BlockCopy(BitConverter.GetBytes((uint)i), 0, packet, 2, 4);
            WriteToDevice(channel, packet, 6, 100);

            // Once the ping has succeeded this is true, so callers see failures as exceptions.
            return success;
        }

        #region read functions

        /// <summary>
        /// Function reads numBytes from channel to buffer.  Can block if fill is true and there is not enough data.
        /// Returns true if operation succeeded and false if not successful.
        /// </summary>
        public bool ReadFromDevice(NonTransparentBridgeChannel channel, byte[] buffer, int numBytes,
            int timeOut, EventWaitHandle abortHandle = null, bool fill = true)
        {
            // Reads until numBytes bytes have arrived, or only once when fill is false. When
            // ReadFile completes at once, the count moves forward directly. When it returns
            // pending, the loop waits on the channel event (index 0) and the optional abort handle
            // (index 1). For example, asking for 100 bytes and getting 60 leaves length 40 and
            // offset 60, and the next ReadFile targets buffer[60].
            uint length = (uint)numBytes;
            int offset = 0;
            List<EventWaitHandle> waitHandlesList = new List<EventWaitHandle>();
            uint bytes_xferd = 0;
            bool done = false;

            if (m_InSimulation)
                return false;


            waitHandlesList.Add(channel.Event);
            if (abortHandle != null)
                waitHandlesList.Add(abortHandle);

            while (length > 0)
            {
                // Each pass wraps only the part of the buffer still unfilled, so ReadFile always
                // writes at the current offset.
                using (AutoPin p = new AutoPin(new ArraySegment<byte>(buffer, offset, (int)length)))
                {
                    if (!ReadFile(channel.Fd, p.Ptr, length, out bytes_xferd, channel.OverlapBuffer))
                    {
                        int retVal = Marshal.GetLastWin32Error();
                        if (retVal != Win32ApiConstants.Error_Io_Pending)
                        {
                            throw new NonTransparentBridgeDeviceException("NonTransparentBridgeDevice:readFromDevice: ReadFile");
                        }
                        done = false;

                        while (!done)
                        {
                            // Wait until read completes, aborts, or times out
                            WaitHandle[] waitHandles = waitHandlesList.ToArray();
                            retVal = WaitHandle.WaitAny(waitHandles, timeOut);
                            switch (retVal)
                            {
                                // After an abort or a timeout the loop keeps waiting. The
                                // cancelled read then completes, and GetOverlappedResult reports
                                // operation-aborted, which returns false.
                                case 1:// The abort handle has been signaled;
                                    if (m_AbortDelay != 0)
                                        Thread.Sleep(m_AbortDelay);
                                    CancelIo(channel.Fd);
                                    break;
                                case WaitHandle.WaitTimeout: // The timeout has expired; abort the transfer
                                    CancelIo(channel.Fd);
                                    break;
                                case 0: // It finished.
                                    if (!GetOverlappedResult(channel.Fd, channel.OverlapBuffer, out bytes_xferd, false))
                                    {
                                        retVal = Marshal.GetLastWin32Error();
                                        // Incomplete means the event fired before the operation
                                        // finished, so the loop waits again. Any other error
                                        // besides operation-aborted throws.
                                        if (retVal != Win32ApiConstants.Error_Io_Incomplete)
                                        {
                                            if (retVal == Win32ApiConstants.Error_Operation_Aborted)
                                                return false;
                                            throw new NonTransparentBridgeDeviceException("readFromDevice: GetOverlappedResults");
                                        }
                                    }
                                    else
                                    {
                                        done = true;
                                        length -= bytes_xferd;
                                        offset += (int)bytes_xferd;
                                    }
                                    break;
                                default:
                                    throw new NonTransparentBridgeDeviceException("readFromDevice: WaitForMultipleObjects");
                            }
                        }
                    }
                    else
                    {
                        length -= bytes_xferd;
                        offset += (int)bytes_xferd;
                    }
                }
                // If fill was false, then one read is enough
                if (fill == false)
                    break;
            }
            return true;
        }

        /// <summary>
        /// Function reads numBytes from channel to buffer.  Can block if fill is true and there is not enough data.
        /// Returns true if operation succeeded and false if not successful.
        /// </summary>
        public bool ReadFromDevice(NonTransparentBridgeChannel channel, IntPtr buffer, int numBytes,
            int timeOut, EventWaitHandle abortHandle = null, bool fill = true)
        {
            // Same algorithm as the byte[] overload, except the caller's memory is used directly.
            // It must stay valid and hold at least numBytes bytes until the call returns.
            uint length = (uint)numBytes;
            int offset = 0;
            List<EventWaitHandle> waitHandlesList = new List<EventWaitHandle>();
            uint bytes_xferd = 0;
            bool done = false;

            if (m_InSimulation)
                return false;
            
            waitHandlesList.Add(channel.Event);

            if (abortHandle != null)
                waitHandlesList.Add(abortHandle);

            while (length > 0)
            {
                // IntPtr.Add moves the target address past the bytes already received.
                if (!ReadFile(channel.Fd, IntPtr.Add(buffer, offset), length, out bytes_xferd, channel.OverlapBuffer))
                {
                    int retVal = Marshal.GetLastWin32Error();
                    if (retVal != Win32ApiConstants.Error_Io_Pending)
                    {
                        throw new NonTransparentBridgeDeviceException("readFromDevice: ReadFile");
                    }
                    done = false;

                    while (!done)
                    {
                        // Wait until read completes, aborts, or times out
                        WaitHandle[] waitHandles = waitHandlesList.ToArray();
                        retVal = WaitHandle.WaitAny(waitHandles, timeOut);
                        switch (retVal)
                        {
                            case 1:// The abort handle has been signaled;
                                if (m_AbortDelay != 0)
                                    Thread.Sleep(m_AbortDelay);
                                CancelIo(channel.Fd);
                                break;
                            case WaitHandle.WaitTimeout: // The timeout has expired; abort the transfer
                                CancelIo(channel.Fd);
                                break;
                            case 0: // It finished.
                                if (!GetOverlappedResult(channel.Fd, channel.OverlapBuffer, out bytes_xferd, false))
                                {
                                    retVal = Marshal.GetLastWin32Error();
                                    if (retVal != Win32ApiConstants.Error_Io_Incomplete)
                                    {
                                        if (retVal == Win32ApiConstants.Error_Operation_Aborted)
                                            return false;
                                        throw new NonTransparentBridgeDeviceException("readFromDevice: GetOverlappedResults");
                                    }
                                }
                                else
                                {
                                    done = true;
                                    length -= bytes_xferd;
                                    offset += (int)bytes_xferd;
                                }
                                break;
                            default:
                                throw new NonTransparentBridgeDeviceException("readFromDevice: WaitForMultipleObjects");
                        }
                    }
                }
                else
                {
                    length -= bytes_xferd;
                    offset += (int)bytes_xferd;
                }
                // If fill was false, then one read is enough
                if (fill == false)
                    break;
            }

            return true;
        }

        /// <summary>
        /// Function reads numBytes from channel to buffer.  Can block if fill is true and there is not enough data.
        /// Returns true if operation succeeded and false if not successful.
        /// </summary>
        public bool ReadFromDevice<DataType>(NonTransparentBridgeChannel channel, ArraySegment<DataType> buffer, int numBytes,
            int timeOut, EventWaitHandle abortHandle = null, bool fill = true)
            where DataType : struct
        {
            // Same algorithm as the byte[] overload. numBytes counts bytes, not elements, and one
            // AutoPin is held for the whole loop, so its Ptr plus the byte offset addresses each
            // partial read.
            uint length = (uint)numBytes;
            int offset = 0;
            List<EventWaitHandle> waitHandlesList = new List<EventWaitHandle>();
            uint bytes_xferd = 0;
            bool done = false;

            if (m_InSimulation)
                return false;

            waitHandlesList.Add(channel.Event);
            
            if (abortHandle != null)
                waitHandlesList.Add(abortHandle);

            using (AutoPin p = new AutoPin(buffer))
            {
                while (length > 0)
                {
                    if (!ReadFile(channel.Fd, IntPtr.Add(p.Ptr, offset), length, out bytes_xferd, channel.OverlapBuffer))
                    {
                        int retVal = Marshal.GetLastWin32Error();
                        if (retVal != Win32ApiConstants.Error_Io_Pending)
                        {
                            throw new NonTransparentBridgeDeviceException("readFromDevice: ReadFile");
                        }
                        done = false;

                        while (!done)
                        {
                            // Wait until read completes, aborts, or times out
                            WaitHandle[] waitHandles = waitHandlesList.ToArray();
                            retVal = WaitHandle.WaitAny(waitHandles, timeOut);
                            switch (retVal)
                            {
                                case 1:// The abort handle has been signaled;
                                    if (m_AbortDelay != 0)
                                        Thread.Sleep(m_AbortDelay);
                                    CancelIo(channel.Fd);
                                    break;
                                case WaitHandle.WaitTimeout: // The timeout has expired; abort the transfer
                                    CancelIo(channel.Fd);
                                    // As in the byte[] and IntPtr overloads, a timeout only
                                    // cancels the I/O; the loop keeps waiting for the completion.
                                    break;
                                case 0: // It finished.
                                    if (!GetOverlappedResult(channel.Fd, channel.OverlapBuffer, out bytes_xferd, false))
                                    {
                                        retVal = Marshal.GetLastWin32Error();
                                        if (retVal != Win32ApiConstants.Error_Io_Incomplete)
                                        {
                                            if (retVal == Win32ApiConstants.Error_Operation_Aborted)
                                                return false;
                                            throw new NonTransparentBridgeDeviceException("readFromDevice: GetOverlappedResults");
                                        }
                                    }
                                    else
                                    {
                                        done = true;
                                        length -= bytes_xferd;
                                        offset += (int)bytes_xferd;
                                    }
                                    break;
                                default:
                                    throw new NonTransparentBridgeDeviceException("readFromDevice: WaitForMultipleObjects");
                            }
                        }
                    }
                    else
                    {
                        length -= bytes_xferd;
                        offset += (int)bytes_xferd;
                    }
                    // If fill was false, then one read is enough
                    if (fill == false)
                        break;
                }
            }

            return true;
        }
        #endregion

        #region write functions

        /// <summary>
        /// Write a block of data to the device.
        /// Method returns true if the operation succeeded and false
        /// if the operation failed.
        /// </summary>
        public bool WriteToDevice(NonTransparentBridgeChannel channel, byte[] buffer, int numBytes,
            int timeOut, EventWaitHandle abortHandle = null)
        {
            // Writes until all numBytes bytes are sent; there is no fill option. Only the first
            // numBytes bytes of buffer go out, which lets callers send 6 bytes of a 10-byte
            // packet.
            int length = numBytes;
            int offset = 0;
            List<EventWaitHandle> waitHandlesList = new List<EventWaitHandle>();
            bool done;
            uint bytes_xferd;

            if (m_InSimulation)
                return false;

            waitHandlesList.Add(channel.Event);

            if (abortHandle != null)
                waitHandlesList.Add(abortHandle);

            while (length > 0)
            {
                // Each pass copies the bytes still unsent into a new array and writes from its
                // start. For example, an 11-byte packet that is only 4 bytes written copies the
                // remaining 7 bytes, starting at offset 4.
                byte[] temp = new byte[length];
                Array.Copy(buffer, offset, temp, 0, length);

                using (AutoPin p = new AutoPin(temp))
                {
                    if (!WriteFile(channel.Fd, p.Ptr, (uint)length, out bytes_xferd, channel.OverlapBuffer))
                    {
                        int retVal = Marshal.GetLastWin32Error();
                        if (retVal != Win32ApiConstants.Error_Io_Pending)
                        {
                            throw new NonTransparentBridgeDeviceException("writeToDevice: WriteFile");
                        }
                        done = false;

                        while (!done)
                        {
                            WaitHandle[] waitHandles = waitHandlesList.ToArray();
                            retVal = WaitHandle.WaitAny(waitHandles, timeOut);
                            switch (retVal)
                            {
                                // Abort and timeout are handled as in ReadFromDevice: cancel, keep
                                // waiting, and return false when the completion reports
                                // operation-aborted.
                                case 1:// The abort handle has been signaled;
                                    if (m_AbortDelay != 0)
                                        Thread.Sleep(m_AbortDelay);
                                    CancelIo(channel.Fd);
                                    break;
                                case WaitHandle.WaitTimeout: // The timeout has expired; abort the transfer
                                    CancelIo(channel.Fd);
                                    break;
                                case 0: // It finished.
                                    if (!GetOverlappedResult(channel.Fd, channel.OverlapBuffer, out bytes_xferd, false))
                                    {
                                        retVal = Marshal.GetLastWin32Error();
                                        if (retVal != Win32ApiConstants.Error_Io_Incomplete)
                                        {
                                            if (retVal == Win32ApiConstants.Error_Operation_Aborted)
                                                return false;
                                            throw new NonTransparentBridgeDeviceException("writeToDevice: GetOverlappedResults");
                                        }
                                    }
                                    else
                                    {
                                        length -= (int)bytes_xferd;
                                        offset += (int)bytes_xferd;
                                        done = true;
                                    }
                                    break;
                                default:
                                    // An unexpected wait result cancels the outstanding write
                                    // before throwing, so the shared overlapped structure is not
                                    // left in use.
                                    CancelIo(channel.Fd);
                                    throw new NonTransparentBridgeDeviceException("writeToDevice: WaitForMultipleObjects");
                            }
                        }
                    }
                    else
                    {
                        length -= (int)bytes_xferd;
                        offset += (int)bytes_xferd;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Write a block of data to the device.
        /// Method returns true if the operation succeeded and false
        /// if the operation failed.
        /// </summary>
        public bool WriteToDevice<DataType>(NonTransparentBridgeChannel channel, ArraySegment<DataType> buffer, int numBytes,
            int timeOut, EventWaitHandle abortHandle = null)
        {
            int length = numBytes;
            int offset = 0;
            List<EventWaitHandle> waitHandlesList = new List<EventWaitHandle>();
            bool done;
            uint bytes_xferd;
            // numBytes counts bytes; typeSize converts between bytes and elements of the caller's
            // segment.
            int typeSize = Marshal.SizeOf(typeof(DataType));

            if (m_InSimulation)
                return false;

            waitHandlesList.Add(channel.Event);

            if (abortHandle != null)
                waitHandlesList.Add(abortHandle);


            while (length > 0)
            {
                object temp;
                // If the remaining bytes do not form whole elements, they are copied into a byte
                // array. For example, 7 bytes from an int segment go through this copy. A
                // remainder of 40 bytes instead becomes a 10-int segment over the caller's array.
                if ((length % typeSize) != 0)
                {
                    byte[] temp2 = new byte[length];
                    // The source offset is in bytes: the segment's element offset scaled by
                    // typeSize, plus the bytes already written.
                    Buffer.BlockCopy(buffer.Array, buffer.Offset*typeSize + offset, temp2, 0, length);
                    temp = temp2;
                }
                else
                {
                    // offset / typeSize converts the bytes already written into an element index
                    // within the caller's array.
                    temp = new ArraySegment<DataType>(buffer.Array, buffer.Offset + offset / typeSize, length / typeSize);
                }

                using (AutoPin p = new AutoPin(temp))
                {
                    if (!WriteFile(channel.Fd, p.Ptr, (uint)length, out bytes_xferd, channel.OverlapBuffer))
                    {
                        int retVal = Marshal.GetLastWin32Error();
                        if (retVal != Win32ApiConstants.Error_Io_Pending)
                        {
                            throw new NonTransparentBridgeDeviceException("writeToDevice: WriteFile");
                        }
                        done = false;

                        while (!done)
                        {
                            WaitHandle[] waitHandles = waitHandlesList.ToArray();
                            retVal = WaitHandle.WaitAny(waitHandles, timeOut);
                            switch (retVal)
                            {
                                case 1:// The abort handle has been signaled;
                                    if (m_AbortDelay != 0)
                                        Thread.Sleep(m_AbortDelay);
                                    CancelIo(channel.Fd);
                                    break;
                                case WaitHandle.WaitTimeout: // The timeout has expired; abort the transfer
                                    CancelIo(channel.Fd);
                                    break;
                                case 0: // It finished.
                                    if (!GetOverlappedResult(channel.Fd, channel.OverlapBuffer, out bytes_xferd, false))
                                    {
                                        retVal = Marshal.GetLastWin32Error();
                                        if (retVal != Win32ApiConstants.Error_Io_Incomplete)
                                        {
                                            if (retVal == Win32ApiConstants.Error_Operation_Aborted)
                                                return false;
                                            throw new NonTransparentBridgeDeviceException("writeToDevice: GetOverlappedResults %d");
                                        }
                                    }
                                    else
                                    {
                                        length -= (int)bytes_xferd;
                                        offset += (int)bytes_xferd;
                                        done = true;
                                    }
                                    break;
                                default:
                                    CancelIo(channel.Fd);
                                    throw new NonTransparentBridgeDeviceException("writeToDevice: WaitForMultipleObjects");
                            }
                        }
                    }
                    else
                    {
                        length -= (int)bytes_xferd;
                        offset += (int)bytes_xferd;
                    }
                }
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Performs a control transaction with the device over the specified channel.
        /// Function returns true if the operation was successful and false if not successful.
        /// </summary>
        public bool DeviceControl(
                    NonTransparentBridgeChannel channel,
                    uint ioctl,
                    object inBuffer,
                    UInt32 inBufSize,
                    object outBuffer,
                    UInt32 outBufSize,
                    out uint bytesReturned,
                    int timeOut,
                    EventWaitHandle abortHandle = null
                    )
        {
            int retVal;
            bool done = false;
            List<EventWaitHandle> waitHandlesList = new List<EventWaitHandle>();

			// Zeroed before the simulation check, so the out value is defined on every return
			// path.
			bytesReturned = 0;

            if (m_InSimulation)
                return false;

            waitHandlesList.Add(channel.Event);

            if (abortHandle != null)
                waitHandlesList.Add(abortHandle);

            bytesReturned = 0;

            // Both buffers are wrapped for the whole call, and either can be null when a control
            // code has no input or no output.
            using (AutoPin pin = new AutoPin(inBuffer))
            using (AutoPin pout = new AutoPin(outBuffer))
            {
                if (!DeviceIoControl(channel.Fd,
                                    ioctl,
                                    pin.Ptr,
                                    inBufSize,
                                    pout.Ptr,
                                    outBufSize,
                                    out bytesReturned,
                                    channel.OverlapBuffer))
                {
                    // When the call completes at once, true is returned straight away; only a
                    // pending result enters the wait loop.
                    if ((retVal = Marshal.GetLastWin32Error()) != Win32ApiConstants.Error_Io_Pending)
                    {
                        throw new NonTransparentBridgeDeviceException("deviceControl: DeviceIoControl 0x%x");
                    }
                    done = false;

                    while (!done)
                    {
                        // Wait until device-control completes, aborts, or times out
                        WaitHandle[] waitHandles = waitHandlesList.ToArray();
                        retVal = WaitHandle.WaitAny(waitHandles, timeOut);
                        if (retVal == 1)        // The abort handle has been signaled;
                        {
                            if (m_AbortDelay != 0)
                                Thread.Sleep(m_AbortDelay);
                            CancelIo(channel.Fd);
                        }
                        if (retVal == WaitHandle.WaitTimeout)
                        {
                            CancelIo(channel.Fd);
                        }

                        // Unlike the read and write loops, an abort or timeout goes straight to a
                        // non-blocking GetOverlappedResult. If the cancel has already landed,
                        // operation-aborted returns false; if the operation is still incomplete,
                        // the loop waits again.
                        if (retVal == 0 || retVal == 1 || retVal == WaitHandle.WaitTimeout)
                        {
                            // Finished or aborted
                            if (!GetOverlappedResult(channel.Fd, channel.OverlapBuffer, out bytesReturned, false))
                            {
                                retVal = Marshal.GetLastWin32Error();
                                if (retVal != Win32ApiConstants.Error_Io_Incomplete)
                                {
                                    if (retVal == Win32ApiConstants.Error_Operation_Aborted)
                                        return false;
                                    throw new NonTransparentBridgeDeviceException("deviceControl: DeviceIoControl");
                                }
                            }
                            else
                            {
                                done = true;
                            }
                        }
                        else
                        {
                            CancelIo(channel.Fd);
                            throw new NonTransparentBridgeDeviceException("readFromDevice: WaitForMultipleObjects");
                        }
                    }
                }
            }

            return true;
        }

        public bool WriteIobToDevice(NonTransparentBridgeChannel channel, uint message, int timeOut)
        {
            uint bytesReturned;

            // Sends the 32-bit message as the 4-byte input, with no output buffer. Callers pass 1
            // to abort I/O.
            return DeviceControl(channel, 0x22A820u /* write IOB */, message, 4, null, 0, out bytesReturned, timeOut, null);
        }

        public bool DrainChannel(NonTransparentBridgeChannel channel)
        {
            uint count = 0;
            uint xferCount;
            byte[] status = new byte[4];
            byte[] temp = new byte[PATHNAME_LENGTH];

            do
            {
                // Each pass reads the buffered byte count with a 100 ms timeout and then reads
                // that many bytes, at most 0x200, into the scratch buffer. For example, 700 bytes
                // waiting give reads of 512 and 188, then a count of 0 ends the loop.
                if (!DeviceControl(channel, 0x226828u /* read status */, null, 0, status, sizeof(int), out xferCount, 100))
                    return false;
                count = BitConverter.ToUInt32(status, 0);
                // The internal read buffer is approximately 512 bytes and being read
                // by user-mode directly will result in a 1:1 read:sz ratio. I'm going to
                // read all data available, but limit it to 512 bytes
                if (count > 0x200)
                    count = 0x200;
                if (count != 0)
                {
                    if (!ReadFromDevice(channel, temp, (int)count, 100, null))
                        return false;
                }
            } while (count > 0);
            // Returns true only once the reported count has reached 0. Any failed status or read
            // returns false, and exceptions reach the caller.
            return true;
        }
        #endregion /* Internal functions */

        public void SetAbortDelay(int msDelay)
        {
            // Takes effect on the next abort-handle signal in any of the I/O helpers.
            m_AbortDelay = msDelay;
        }

		/// <summary>
		/// Holds one device handle, one auto-reset completion event and one native overlapped
		/// structure, which every helper call on this channel passes to the OS. Because there is a
		/// single overlapped structure, only one operation can be outstanding on a channel at a
		/// time.
		/// </summary>
		public class NonTransparentBridgeChannel : IDisposable
		{
			private bool m_Disposed;
            private SafeFileHandle m_FileHandle;
			private EventWaitHandle m_EventHandle;
			private unsafe NativeOverlapped* m_Overlap;
			private IntPtr m_OverlapPtr;

			public unsafe NonTransparentBridgeChannel(SafeFileHandle fdIn)
			{
                m_FileHandle = fdIn;
				// An auto-reset event releases a single wait per completion and then resets
				// itself.
				m_EventHandle = new AutoResetEvent(false);
				// UnsafePack allocates a native overlapped structure that stays valid until
				// Overlapped.Free. Its completion callback runs only for handles bound to the
				// thread pool.
				m_Overlap = (new Overlapped()).UnsafePack(TaskCompletionCallback, null);
                m_OverlapPtr = new IntPtr(m_Overlap);
			}

			public EventWaitHandle Event
			{
				get
				{
					return m_EventHandle;
				}
			}

			public SafeFileHandle Fd
			{
				get
				{
					return m_FileHandle;
				}
			}

			public IntPtr OverlapBuffer
			{
				get
				{
					return m_OverlapPtr;
				}
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			/// <summary>
			/// Only signals the event; the helpers read byte counts and status later through
			/// GetOverlappedResult.
			/// </summary>
			internal unsafe void TaskCompletionCallback(uint errorCode, uint numBytes, NativeOverlapped* overlapped)
			{
				m_EventHandle.Set();
			}

			/// <summary>
			/// The handle is closed only on the Dispose path, while the native overlapped is
			/// unpacked and freed on every first call. m_Disposed turns repeat calls into no-ops,
			/// and OverlapBuffer must not be used afterwards.
			/// </summary>
			protected virtual unsafe void Dispose(bool disposing)
			{
				if (!m_Disposed)
				{
					if (disposing)
					{
						m_FileHandle.Close();
					}

					Overlapped.Unpack(m_Overlap);
					Overlapped.Free(m_Overlap);
					m_Disposed = true;
				}
			}
		}
	}
}
