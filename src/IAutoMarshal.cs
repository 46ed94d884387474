/*
 * Lets an object supply a native pointer through GetPtr and release it through FreePtr.
 */
using System;

namespace HwMgr
{
    public interface IAutoMarshal
    {
        IntPtr GetPtr ();
        void FreePtr ();
    }
}
