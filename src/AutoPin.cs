using System;
using System.Runtime.InteropServices;
using System.Linq;

namespace HwMgr
{
    /// <summary>
    /// Gives native code a stable pointer to a managed object for as long as this wrapper lives.
    /// Dispose releases whatever pin or unmanaged copy the constructor made.
    /// </summary>
    public class AutoPin : IDisposable
    {
        enum PinType { pinned, marshalled, autoMarshalled, prePinned, ArraySegmentPinned, nullObject};
        private IntPtr ptr;                                 // pointer to pinned, marshalled or prepinned object
        private GCHandle pinnedHandle;                      // handle to pinned object
        private bool disposed;                              // object has been disposed
        PinType m_pinType;                                  // info on type of pin
        IAutoMarshal m_AutoMarshalObject;                   // ref to automashalled object, if any
        
        //  constructors
        
        //  standard adapter type auto-pin constructor
        public AutoPin(object obj)                      
        {
            if (obj != null)                                        // don't waste time if object is null
            {
                Type t = obj.GetType();
                // This test must come before the IsPrimitive branch, because IntPtr counts as
                // primitive. Otherwise the box would be pinned and Ptr would return the box's
                // address instead of the pointer value.
                if (obj is IntPtr)                                  // already pinned variable, just adopt it
                {
                    ptr = (IntPtr)obj;                              // adopt prepinned variable
                    m_pinType = PinType.prePinned;
                }
                else if (t.GetInterface("IAutoMarshal") != null)     // is an IAutoMarshalObject
                {
                    m_AutoMarshalObject = obj as IAutoMarshal;      // get interface ref
                    m_pinType = PinType.autoMarshalled;             // mark as autoMarshalled object
                }
                else if (t.IsArray || t.IsPrimitive)                // array or primitive, pin in place
                {
                    // For a primitive this pins the boxed copy held by obj, not the caller's own
                    // variable.
                    pinnedHandle = GCHandle.Alloc(obj, GCHandleType.Pinned);
                    ptr = IntPtr.Zero;
                    m_pinType = PinType.pinned;
                }
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ArraySegment<>))
                {
                    Type et = t.GetGenericArguments()[0];   // need length of element type
                    var av = t.GetProperty("Array").GetValue(obj, null);
                    Int32 offs = (Int32)t.GetProperty("Offset").GetValue(obj, null);
                    pinnedHandle = GCHandle.Alloc(av, GCHandleType.Pinned);
                    // Byte offset of the segment start: for example, Offset 3 in an int segment
                    // gives 3 * 4 = 12 bytes past the array start.
                    Int32 displacement = offs * Marshal.SizeOf(et);
                    ptr = IntPtr.Add(pinnedHandle.AddrOfPinnedObject(), displacement);
                    m_pinType = PinType.ArraySegmentPinned;
                }
                else                                                // unknown type, must marshal
                {
                    m_pinType = PinType.marshalled;
                    // The unmanaged copy is sized by the marshalled layout. Writes made through
                    // Ptr stay in this copy, since nothing copies them back into obj.
                    ptr = Marshal.AllocHGlobal(Marshal.SizeOf(obj));
                    // false because the block is freshly allocated and holds no old contents to
                    // destroy.
                    Marshal.StructureToPtr(obj, ptr, false);
                }
            }
            else
            {
                m_pinType = PinType.nullObject;
                ptr = IntPtr.Zero;
            }
        }

        //  destructor
        ~AutoPin()
        {
            Dispose(false);
        }
        
        /// <summary>
        /// Auto-marshalled objects are asked for their pointer on every read. A null object, or any
        /// unmatched type, yields IntPtr.Zero.
        /// </summary>
        public IntPtr Ptr
        {
            get 
            { 
                switch(m_pinType)
                {
                    case PinType.autoMarshalled:
                        return (m_AutoMarshalObject.GetPtr());     // automarshalled is typical user type

                    case PinType.marshalled:
                        return ptr;                             // marshalled has separate ptr to alloc

                    case PinType.pinned:
                        return pinnedHandle.AddrOfPinnedObject();

                    case PinType.prePinned:
                    case PinType.ArraySegmentPinned:
                        return ptr;         // prepinned or  ArraySegment objects don't need to use our GCHandle/unsafe

                    default:
                        return (IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// Implementation of IDisposable. 
        /// Do not make this method virtual.
        /// A derived class should not be able to override this method.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Take this object off finalization queue to prevent finalization code 
            // for this object from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose(bool disposing) executes in two distinct scenarios.
        /// If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// If disposing equals false, the method has been called by the 
        /// runtime from inside the finalizer and you should not reference 
        /// other objects. Only unmanaged resources can be disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Runs from both an explicit Dispose and the finalizer, so each release must happen at
            // most once.
            if (!this.disposed)
            {
                switch(m_pinType)
                {
                    case PinType.autoMarshalled:
                        m_AutoMarshalObject.FreePtr();      // delegate to the assigned class
                        break;

                    case PinType.marshalled:
                        if (ptr != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(ptr);           // free memory alloced by marshalling
                        }
                        break;

                    case PinType.pinned:
                        pinnedHandle.Free();                 // unpins the internal variable
                        break;

                    case PinType.prePinned:                 // C# pins these at fixed location, no need to unpin
                        break;
                    
                    case PinType.ArraySegmentPinned:
                        // Cleared so that Ptr returns IntPtr.Zero after disposal.
                        ptr = IntPtr.Zero;                  // we pinned the segment, not the user
                        pinnedHandle.Free();                // unpins the segment variable
                        break;

                    default:
                        break;
                }
            }
            disposed = true;
        }

    }
}
