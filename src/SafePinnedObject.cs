using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace HwMgr
{
    /// <summary>
    /// Keeps the object pinned for as long as the handle is open. The handle value is the pinned
    /// address, moved forward by the element offset for arrays.
    /// </summary>
    public sealed class SafePinnedObject : SafeHandleZeroOrMinusOneIsInvalid
    {
        GCHandle m_GCHandle;
        Int32 m_Length;
        Int32 m_Offset;

        // This type of SafeHandle manages resource based on the provided object
        // The resource management consists of holding a reference count for the object as long as its address is needed
        // Optionally supply the length of the object if you don't want it to be based on the CLR SizeOf the type
        // You may also supply an offset if the desired pointer is not to the start of the object
        public SafePinnedObject(object obj, Int32 length=0, Int32 offset=0)
            : base(true)
        {
            // if there is no object there's nothing to manage
            if(null == obj)
            {
                // The handle stays zero, so IsInvalid is true, Target returns null, Size returns 0
                // and SafeHandle never calls ReleaseHandle.
                return;
            }

            m_Length = length;
            m_Offset = offset;

            // Both checks run before GCHandle.Alloc, so a rejected argument leaves nothing pinned.
            if(m_Length < 0)
            {
                throw new ArgumentException("SafePinnedObject() - Length parameter is less than '0': length - "+m_Length, "length");
            }

            if(m_Offset < 0)
            {
                throw new ArgumentException("SafePinnedObject() - Offset parameter is less than '0': offset - "+m_Offset, "offset");
            }

            // Find the true address of the pinned object
            m_GCHandle = GCHandle.Alloc(obj, GCHandleType.Pinned);

            // need to find out if the object is actually an array or is a single object
            if (obj.GetType().IsArray)
            {
                Array arrayObj = (Array)obj;

                // compute the address offset, make sure it is positive
                Int32 indexOffset = (m_Offset > 0) ? m_Offset : 0;

                
                // based on the address of the pinned object calculate the address of the index inside the array
                IntPtr start = new IntPtr(m_GCHandle.AddrOfPinnedObject().ToInt64() + (Marshal.SizeOf(arrayObj.GetType().GetElementType()) * indexOffset));

                // finally set the actual handle that was held by the SafeHandle parent
                SetHandle(start);
            }
            else
            {
                // For a single object the offset is ignored and the handle is its start address.
                SetHandle(m_GCHandle.AddrOfPinnedObject());
            }
        }

        /// <summary>
        /// Property retrieves the object based on the stored GCHandle.  Use this to determine the type of the object
        /// to compute the Size, if that property is not set.
        /// </summary>
        public object Target
        {
            get
            {
                // if it's invalid there's nothing to return
                if(IsInvalid)
                {
                    return null;
                }

                return m_GCHandle.Target;
            }
        }
        
        /// <summary>
        /// Property retrieves the size of the object referenced by the handle.  Returns 0 if no object is found.
        /// 
        /// For lightweight objects, it's possible to compute this field during type initialization, making this
        /// very fast.  However, if the length field was supplied during the object construction, then that size
        /// is respected and returned.
        /// 
        /// Objects that are statically typed and known by the CLR can have their size delegated to the CLR, by calling
        /// the SizeOf() method.  Arrays will need to be sized based on the length argument passed in, or the SizeOf each index
        /// multiplied by the number of elements from the offset to the end of the array.
        /// </summary>
        public UInt32 Size
        {
            get
            {
                Object selfObject = Target;

                if (null == selfObject)
                {
                    return 0;
                }

                if (!selfObject.GetType().IsArray)
                {
                    return (UInt32)Marshal.SizeOf(selfObject);
                }
                else
                {
                    Array selfArray = (Array)selfObject;
                    // With length 0 the size covers the elements from the offset to the end. A ushort[10]
                    // with offset 0 and length 0 gives 20 bytes, and with length 4 gives 8.
                    return (UInt32)(((m_Length > 0) ? m_Length : Math.Max(0, selfArray.Length - m_Offset))
                                    * Marshal.SizeOf(selfArray.GetType().GetElementType()));
                }
            }
        }

        /// <summary>
        /// Clears the address before unpinning so the handle never refers to memory the GC may
        /// move.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            SetHandle(IntPtr.Zero);

            m_GCHandle.Free();

            return true;
        }
    }
}
