/*
 * Owns one counted reference to a native IWICBitmapSource. The pointer constructor adopts the
 * caller's reference without adding one. The copy constructor shares the other's pointer and adds
 * its own reference. ReleasePointer and Dispose give that reference back.
 */
using System;
using msclr.com;

namespace msclr._detail
{
    internal unsafe partial class WicBitmapSourcePointer : IDisposable
    {
        IWICBitmapSource* ptr;
        public WicBitmapSourcePointer(IWICBitmapSource* p)
        {
            ptr = p;
        }

        /// <summary>
        /// Shares the other's pointer, adding a reference of its own.
        /// </summary>
        public WicBitmapSourcePointer(WicBitmapSourcePointer other)
        {
            ptr = other.ptr;
            // The null check keeps an empty wrapper copyable.
            if (ptr != null)
                System.Runtime.InteropServices.Marshal.AddRef((IntPtr)ptr);
        }

        public void ReleasePointer()
        {
            VelroNex.Internal.Wic.Release(ptr);
            // The cleared field makes op_MemberSelection return null afterwards.
            ptr = null;
        }

        public IWICBitmapSource* op_MemberSelection()
        {
            // Borrowed: no reference is added, so the caller must not release it.
            return ptr;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                ReleasePointer();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
