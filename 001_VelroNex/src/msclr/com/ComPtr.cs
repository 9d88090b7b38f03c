using System;
using System.Runtime.InteropServices;
using msclr._detail;

namespace msclr.com
{
    /// <summary>
    /// A managed wrapper for a native COM interface pointer.
    /// This object holds a reference to the runtime callable wrapper of the pointer.
    /// </summary>
    internal partial class ComPtr : IDisposable
    {
        private object obj_rcw;

        /// <summary>
        /// Initializes a new instance of the <see cref="ComPtr"/> class
        /// without providing an underlying COM interface pointer.
        /// </summary>
        public ComPtr()
        {
            obj_rcw = null;
        }

        /// <summary>
        /// Release COM RCW reference.
        /// </summary>
        public void Release()
        {
            // Copied to a local before the null check, and the field is cleared after release so a
            // second Release or Dispose does nothing.
            object rcw = obj_rcw;
            if (rcw != null)
            {
                Marshal.ReleaseComObject(rcw);
                obj_rcw = null;
            }
        }

        /// <summary>
        /// Wraps a COM interface pointer; the wrapper takes a reference of its own, so the
        /// caller still releases the one it passed.
        /// </summary>
        /// <param name="_right">
        /// Native COM interface pointer.
        /// </param>
        public unsafe void Attach(IWICBitmapSource* _right)
        {
            // Attaching over a live wrapper would leak its reference, so this throws instead.
            if (obj_rcw != null)
                throw new InvalidOperationException("COM::ptr.Attach");

            if (_right != null)
            {
                IntPtr iunknown = new IntPtr(_right);
                // A unique wrapper is requested so that ReleaseComObject on it cannot release a
                // wrapper shared with other managed code.
                obj_rcw = Marshal.GetUniqueObjectForIUnknown(iunknown);
            }
        }

        /// <summary>
        /// Gets a boolean indicating whether this object instance is invalid,
        /// that is, whether it wraps no COM interface pointer.
        /// </summary>
        public static bool operator !(ComPtr p)
        {
            // Returns true when no interface is wrapped, mirroring the native "!ptr" test.
            return p.obj_rcw == null;
        }

        /// <summary>
        /// Returns a new reference to the wrapped IWICBitmapSource (the caller releases it), or null.
        /// </summary>
        public unsafe IWICBitmapSource* GetInterface()
        {
            return (IWICBitmapSource*)VelroNex.Internal.Wic.Query(obj_rcw, IWICBitmapSource.IID);
        }

        private unsafe void assign(IWICBitmapSource* right)
        {
            if (right != null)
            {
                IntPtr iunknown = new IntPtr(right);
                obj_rcw = Marshal.GetUniqueObjectForIUnknown(iunknown);
            }
        }

        public unsafe void op_MemberSelection(ref WicBitmapSourcePointer result)
        {
            // The temporary wrapper is disposed on leaving the block; result holds its own copy
            // made from it.
            using (WicBitmapSourcePointer current = new WicBitmapSourcePointer(GetInterface()))
            {
                result = new WicBitmapSourcePointer(current);
            }
        }

        public unsafe ComPtr op_Assign(IWICBitmapSource* _right)
        {
            Attach(_right);
            return this;
        }

        private void ReleaseOnDispose()
        {
            object rcw = obj_rcw;
            if (rcw != null)
            {
                Marshal.ReleaseComObject(rcw);
                obj_rcw = null;
            }
        }

        private void destroy()
        {
            // Unlike Release, this has no null check and passes obj_rcw to ReleaseComObject even
            // when nothing is attached.
            Marshal.ReleaseComObject(obj_rcw);
            obj_rcw = null;
        }

        private bool valid()
        {
            return obj_rcw != null;
        }

        /// <summary>
        /// Only explicit disposal releases the wrapper; no finalizer is declared here, so an
        /// undisposed wrapper is left to the runtime.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseOnDispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
