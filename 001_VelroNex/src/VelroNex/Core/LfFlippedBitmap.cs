/*
 * Mirrors a source horizontally, vertically or both through WIC, then can turn the result by an
 * angle. Both constructors check that the source is non-null and not disposed, then call DoFlip.
 * If any step throws, the passed flag stays false and Dispose(true) releases the partly built
 * object before the exception leaves the constructor.
 */
using System;
using msclr;
using msclr.com;
using System.Windows;
using VelroNex.Internal;

namespace VelroNex.Core
{
    public partial class LfFlippedBitmap : LfBitmapSource
    {
        protected LfFlippedBitmap()
        {
        }

        public LfFlippedBitmap(LfBitmapSource source, int rotationAngle, LfiFlipOptions options)
        {
            bool passed = false;
            try
            {
                if (source == null)
                    throw new ArgumentNullException("source");
                // A source whose native pointer is released marks a disposed LfBitmapSource.
                if (!source.m_pBitmapSrc)
                    throw new ArgumentException("The LfBitmapSource instance has been disposed.", "source");

                // Validation precedes DoFlip, so a null or disposed source never reaches WIC.
                DoFlip(source, rotationAngle, options);

                passed = true;
            }
            finally
            {
                // Runs only when an exception is on its way out, since passed is set after the
                // last step.
                if (!passed)
                    Dispose(true);
            }
        }

        public LfFlippedBitmap(LfBitmapSource source, LfiFlipOptions options)
        {
            bool passed = false;
            try
            {
                if (source == null)
                    throw new ArgumentNullException("source");
                if (!source.m_pBitmapSrc)
                    throw new ArgumentException("The LfBitmapSource instance has been disposed.", "source");

                // An angle of 0 makes DoFlip skip LfRotatedBitmap, leaving a pure flip.
                DoFlip(source, 0, options);

                passed = true;
            }
            finally
            {
                if (!passed)
                    Dispose(true);
            }
        }

        /// <summary>
        /// WIC flips the source; a nonzero angle (clockwise degrees) then turns the flipped image
        /// whole, through LfRotatedBitmap.
        /// </summary>
        private unsafe void DoFlip(LfBitmapSource source, int rotationAngle, LfiFlipOptions options)
        {
            // 8 and 16 are the WICBitmapTransformOptions flip bits. Asking for both gives 24,
            // which mirrors both axes. No options gives 0, an unchanged copy.
            int flags = ((options & LfiFlipOptions.FlipHorizontal) != 0 ? 8 : 0) | ((options & LfiFlipOptions.FlipVertical) != 0 ? 16 : 0);
            Wic.Attach(this, Wic.FlipRotate(Wic.Source(source), flags), source.DpiX, source.DpiY);

            // Multiples of 360, including -360 and 720, skip rotation. -90 leaves a remainder of
            // -90 and is passed on. The rotation reads this bitmap and writes it back, so it needs
            // the flipped pixels already attached.
            if (rotationAngle % 360 != 0)
                LfRotatedBitmap.Rotate(this, this, rotationAngle, LfiRotationOptions.AllowResize | LfiRotationOptions.AllowInterpolation);
        }
    }
}
