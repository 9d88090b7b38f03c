/*
 * Resizes a bitmap to a new pixel size through WIC scaling, keeping the source dpi. One
 * constructor takes a display size in device-independent units of 1/96 inch and converts it to
 * pixels with the source dpi; the other takes pixels directly. Both validate, hand off to DoResize
 * and dispose the half-built object if anything throws. CheckSource and Build collect the same
 * null and disposed checks and dispose-on-failure pattern for the other transforms, which pass
 * their pixel work in as a delegate.
 */
using System;
using System.Runtime.CompilerServices;
using msclr;
using VelroNex;
using VelroNex.Internal;

namespace VelroNex.Core {
    public partial class LfResizedBitmap : LfBitmapSource {
        protected LfResizedBitmap() {}

        public LfResizedBitmap(LfBitmapSource source, double newWidth, double newHeight, LfiResizeOptions options) {
            bool bAllocated = false;

            try {
                if (null == source) {
                    throw new ArgumentNullException("source");
                }

                double fDpiX = source.DpiX;
                double fDpiY = source.DpiY;
                // Pixels are dpi times size over 96, rounded by adding 0.5 before truncating: at
                // 144 dpi a width of 100 gives 150 pixels, at 96 dpi it stays 100.
                int nNewPixelWidth = (int) (fDpiX * newWidth / 96.0 + 0.5);
                int nNewPixelHeight = (int) (fDpiY * newHeight / 96.0 + 0.5);
                // Pixel sizes outside 1 to 500000 are refused, so zero or negative requested sizes
                // end here.
                if (nNewPixelWidth <= 0 || nNewPixelWidth > 500000) {
                    throw new ArgumentOutOfRangeException("newWidth");
                }
                if (nNewPixelHeight <= 0 || nNewPixelHeight > 500000) {
                    throw new ArgumentOutOfRangeException("newHeight");
                }

                DoResize(source, nNewPixelWidth, nNewPixelHeight, options);
                // Set only after DoResize returns, so the finally block disposes this object
                // whenever validation or resizing throws.
                bAllocated = true;
            } finally {
                if (!bAllocated) {
                    Dispose(true);
                }
            }
        }

        public LfResizedBitmap(LfBitmapSource source, int newPixelWidth, int newPixelHeight, LfiResizeOptions options) {
            bool bAllocated = false;

            try {
                if (null == source) {
                    throw new ArgumentNullException("source");
                }

                // A source whose m_pBitmapSrc tests false is treated as disposed and refused
                // before any WIC work.
                if (!source.m_pBitmapSrc) {
                    throw new ArgumentException("The LfBitmapSource instance has been disposed.", "source");
                }

                if (newPixelWidth <= 0 || newPixelWidth > 500000) {
                    throw new ArgumentOutOfRangeException("newPixelWidth");
                }
                if (newPixelHeight <= 0 || newPixelHeight > 500000) {
                    throw new ArgumentOutOfRangeException("newPixelHeight");
                }

                DoResize(source, newPixelWidth, newPixelHeight, options);
                bAllocated = true;
            } finally {
                if (!bAllocated) {
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// Interpolating scaling is requested only when options has the AllowInterpolation bit; no
        /// other bit is looked at.
        /// </summary>
        private unsafe void DoResize(LfBitmapSource source, int newPixelWidth, int newPixelHeight, LfiResizeOptions options) {
            // The pixel size changes and the dpi is kept, so the display size follows the pixels.
            bool interpolate = (options & LfiResizeOptions.AllowInterpolation) != 0;
            Wic.Attach(this, Wic.Scale(Wic.Source(source), newPixelWidth, newPixelHeight, interpolate), source.DpiX, source.DpiY);
        }

        /// <summary>
        /// The source checks above, shared by the other transforms.
        /// </summary>
        internal static void CheckSource(LfBitmapSource source) {
            if (null == source) {
                throw new ArgumentNullException("source");
            }
            if (!source.m_pBitmapSrc) {
                throw new ArgumentException("The LfBitmapSource instance has been disposed.", "source");
            }
        }

        /// <summary>
        /// Runs a transform constructor's work after CheckSource; any throw disposes the partly
        /// built target, as the constructors above do.
        /// </summary>
        internal static void Build(LfBitmapSource target, LfBitmapSource source, Action work) {
            bool bAllocated = false;

            try {
                CheckSource(source);
                work();
                bAllocated = true;
            } finally {
                if (!bAllocated) {
                    // Disposal runs only when CheckSource or work threw, so a caller never
                    // receives a partly built target.
                    target.Dispose();
                }
            }
        }
    }
}
