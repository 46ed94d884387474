//! \file UsbPreampAdminAddress.cs

using System;
using System.Globalization;
using System.Text;

using System.Threading;

using HwMgr.Devices;

namespace HwMgr.Addresses.Usb
{

    /// <summary>
    /// Provides write access to the SYST:ADMINSTAT SCPI subsystem. Note that the
    /// argument is defined as 64 bits, since that is the width required by BD2.
    /// PSquirt does not expect that value, though, so must limit the parameter
    /// to the size used on PSquirt (a byte). The value is sent packed into a 
    /// ulong, so used the least significant byte.
    /// </summary>
    [XmlType("UsbPreampAdmin")]
    public class UsbPreampAdminAddress : WinUsbAddress
    {
        /// <summary>
        /// Constructor for this address class
        /// </summary>
        /// <param name="devIn">The winusb device being used for the connection.</param>
        public UsbPreampAdminAddress(HardwareDevice devIn, EventWaitHandle abortHandle) : base(devIn, abortHandle) { return; }


        /// <summary>
        /// The size (in bytes) of the addresss space this address class represents
        /// </summary>
        public override uint Size { get { return 8; } set { /* empty */ } }

        public override AccessType DefaultAccess { get { return AccessType.WriteOnly; } }


        /// <summary>
        /// The doRead method will not be used. The system problably
        /// will need this register to read, but we'll make do with the bit
        /// that is FPGA resident initially, and have SW support later.
        /// </summary>
        /// <param name="rtrn">The value read</param>
        override protected void doRead(out ulong rtrn)
        {
           // The register is write-only; a read always returns 0 without touching the device.
           rtrn = 0;
        }

        /// <summary>
        /// Performs the write out the output pipe.  Note that sending is a two part
        /// sequence: send command, receive response from device. AS a result the 
        /// two actions are performed sequentially. Also note that if the value is
        /// non-zero, it is treated as a set to 1.
        /// </summary>
        /// <param name="value">The value to write</param>
        override protected void doWrite(ulong value)
        {
            int prepedValue = 0;
            // Any non-zero value is sent as 1, so the device only ever sees 0 or 1.
            if (value != 0)
            {
                prepedValue = 1;
            }
            StringBuilder cmd = new StringBuilder("SYST:ADMINSTAT " + prepedValue);
            m_UsbDevice.Send ( cmd.ToString(), cmd.Length, m_WritePipe, m_AbortHandle);

            // Process response from device
            Object outBuffer = new byte[64];
            int bytesReturned;
            // The reply is read only to drain the pipe; its contents are discarded.
            m_UsbDevice.Receive(outBuffer, 64, out bytesReturned, m_ReadPipe, m_AbortHandle);
        }
    }

    /// <summary>
    /// Provides discrete voltage reading capability via the
    /// USB device.
    /// The returned value is scaled as stored in the data
    /// file.  In this case it is in millivolts
    /// </summary>
    [XmlType("UsbPreampDetV")]
    public class UsbPreampDetVAddress : WinUsbAddress
    {
        /// <summary>
        /// Constructor for this address class
        /// </summary>
        /// <param name="devIn">The winusb device being used for the connection.</param>
        public UsbPreampDetVAddress(HardwareDevice devIn, EventWaitHandle abortHandle) : base(devIn, abortHandle) { return; }

        /// <summary>
        /// This Address Class read and write are defined in units of millivolts.
        /// This field sets a conversion value to volts to handle the conversion.
        /// 
        /// This is to allow a value to be placed in the Data file (on PCSquirt) such
        /// that visibility to the values the measurement is returning.
        /// </summary>
        [XmlProperty("scale")]
        public double Scale
        {
            get;
            set;
        }

        public override AccessType DefaultAccess { get { return AccessType.ReadOnly; } }

        /// <summary>
        /// Performs the read, including the sending of the command on
        /// the device.  Note that sending is a two part sequence: 
        /// send command, receive response from device. AS a result the 
        /// two actions are performed sequentially.
        /// </summary>
        /// <param name="rtrn">The value read</param>
        override protected void doRead(out ulong rtrn)
        {
            DoubleUIntOverlay data;
            data = new DoubleUIntOverlay();

            // Send command to device
            StringBuilder cmd = new StringBuilder("SYST:DETV?");
            // The command is sent without the abort handle, so this exchange cannot be cancelled.
            m_UsbDevice.Send(cmd.ToString(), cmd.Length, m_WritePipe);

            // Process response from device
            string result; int bytesReturned;
            m_UsbDevice.Receive(out result, 64, out bytesReturned, m_ReadPipe);
            // Note the conversion into milllivolts is to get the value into the file
            // as an integer. Otherwise the value is read into the file as 0 due to
            // conversion from double to ulong.
            double returned = Double.Parse(result.ToString(), CultureInfo.InvariantCulture);
            // With Scale 0.001, a reply of 1.5 is stored as 1500.0.
            data.DoubleField = returned / Scale;
            // The double's bit pattern is returned, not a converted integer; the reader must
            // reinterpret it as a double.
            rtrn = data.UInt64Field;
            return;
        }

        override protected void doWrite(ulong value) { }
    }

    /// <summary>
    /// Provides error checking capability on the Preamp Delta2
    /// </summary>
    [XmlType("UsbPreampError")]
    public class UsbPreampErrorAddress : WinUsbAddress
    {
        /// <summary>
        /// Constructor for this address class
        /// </summary>
        /// <param name="devIn">The winusb device being used for the connection.</param>
        public UsbPreampErrorAddress(HardwareDevice devIn, EventWaitHandle abortHandle) : base(devIn, abortHandle) { return; }

        public override AccessType DefaultAccess { get { return AccessType.ReadOnly; } }

        /// <summary>
        /// Performs the read, including the sending of the command on
        /// the device.  Note that sending is a two part sequence: 
        /// send command, receive response from device. AS a result the 
        /// two actions are performed sequentially.
        /// </summary>
        /// <param name="rtrn">The value read</param>
        override protected void doRead(out ulong rtrn)
        {
            String cmd = "SYST:ERR?";

            // Query the error status
            m_UsbDevice.Send(cmd , cmd.Length, m_WritePipe);

            string outBuffer; int bytesReturned;
            m_UsbDevice.Receive(out outBuffer, 255, out bytesReturned, m_ReadPipe);
            String outString = outBuffer.ToString();

            // The response should be an array of strings that are:
            //  "+19-PASS", "+1-PASS", "+0-FAIL"  etc.
            int currBit = -1; int lastBit = 0;
            char passStat;
            int positionCounter;
            UInt64 errorBits = 0;
            int numBytes = 0;
            // Entries are split on spaces and NUL padding; empty pieces only advance the character
            // position.
            foreach (string elem in outString.Split(" \0".ToCharArray()))
            {
                if (elem.Length == 0)
                {
                   numBytes++; 
                    continue;
                }
                // Drops the leading sign character, e.g. "+19-PASS" gives "19" and "PASS".
                string[] bitNumArray = elem.Substring(1).Split("-".ToCharArray());       // Skip over the 1st char
                currBit = Int32.Parse(bitNumArray[0]);                                // This should be the bit num
                positionCounter = 2 + bitNumArray[0].Length;
                // Index 2 + digit count is the first letter after the dash, e.g. 'P' in
                // "+19-PASS".
                passStat = elem[positionCounter];
                // Entries must come in order starting at bit 0; a gap or reorder throws.
                if (currBit != lastBit)
                {
                    throw new Exception(String.Format("UsbPreampErrorAddress: Parse error - Expected {0} at character {1} of \"{2}\"", lastBit, numBytes + 1, outString));
                }
                switch (passStat)
                {
                    case 'F':
                        // A failing entry sets its bit, so "+0-FAIL +1-PASS" returns 1; bit
                        // numbers must stay below 64.
                        errorBits |= ((UInt64)0x00000001 << currBit);
                        break;
                    case 'P':
                        break;
                    default:
                        throw new Exception(String.Format("UsbPreampErrorAddress: Parse error - Expected \'P\' or \'F\' at character {0} of \"{1}\"", positionCounter, outString));
                }
                // Each entry is counted as its full length plus 1 separator character.
                numBytes = numBytes + elem.Length + 1;
                lastBit++;
            }
            // Throws if the counted characters fall short of the reply length.
            if (numBytes < outString.Length)
            {
                throw new Exception(String.Format("UsbPreampErrorAddress: Parse error - Expected \'t\' at character {0} of \"{1}\"", numBytes, outBuffer));
            }
            rtrn = errorBits;
            return;
        }

        override protected void doWrite(ulong value) { }
    }

    /// <summary>
    /// Provides the Preamp Delta2 revision information
    /// </summary>
    [XmlType("UsbPreampFwRev")]
    public class UsbPreampFwRevAddress : WinUsbAddress
    {
        /// <summary>
        /// Constructor for this address class
        /// </summary>
        /// <param name="devIn">The winusb device being used for the connection.</param>
        public UsbPreampFwRevAddress(HardwareDevice devIn, EventWaitHandle abortHandle) : base(devIn, abortHandle) { return; }
        

        public override AccessType DefaultAccess { get { return AccessType.ReadOnly; } }

        /// <summary>
        /// Performs the read, including the sending of the command on
        /// the device.  Note that sending is a two part sequence: 
        /// send command, receive response from device. AS a result the 
        /// two actions are performed sequentially. The returned value is always 0.
        /// </summary>
        /// <param name="rtrn">The value read</param>
        override protected void doRead(out ulong rtrn)
        {
            // Send command to device
            String cmd = "SYST:FWREV?";
            m_UsbDevice.Send(cmd, cmd.Length, m_WritePipe);

            // Process response from device
            string outBuffer; int bytesReturned;
            m_UsbDevice.Receive(out outBuffer, 64, out bytesReturned, m_ReadPipe);
            // The revision text is read but always reported as 0.
            rtrn = 0;
            return;
        }

        override protected void doWrite(ulong value) { }
    }

    /// <summary>
    /// Provides write access for turning on and off one of the
    /// front panel LEDs on the Delta2 Preamp
    /// </summary>
    [XmlType("UsbPreampLed")]
    public class UsbPreampLedAddress : WinUsbAddress
    {
        /// <summary>
        /// Constructor for the address class
        /// </summary>
        /// <param name="devIn">The winusb device being used for the connection.</param>
        public UsbPreampLedAddress(HardwareDevice devIn, EventWaitHandle abortHandle) : base(devIn, abortHandle) { return; }

        /// <summary>
        /// This addrss class requires that the LED number that is
        /// being programmed is specified in the connector file.  The 
        /// value must be placed in a location that can be accessed
        /// in the UsbDevice class:  the Connection class cannot 
        /// place the value into the write command string (or at least can't
        /// at this time).  Using a property on the address class allows
        /// a data value to be passed from the connector file to the AddressClass
        /// </summary>
        [XmlProperty("lednumber")]
        public int LedNumber 
        {
            get;
            set;
        }

        public override AccessType DefaultAccess { get { return AccessType.WriteOnly; } }

        /// <summary>
        /// This address class does not support reading
        /// </summary>
        /// <param name="rtrn">Always 0</param>
        override protected void doRead(out ulong rtrn)
        {
           rtrn = 0;
        }

        /// <summary>
        /// Writes data, including the sending of the command on
        /// the device.  Note that sending is a two part sequence: 
        /// send command, receive response from device. AS a result the 
        /// two actions are performed sequentially.
        /// 
        /// If the value is not 0 it is modified to a value of 1.
        /// </summary>
        /// <param name="value">The 64 bitvalue to write</param>
        override protected void doWrite(ulong value) 
        {
            // Only on or off is used from the value
            int prepedValue = 0;
            if (value != 0)
            {
                prepedValue = 1;
            }

            // Send command to device
            StringBuilder cmd = new StringBuilder();
            // LedNumber comes from the connector file; with LED 3 on, this sends "SYST:LEDCTRL
            // 3,1".
            cmd.AppendFormat("SYST:LEDCTRL {0},{1}", LedNumber, prepedValue);
            m_UsbDevice.Send(cmd.ToString(), cmd.Length, m_WritePipe);

            // Process response from device
            string outbuffer; int bytesReturned;
            // The reply is read to keep the command-response sequence in step; its contents are
            // discarded.
            m_UsbDevice.Receive(out outbuffer, 64, out bytesReturned, m_ReadPipe);
        }
    }

    /// <summary>
    /// Provides a read capability from the Delta 2 preamp
    /// USB interface.
    /// </summary>
    [XmlType("UsbPreampMaxEntry")]
    public class UsbPreampMaxEntryAddress : WinUsbAddress
    {
        private const int m_EntrySize = 64;

        /// <summary>
        /// Constructor for the address class
        /// </summary>
        /// <param name="devIn">The winusb device being used for the connection.</param>
        public UsbPreampMaxEntryAddress(HardwareDevice devIn, EventWaitHandle abortHandle) : base(devIn, abortHandle) { return; }

        public override AccessType DefaultAccess { get { return AccessType.ReadOnly; } }

        /// <summary>
        /// Performs the read, including the sending of the command on
        /// the device.  Note that sending is a two part sequence: 
        /// send command, receive response from device. AS a result the 
        /// two actions are performed sequentially.
        /// </summary>
        /// <param name="rtrnArg">The value read</param>
        override protected void doRead(out ulong rtrnArg)
        {
            StringBuilder cmd;

            // Send command to device
            cmd = new StringBuilder("SYST:MAXENTRY?");
            m_UsbDevice.Send(cmd.ToString(), cmd.Length, m_WritePipe);

            // Process response from device
            string outBuffer; int bytesReturned;
            m_UsbDevice.Receive(out outBuffer, 64, out bytesReturned, m_ReadPipe);
            // The return is a hexadecimal value that has to be parsed - let it throw if it has to
            ulong returnValue = Convert.ToUInt64(outBuffer.ToString(), 16);
            // Entry count times 64 bytes, minus 1, gives the last byte offset: 0x10 entries give
            // 1023. A count of 0 wraps to ulong.MaxValue.
            rtrnArg = returnValue * m_EntrySize - 1;   // the command returns the number of entries in the table
        }

        override protected void doWrite(ulong value) { }
    }

    /// <summary>
    /// Provides  read access to the Delta2 SCPI command for overload detection.
    /// Note that the SCPI command is overloaded in the device to perform unrelated
    /// reads and writes - after issuing a write this read provides a read back for
    /// visibility purposes.
    /// </summary>
    [XmlType("UsbPreampOverload")]
    public class UsbPreampOverloadAddress : WinUsbAddress
    {
        /// <summary>
        /// Constructor for the address class
        /// </summary>
        /// <param name="devIn">The winusb device being used for the connection.</param>
        public UsbPreampOverloadAddress(HardwareDevice devIn, EventWaitHandle abortHandle) : base(devIn, abortHandle) { return; }

        /// <summary>
        /// This Address Class read and write are defined in units of millivolts.
        /// This field sets a conversion value to volts to handle the conversion.
        /// 
        /// This is to allow a value to be placed in the Data file (on PCSquirt) such
        /// that visibility to the values the measurement is returning.
        /// </summary>
        [XmlProperty("scale")]
        public double Scale
        {
            get;
            set;
        }

        public override AccessType DefaultAccess { get { return AccessType.ReadOnly; } }

        /// <summary>
        /// Performs a read of the requested value from the Delta2 Preamp
        /// via the SCPI query SYST:OVERLOAD? 
        /// 
        /// Sends the command to the device and processes the response per the
        /// SCPI manual which defines the text returned as a floating point number.
        /// Hence, we pull out the floating point number and scale the number to 
        /// millivolts as is the expected result back in HwMgr.
        /// </summary>
        /// <param name="rtrn">The value read</param>
        override protected void doRead(out ulong rtrn)
        {
            // Send command to device
            String cmd = "SYST:OVERLOAD?";
            m_UsbDevice.Send(cmd, cmd.Length, m_WritePipe);

            // Process response from device
            string outBufferIn; int bytesReturned;
            m_UsbDevice.Receive(out outBufferIn, 64, out bytesReturned, m_ReadPipe);
            // Note the conversion into milllivolts is to get the value into the file
            // as an integer. Otherwise the value is read into the file as 0 due to
            // conversion from double to ulong.
            double tempVal;
            // The TryParse result is ignored; unparsable text gives 0.
            double.TryParse(outBufferIn.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempVal);
            // Divides by Scale and truncates; a negative reading wraps to a large ulong.
            rtrn = (UInt64)(tempVal / (Double)Scale);
        }

        override protected void doWrite(ulong value) { }
    }
}
