// Stand-in for the ObjCRuntime namespace of the macOS bindings (no macOS here): only what this project uses.
using System;

namespace ObjCRuntime
{
    /// <summary>
    /// A native object handle. Nothing native exists here, so every handle is Zero.
    /// </summary>
    public struct NativeHandle
    {
        public static readonly NativeHandle Zero = new NativeHandle(IntPtr.Zero);

        readonly IntPtr _handle;

        public NativeHandle(IntPtr handle)
        {
            _handle = handle;
        }

        public static implicit operator IntPtr(NativeHandle value)
        {
            return value._handle;
        }

        public static implicit operator NativeHandle(IntPtr value)
        {
            return new NativeHandle(value);
        }
    }
}
