/*
 * Public resizing wrapper with one constructor for a display size and one for a pixel size. Each
 * checks the source for null, stores in m_bitmap a core LfResizedBitmap built from its CoreBitmap,
 * and disposes itself if that throws.
 */
using System;
using VelroNex.Core;

namespace VelroNex {
    public class LfiResizedBitmap : LfiBitmapSource {
        protected LfiResizedBitmap() {}

        public LfiResizedBitmap(LfiBitmapSource source, double newWidth, double newHeight, LfiResizeOptions options) {
            bool bAllocated = false;

            try {
                if (null == source) {
                    throw new ArgumentNullException("source");
                }

                // The range checks and the display-unit to pixel conversion happen in the core
                // constructor, so their exceptions surface here.
                m_bitmap = new LfResizedBitmap(source.CoreBitmap, newWidth, newHeight, options);
                bAllocated = true;
            } finally {
                if (!bAllocated) {
                    Dispose(true);
                }
            }
        }

        public LfiResizedBitmap(LfiBitmapSource source, int newPixelWidth, int newPixelHeight, LfiResizeOptions options) {
            bool bAllocated = false;

            try {
                if (null == source) {
                    throw new ArgumentNullException("source");
                }

                m_bitmap = new LfResizedBitmap(source.CoreBitmap, newPixelWidth, newPixelHeight, options);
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
            return new LfiResizedBitmap();
        }
    }
}
