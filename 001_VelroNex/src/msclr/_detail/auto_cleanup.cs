/*
 * Two owning wrappers for native WIC interface pointers, one for a bitmap and one for a bitmap
 * lock, built the same way. Each holds one reference: the pointer constructor takes over the
 * reference it is given, the copy constructor adds its own with AddRef, and Dispose gives it back
 * through Wic.Release and clears the field. op_MemberSelection returns the raw pointer without
 * adding a reference, so that pointer is usable only while the wrapper still holds it.
 */
using System;
using System.Runtime.CompilerServices;

namespace msclr._detail {
    internal partial class NativeBitmapHandle : IDisposable {
        private unsafe IWICBitmap* ptr;

        public unsafe NativeBitmapHandle(IWICBitmap* p) {
            ptr = p;
        }

        /// <summary>
        /// Shares the other's pointer, adding a reference of its own.
        /// </summary>
        public unsafe NativeBitmapHandle(NativeBitmapHandle other) {
            ptr = other.ptr;
            if (ptr != null) {
                // Without this AddRef both wrappers would release one single reference.
                System.Runtime.InteropServices.Marshal.AddRef((IntPtr)ptr);
            }
        }

        public unsafe void ReleasePointer() {
            VelroNex.Internal.Wic.Release(ptr);
            // Clearing the field means a later Dispose passes null instead of the pointer already
            // released.
            ptr = null;
        }

        [SpecialName]
        public unsafe IWICBitmap* op_MemberSelection() {
            return ptr;
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                ReleasePointer();
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal partial class NativeBitmapLockHandle : IDisposable {
        private unsafe IWICBitmapLock* ptr;

        public unsafe NativeBitmapLockHandle(IWICBitmapLock* p) {
            ptr = p;
        }

        /// <summary>
        /// Shares the other's pointer, adding a reference of its own.
        /// </summary>
        public unsafe NativeBitmapLockHandle(NativeBitmapLockHandle other) {
            ptr = other.ptr;
            if (ptr != null) {
                System.Runtime.InteropServices.Marshal.AddRef((IntPtr)ptr);
            }
        }

        public unsafe void ReleasePointer() {
            VelroNex.Internal.Wic.Release(ptr);
            ptr = null;
        }

        [SpecialName]
        public unsafe IWICBitmapLock* op_MemberSelection() {
            return ptr;
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                ReleasePointer();
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
