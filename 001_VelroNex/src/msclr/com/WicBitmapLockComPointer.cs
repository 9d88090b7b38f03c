/*
 * Holds an IWICBitmapLock as a runtime callable wrapper, following the same pattern as the bitmap
 * holder. LfWriteableBitmap keeps the lock here from its first Lock to its matching last Unlock.
 * Releasing the wrapper therefore ends the WIC lock on the bitmap. Attach adds the wrapper's own
 * reference, so Lock can release its raw pointer right after attaching.
 */
using System;
using System.Runtime.InteropServices;
using msclr._detail;

namespace msclr.com
{
    internal unsafe partial class WicBitmapLockComPointer : IDisposable
    {
        private object obj_rcw;

        public WicBitmapLockComPointer()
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

        public void Attach(IWICBitmapLock* _right)
        {
            // Only one lock may be held; LfWriteableBitmap attaches only when its lock count is 0.
            if (obj_rcw != null)
                throw new InvalidOperationException("COM::ptr.Attach");
            if (_right != null)
                obj_rcw = Marshal.GetUniqueObjectForIUnknown(new IntPtr(_right));
        }

        public void Release()
        {
            if (obj_rcw != null)
            {
                // After this the holder is empty, so a later Release or Dispose does nothing.
                Marshal.ReleaseComObject(obj_rcw);
                obj_rcw = null;
            }
        }

        /// <summary>
        /// Returns a new reference to the wrapped IWICBitmapLock (the caller releases it), or null.
        /// </summary>
        public IWICBitmapLock* GetInterface()
        {
            return (IWICBitmapLock*)VelroNex.Internal.Wic.Query(obj_rcw, IWICBitmapLock.IID);
        }

        public void op_MemberSelection(ref NativeBitmapLockHandle p)
        {
            // Balances the reference from GetInterface by disposing this temporary after p takes
            // its own copy.
            NativeBitmapLockHandle handle = new NativeBitmapLockHandle(GetInterface());
            try
            {
                p = new NativeBitmapLockHandle(handle);
            }
            finally
            {
                handle.Dispose();
            }
        }
    }
}
