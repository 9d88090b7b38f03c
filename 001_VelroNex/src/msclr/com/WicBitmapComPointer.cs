/*
 * Holds an IWICBitmap as a runtime callable wrapper. Attach wraps the raw pointer with
 * Marshal.GetUniqueObjectForIUnknown, which takes the wrapper's own reference, so the caller still
 * owns and releases the pointer it passed. Release and Dispose end that reference through
 * ReleaseComObject and leave the holder empty, so it can be attached again. GetInterface and
 * op_MemberSelection hand out fresh references.
 */
using System;
using System.Runtime.InteropServices;
using msclr._detail;

namespace msclr.com
{
    internal unsafe partial class WicBitmapComPointer : IDisposable
    {
        private object obj_rcw;

        public WicBitmapComPointer()
        {
            obj_rcw = null;
        }

        private void ReleaseRcw()
        {
            if (obj_rcw != null)
            {
                Marshal.ReleaseComObject(obj_rcw);
                obj_rcw = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                ReleaseRcw();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Attach(IWICBitmap* _right)
        {
            // A holder takes one object at a time. LfWriteableBitmap.AttachBitmap calls Release
            // before Attach for this reason.
            if (obj_rcw != null)
                throw new InvalidOperationException("COM::ptr.Attach");
            // A null pointer leaves the holder empty rather than failing.
            if (_right != null)
                obj_rcw = Marshal.GetUniqueObjectForIUnknown(new IntPtr(_right));
        }

        public void Release()
        {
            if (obj_rcw != null)
            {
                Marshal.ReleaseComObject(obj_rcw);
                obj_rcw = null;
            }
        }

        /// <summary>
        /// Returns a new reference to the wrapped IWICBitmap (the caller releases it), or null.
        /// </summary>
        public IWICBitmap* GetInterface()
        {
            return (IWICBitmap*)VelroNex.Internal.Wic.Query(obj_rcw, IWICBitmap.IID);
        }

        public void op_MemberSelection(ref NativeBitmapHandle p)
        {
            // The temporary handle owns the reference from GetInterface. Disposing it in finally
            // balances that reference once p holds its own copy.
            NativeBitmapHandle handle = new NativeBitmapHandle(GetInterface());
            try
            {
                p = new NativeBitmapHandle(handle);
            }
            finally
            {
                handle.Dispose();
            }
        }
    }
}
