/*
 * Public wrapper that checks the source for null, wraps a core LfInvertedColorBitmap built from
 * its CoreBitmap in m_bitmap, and disposes itself if that throws.
 */
using System;
using VelroNex.Core;

namespace VelroNex {
    public class LfiInvertedColorBitmap : LfiBitmapSource {
        protected LfiInvertedColorBitmap() {}
        public LfiInvertedColorBitmap(LfiBitmapSource source) {
            bool bAllocated = false;

            try {
                if (null == source) {
                    throw new ArgumentNullException("source");
                }

                m_bitmap = new LfInvertedColorBitmap(source.CoreBitmap);
                bAllocated = true;
            } finally {
                if (!bAllocated) {
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// Freezable cloning gets a blank instance from the protected constructor.
        /// </summary>
        protected override System.Windows.Freezable CreateInstanceCore() {
            return new LfiInvertedColorBitmap();
        }
    }
}
