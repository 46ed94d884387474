/*
 * Resolves a PCI device's bus, device and function numbers on Windows in two ways.
 * LookupBySymbolicLink builds a name under the global object namespace from a link name and an
 * instance number. It opens that link through ntdll exports bound in the constructor, reads the
 * link's target, then walks the present PCI-enumerated devices until one's physical device object
 * name matches that target. LookupByGuid instead takes the device at a given index among present
 * devices exposing an interface class. Both read SPDRP_BUSNUMBER and SPDRP_ADDRESS into the same
 * result class. The ntdll handle is shared state: both lookups return null without it, and Dispose
 * releases it.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.InteropServices.ComTypes;

namespace HwMgr.Devices
{
    [SuppressUnmanagedCodeSecurity]
    public class PciDeviceAddressHelper : IDisposable
    {
        #region "Structures"
        /// <summary>
        /// Managed mirror of the native counted UTF-16 string: two byte lengths, then a pointer to
        /// unmanaged memory that the struct holds until Dispose; sequential layout keeps the field
        /// order the native side expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct UNICODE_STRING : IDisposable
        {
            public ushort Length;
            public ushort MaximumLength;

            private IntPtr buffer;

            public UNICODE_STRING(string s)
            {
                // Lengths count bytes, not characters, so "ab" gives Length 4 and MaximumLength 6,
                // the extra 2 bytes covering the null terminator that StringToHGlobalUni writes;
                // the ushort cast keeps only the low 16 bits of the byte count.
                Length = (ushort)(s.Length * 2);
                MaximumLength = (ushort)(Length + 2);
                buffer = Marshal.StringToHGlobalUni(s);
            }

            public string Buffer
            {

                get {
                    if (buffer != IntPtr.Zero)
                    {
                        // PtrToStringUni reads up to the first null character and ignores Length,
                        // so a prefilled buffer of nulls reads back as only the text written
                        // before them.
                        return Marshal.PtrToStringUni(buffer);
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }

            /// <summary>
            /// Because this is a struct, every copy carries the same pointer, so only one copy may
            /// be disposed; zeroing the field makes a repeat call on this copy pass Zero, which
            /// FreeHGlobal ignores.
            /// </summary>
            public void Dispose()
            {
                Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;
            }

            public override string ToString()
            {
                // Unlike Buffer, this does not check for an unset buffer, so it yields null rather
                // than an empty string in that case.
                return Marshal.PtrToStringUni(buffer);
            }
        }

        /// <summary>
        /// Mirror of the native object attributes passed to NtOpenSymbolicLinkObject; the name is
        /// held as a pointer to an unmanaged copy of a UNICODE_STRING, allocated by the ObjectName
        /// setter and released by Dispose.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OBJECT_ATTRIBUTES : IDisposable
        {
            public int Length;
            public IntPtr RootDirectory;

            private IntPtr objectName;

            public uint Attributes;
            public IntPtr SecurityDescriptor;        // Points to type SECURITY_DESCRIPTOR
            public IntPtr SecurityQualityOfService;  // Points to type SECURITY_QUALITY_OF_SERVICE

            public OBJECT_ATTRIBUTES(uint attrs)
            {
                // Every field is assigned first because a struct constructor cannot pass this to
                // Marshal.SizeOf until all fields are definitely assigned.
                Length = 0;
                RootDirectory = IntPtr.Zero;
                objectName = IntPtr.Zero;
                Attributes = attrs;
                SecurityDescriptor = IntPtr.Zero;
                SecurityQualityOfService = IntPtr.Zero;

                // Length must hold the marshalled size of this struct: 48 bytes in a 64-bit
                // process (int plus padding, five pointer-sized fields and a padded uint) and 24
                // bytes in a 32-bit one.
                Length = Marshal.SizeOf(this);
            }

            public OBJECT_ATTRIBUTES(string name, uint attrs)
            {
                Length = 0;
                RootDirectory = IntPtr.Zero;
                objectName = IntPtr.Zero;
                Attributes = attrs;
                SecurityDescriptor = IntPtr.Zero;
                SecurityQualityOfService = IntPtr.Zero;

                Length = Marshal.SizeOf(this);
                // Assigning through the property allocates the unmanaged block and copies the
                // UNICODE_STRING fields into it; the characters stay in that UNICODE_STRING's own
                // buffer.
                ObjectName = new UNICODE_STRING(name);
            }

            public UNICODE_STRING ObjectName
            {
                get
                {
                    // Returns a fresh copy read from the unmanaged block, so changes to the
                    // returned value reach the block only if assigned back.
                    return (UNICODE_STRING)Marshal.PtrToStructure(objectName, typeof(UNICODE_STRING));
                }
                set
                {
                    // The first assignment allocates a block sized to the struct; later ones reuse
                    // it, with fDeleteOld telling StructureToPtr to destroy the old contents
                    // before writing.
                    bool fDeleteOld = objectName != IntPtr.Zero;
                    if (!fDeleteOld)
                    {
                        objectName = Marshal.AllocHGlobal(Marshal.SizeOf(value));
                    }
                    Marshal.StructureToPtr(value, objectName, fDeleteOld);
                }
            }

            public void Dispose()
            {
                if (objectName != IntPtr.Zero)
                {
                    // Only the block holding the UNICODE_STRING fields is released; the character
                    // buffer it points to is left to the owner of that UNICODE_STRING.
                    Marshal.DestroyStructure(objectName, typeof(UNICODE_STRING));
                    Marshal.FreeHGlobal(objectName);
                    objectName = IntPtr.Zero;
                }
            }

        };

        /// <summary>
        /// Same layout as UNICODE_STRING but with single-byte characters, so lengths count
        /// characters; it serves as the source string for RtlAnsiStringToUnicodeString.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct ANSI_STRING : IDisposable
        {
            public ushort Length;
            public ushort MaximumLength;

            private IntPtr buffer;

            public ANSI_STRING(string s)
            {
                // For "abc" this gives Length 3 and MaximumLength 4, leaving room for the null
                // terminator.
                Length = (ushort)s.Length;
                MaximumLength = (ushort)(Length + 1);
                buffer = Marshal.StringToHGlobalAnsi(s);
            }

            public void Dispose()
            {
                Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;
            }

            public string Buffer
            {
                get
                {
                    if (buffer != IntPtr.Zero)
                    {
                        return Marshal.PtrToStringAnsi(buffer);
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
                set
                {
                    // The setter frees the previous buffer before allocating the new ANSI copy,
                    // but it leaves Length and MaximumLength unchanged, so callers set those
                    // themselves.
                    if (buffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal( buffer );
                    }
                    buffer = Marshal.StringToHGlobalAnsi( value );
                }
            }

        };
        #endregion

        #region "DLL Functions"
        /// <summary>
        /// LoadLibrary and GetProcAddress load ntdll at run time and find its exports by name;
        /// FreeLibrary releases the module in Dispose.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(String lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, String procName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Delegate types for the ntdll exports, each turned into a callable delegate from its raw
        /// address in the constructor with the StdCall convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint NtOpenSymbolicLinkObject(out IntPtr LinkHandle, uint DesiredAccess, [In] ref OBJECT_ATTRIBUTES ObjectAttributes);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate bool QuerySymbolicLink(IntPtr LinkHandle, ref UNICODE_STRING LinkTarget, out uint returnedLength);

        /// <summary>
        /// Passing true for AllocateDestinationString makes ntdll allocate the destination buffer,
        /// which must then be released with RtlFreeUnicodeString.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint RtlAnsiStringToUnicodeString([In, Out] ref UNICODE_STRING Destination, [In] ref ANSI_STRING Source, [In, MarshalAs(UnmanagedType.Bool)] bool AllocateDestinationString);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint RtlUnicodeStringToAnsiString([In, Out] ref ANSI_STRING Destination, [In] ref UNICODE_STRING Source, [In, MarshalAs(UnmanagedType.Bool)] bool AllocateDestinationString);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void RtlFreeUnicodeString(ref UNICODE_STRING UnicodeString);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void RtlFreeAnsiString(ref ANSI_STRING AnsiString);
        #endregion


        #region "Member Variables"
        /// <summary>
        /// Handle to ntdll; Zero makes both lookups return null at once.
        /// </summary>
        private IntPtr m_Module;
        private QuerySymbolicLink m_QuerySymbolicLinkDelegate;
        private RtlAnsiStringToUnicodeString m_RtlAnsiStringToUnicodeStringDelegate;
        private RtlUnicodeStringToAnsiString m_RtlUnicodeStringToAnsiStringDelegate;
        private RtlFreeUnicodeString m_RtlFreeUnicodeStringDelegate;
        private RtlFreeAnsiString m_RtlFreeAnsiStringDelegate;
        private NtOpenSymbolicLinkObject m_NtOpenSymbolicLinkObjectDelegate;
        private bool m_Disposed;
        #endregion

        #region "Constructors"
        /// <summary>
        /// Every delegate stays null when ntdll or that export cannot be found; without the module
        /// the lookups find nothing, with it they call the delegates without checking.
        /// </summary>
        public PciDeviceAddressHelper()
        {
            // Off Windows there is no ntdll: the module stays unloaded and the lookups find
            // nothing.
            if (!OperatingSystem.IsWindows())
            {
                return;
            }
            // Each successful LoadLibrary call adds a reference to the module, which Dispose(bool)
            // balances with one FreeLibrary call.
            m_Module = LoadLibrary("ntdll.dll");
            if (m_Module != IntPtr.Zero)
            {
                IntPtr pAddressOfFunctionToCall = GetProcAddress(m_Module, "NtQuerySymbolicLinkObject");
                if (pAddressOfFunctionToCall != IntPtr.Zero)
                {
                    m_QuerySymbolicLinkDelegate = (QuerySymbolicLink)Marshal.GetDelegateForFunctionPointer(
                        pAddressOfFunctionToCall,
                        typeof(QuerySymbolicLink));
                }

                pAddressOfFunctionToCall = GetProcAddress(m_Module, "RtlAnsiStringToUnicodeString");
                if (pAddressOfFunctionToCall != IntPtr.Zero)
                {
                    m_RtlAnsiStringToUnicodeStringDelegate = (RtlAnsiStringToUnicodeString)Marshal.GetDelegateForFunctionPointer(
                        pAddressOfFunctionToCall,
                        typeof(RtlAnsiStringToUnicodeString));
                }

                pAddressOfFunctionToCall = GetProcAddress(m_Module, "RtlUnicodeStringToAnsiString");
                if (pAddressOfFunctionToCall != IntPtr.Zero)
                {
                    m_RtlUnicodeStringToAnsiStringDelegate = (RtlUnicodeStringToAnsiString)Marshal.GetDelegateForFunctionPointer(
                        pAddressOfFunctionToCall,
                        typeof(RtlUnicodeStringToAnsiString));
                }

                pAddressOfFunctionToCall = GetProcAddress(m_Module, "RtlFreeUnicodeString");
                if (pAddressOfFunctionToCall != IntPtr.Zero)
                {
                    m_RtlFreeUnicodeStringDelegate = (RtlFreeUnicodeString)Marshal.GetDelegateForFunctionPointer(
                        pAddressOfFunctionToCall,
                        typeof(RtlFreeUnicodeString));
                }

                pAddressOfFunctionToCall = GetProcAddress(m_Module, "RtlFreeAnsiString");
                if (pAddressOfFunctionToCall != IntPtr.Zero)
                {
                    m_RtlFreeAnsiStringDelegate = (RtlFreeAnsiString)Marshal.GetDelegateForFunctionPointer(
                        pAddressOfFunctionToCall,
                        typeof(RtlFreeAnsiString));
                }

                pAddressOfFunctionToCall = GetProcAddress(m_Module, "NtOpenSymbolicLinkObject");
                if (pAddressOfFunctionToCall != IntPtr.Zero)
                {
                    m_NtOpenSymbolicLinkObjectDelegate = (NtOpenSymbolicLinkObject)Marshal.GetDelegateForFunctionPointer(
                        pAddressOfFunctionToCall,
                        typeof(NtOpenSymbolicLinkObject));
                }
            }
        }
        #endregion

        #region "IDisposable Support"
        /// <summary>
        /// Releases the ntdll handle; a second call does nothing because Dispose(bool) checks and
        /// sets m_Disposed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region "Public IF"
        // Device address info class
        public class PciDeviceAddressInfo
        {
            /// <summary>
            /// Taken from SPDRP_BUSNUMBER and narrowed from 32 to 16 bits.
            /// </summary>
            public ushort BusNumber;
            /// <summary>
            /// Device number is the high word of SPDRP_ADDRESS, and FunctionNumber below is its low
            /// word; fields stay 0 when a property cannot be read.
            /// </summary>
            public ushort DeviceNumber;
            public ushort FunctionNumber;
        }
        

        /// <summary>
        /// Builds "\GLOBAL??\" plus linkName without its leading dots and backslashes plus the
        /// instance in decimal; for @"\\.\Foo" and instance 0 that gives "\GLOBAL??\Foo0". It opens
        /// that link, reads the target and matches it to a PCI device. It returns null when ntdll
        /// is not loaded, the conversion fails, the open fails or no PCI device matches.
        /// </summary>
        public PciDeviceAddressInfo LookupBySymbolicLink( string linkName, UInt32 instance )
        {
            if (m_Module == IntPtr.Zero)
            {
                return null;
            }
            StringBuilder sb = null;
            UNICODE_STRING us = new UNICODE_STRING();
            PciDeviceAddressInfo addrInfo = null;

            try
            {
                // For @"\\.\Foo" (7 characters) maxLen is 21, while the name built from it is 14
                // characters; the value becomes the ANSI MaximumLength.
                int maxLen = linkName.Length + 14;  // room for the "\GLOBAL??\" prefix and the instance, a conservative estimate
                int linkStart = 0;

                ANSI_STRING name = new ANSI_STRING();
                // With attributes only, the constructor leaves the name pointer Zero; the name is
                // attached after the Unicode conversion below.
                OBJECT_ATTRIBUTES attr = new OBJECT_ATTRIBUTES(0);

                sb = new StringBuilder(maxLen);
                sb.Append("\\GLOBAL??\\");  // add global symlink prefix since it's not on the linkName prefix

                // skip past any leading '.' or '\' characters
                while((linkName[linkStart] == '\\') || (linkName[linkStart] == '.'))
                {
                    // Skips any mix of leading backslashes and dots such as a device prefix; an
                    // empty name, or one made only of these characters, runs past the end and
                    // throws IndexOutOfRangeException.
                    linkStart++;
                }    
                sb.Append(linkName.Substring(linkStart));

                sb.Append(instance);

                // Length and MaximumLength are set by hand because the Buffer setter only replaces
                // the characters; for ANSI text the byte count equals sb.Length.
                name.Length = (ushort)sb.Length;
                name.MaximumLength = (ushort)maxLen;
                name.Buffer = sb.ToString();

                // A nonzero status means the conversion failed; with true, ntdll allocates the
                // buffer for us, which the finally block frees.
                if (0 != m_RtlAnsiStringToUnicodeStringDelegate(ref us, ref name, true))
                {
                    // error converting names
                    return null;
                }

                attr.RootDirectory = IntPtr.Zero;
                // Copies the fields of us into the unmanaged block attr points to; the characters
                // themselves still live in the buffer ntdll allocated for us.
                attr.ObjectName = us;
                attr.Attributes = 0;

                IntPtr linkHandle;
                // 0x80000000 is the GENERIC_READ access right, and 0 is STATUS_SUCCESS; any other
                // status skips the query and leaves the result null.
                uint resultCode = m_NtOpenSymbolicLinkObjectDelegate(out linkHandle, 0x80000000, ref attr);
                if (0 == resultCode)
                {
                    // Allocates 256 null characters, then resets Length to 0 and MaximumLength to
                    // 128 bytes, so the query may write at most 64 characters into the buffer.
                    UNICODE_STRING retName = new UNICODE_STRING(new string('\0',256));
                    retName.Length = 0;
                    retName.MaximumLength = 128;
                    uint retLen;
                    m_QuerySymbolicLinkDelegate(linkHandle, ref retName, out retLen);
                    // Buffer stops at the first null, so the unused prefilled nulls end the target
                    // text; if nothing was written it reads as an empty string.
                    addrInfo = LookupAddressForDevice(retName.Buffer);
                }
            }
            finally
            {
                // Runs on every exit path, including the early return after a failed conversion,
                // so the buffer ntdll allocated for us is released.
                m_RtlFreeUnicodeStringDelegate(ref us);
                sb = null;
            }

            return addrInfo;
        }

        /// <summary>
        /// instance is an index among present devices exposing the deviceGuid interface class; the
        /// result is null when ntdll is not loaded or no device has that index, and otherwise any
        /// field whose property cannot be read stays 0.
        /// </summary>
        public PciDeviceAddressInfo LookupByGuid( Guid deviceGuid, UInt32 instance )
        {
            if (m_Module == IntPtr.Zero)
            {
                return null;
            }
            PciDeviceAddressInfo addrInfo = null;
            HardwareDevice.SP_DEVINFO_DATA deviceInfoData = new HardwareDevice.SP_DEVINFO_DATA();
            HardwareDevice.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new HardwareDevice.SP_DEVICE_INTERFACE_DATA();

            IntPtr classHandle = HardwareDevice.SetupDiGetClassDevs(ref deviceGuid, null, IntPtr.Zero, HardwareDevice.DIGCF_PRESENT | HardwareDevice.DIGCF_DEVICEINTERFACE);

            // SetupAPI only accepts these structs once cbSize holds their marshalled size.
            deviceInfoData.cbSize = (uint)Marshal.SizeOf(typeof(HardwareDevice.SP_DEVINFO_DATA));
            deviceInterfaceData.cbSize = Marshal.SizeOf(typeof(HardwareDevice.SP_DEVICE_INTERFACE_DATA));

            if (HardwareDevice.SetupDiEnumDeviceInfo(classHandle, instance, ref deviceInfoData))
            {
                addrInfo = new PciDeviceAddressInfo();

                UInt32 datatype;
                UInt32 reqd;
                UInt32[] busNumber = new UInt32[1];
                UInt16[] devFuncNumber = new UInt16[2];
                // The buffer size of 4 matches the single UInt32 element that receives
                // SPDRP_BUSNUMBER.
                using (AutoPin acquirePinBusNumber = new AutoPin(busNumber))
                {
                    // Get Bus Number
                    if (HardwareDevice.SetupDiGetDeviceRegistryProperty(classHandle, ref deviceInfoData,
                        HardwareDevice.SPDRP_BUSNUMBER, out datatype, acquirePinBusNumber.Ptr, 4, out reqd))
                    {
                        addrInfo.BusNumber = (UInt16)busNumber[0];
                    }
                }

                using (AutoPin acquirePinDevFuncNumber = new AutoPin(devFuncNumber))
                {
                    // Get Bus Dev and Func Numbers
                    if (HardwareDevice.SetupDiGetDeviceRegistryProperty(classHandle, ref deviceInfoData,
                        HardwareDevice.SPDRP_ADDRESS, out datatype, acquirePinDevFuncNumber.Ptr, 2 * (UInt32)devFuncNumber.Length, out reqd))
                    {
                        // The 4-byte address value is read as two little-endian words, so element
                        // 0 holds the low word and element 1 the high word; for 0x00030001 that
                        // gives device 3, function 1.
                        addrInfo.DeviceNumber = devFuncNumber[1];
                        addrInfo.FunctionNumber = devFuncNumber[0];
                    }
                }
            }

            // The device list is destroyed whether or not a device was found at that index.
            HardwareDevice.SetupDiDestroyDeviceInfoList(classHandle);    // we're done with this query, destroy the list

            return addrInfo;
        }


        // Dispose protected method
        protected void Dispose(bool disposing)
        {
            if (!m_Disposed)
            {
                // The flag is set before the module is freed, so later calls skip FreeLibrary.
                m_Disposed = true;
                if (m_Module != IntPtr.Zero)
                {
                    FreeLibrary(m_Module);
                }
            }
        }
        #endregion

        #region "Non-Public IF"
        /// <summary>
        /// Walks every present device enumerated by "PCI", reading each one's physical device
        /// object name and comparing it with pnpDeviceName; the first match gets its address filled
        /// in, and null means no device matched.
        /// </summary>
        private PciDeviceAddressInfo LookupAddressForDevice( string pnpDeviceName )
        {
            // Find the PCI location of the device we want to look at
            PciDeviceAddressInfo addrInfo = null;
            const UInt32 physicalDeviceObjectNameProperty = 14;
            HardwareDevice.SP_DEVINFO_DATA deviceInfoData = new HardwareDevice.SP_DEVINFO_DATA();
            HardwareDevice.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new HardwareDevice.SP_DEVICE_INTERFACE_DATA();
            IntPtr classHandle;
            UInt32 instance = 0;

            deviceInfoData.cbSize = (uint)Marshal.SizeOf(typeof(HardwareDevice.SP_DEVINFO_DATA));
            deviceInterfaceData.cbSize = Marshal.SizeOf(typeof(HardwareDevice.SP_DEVICE_INTERFACE_DATA));

            Guid nullGuid = Guid.Empty;
            // An empty GUID with DIGCF_ALLCLASSES and the "PCI" enumerator selects every present
            // PCI-enumerated device, whatever its setup class.
            classHandle = HardwareDevice.SetupDiGetClassDevs(ref nullGuid, "PCI", IntPtr.Zero, HardwareDevice.DIGCF_PRESENT | HardwareDevice.DIGCF_ALLCLASSES);
            while (HardwareDevice.SetupDiEnumDeviceInfo(classHandle, instance, ref deviceInfoData))
            {
                // Query for the name of each device under the PCI class
                UInt32 datatype;
                UInt32 reqd;
                // A fresh zeroed buffer for each device, so no text from the previous device
                // carries over.
                byte[] byteArray = new byte[260];

                using (AutoPin acquirePin = new AutoPin(byteArray))
                {
                    if (HardwareDevice.SetupDiGetDeviceRegistryProperty(classHandle, ref deviceInfoData,
                        physicalDeviceObjectNameProperty, out datatype, acquirePin.Ptr, (UInt32)byteArray.Length, out reqd))
                    {
                        if ( String.Compare(pnpDeviceName, Encoding.ASCII.GetString( byteArray ) ) == 0)
                        {
                            // found our device, get the address info and exit
                            addrInfo = new PciDeviceAddressInfo();

                            UInt32[] busNumber = new UInt32[1];
                            UInt16[] devFuncNumber = new UInt16[2];
                            using (AutoPin acquirePinBusNumber = new AutoPin(busNumber))
                            {
                                // Get Bus Number
                                if (HardwareDevice.SetupDiGetDeviceRegistryProperty(classHandle, ref deviceInfoData,
                                    HardwareDevice.SPDRP_BUSNUMBER, out datatype, acquirePinBusNumber.Ptr, 4, out reqd))
                                {
                                    // Narrowed from 32 to 16 bits as in LookupByGuid.
                                    addrInfo.BusNumber = (UInt16)busNumber[0];
                                }
                            }

                            // Get Bus Dev and Func Numbers
                            using (AutoPin acquirePinDevFuncNumber = new AutoPin(devFuncNumber))
                            {
                                // Get Bus Dev and Func Numbers
                                if (HardwareDevice.SetupDiGetDeviceRegistryProperty(classHandle, ref deviceInfoData,
                                    HardwareDevice.SPDRP_ADDRESS, out datatype, acquirePinDevFuncNumber.Ptr, 2 * (UInt32)devFuncNumber.Length, out reqd))
                                {
                                    // High word is the device and low word is the function, as in
                                    // LookupByGuid.
                                    addrInfo.DeviceNumber = devFuncNumber[1];
                                    addrInfo.FunctionNumber = devFuncNumber[0];
                                }
                                // This break leaves the while loop, because using is not a loop,
                                // so enumeration stops at the first match whether or not the
                                // address could be read.
                                break;
                            }
                        }
                    }
                }
                // The index advances for every device; the loop ends when SetupDiEnumDeviceInfo
                // reports that no device exists at that index.
                instance += 1;
            }

            HardwareDevice.SetupDiDestroyDeviceInfoList(classHandle);    // we're done with this query, destroy the list

            return addrInfo;
        }
        #endregion
    }
}
