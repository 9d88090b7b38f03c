/*
 * Public rotation wrapper: checks the source for null, stores in m_bitmap a core LfRotatedBitmap
 * that turns its CoreBitmap clockwise by rotationAngle, and disposes itself if that throws.
 */
using System;
using VelroNex.Core;

namespace VelroNex {
    public class LfiRotatedBitmap : LfiBitmapSource {
        protected LfiRotatedBitmap() {}

        public LfiRotatedBitmap(LfiBitmapSource source, double rotationAngle, LfiRotationOptions options) {
            bool bAllocated = false;

            try {
                if (null == source) {
                    throw new ArgumentNullException("source");
                }
                // A NaN or infinite angle is rejected inside the core rotation with
                // ArgumentOutOfRangeException, which passes through here.
                m_bitmap = new LfRotatedBitmap(source.CoreBitmap, rotationAngle, options);
                bAllocated = true;
            } finally {
                if (!bAllocated) {
                    Dispose(true);
                }
            }
        }

        protected override System.Windows.Freezable CreateInstanceCore() {
            return new LfiRotatedBitmap();
        }
    }
}
