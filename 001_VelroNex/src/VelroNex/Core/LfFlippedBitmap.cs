using System;
using msclr;
using msclr.com;
using System.Windows;

namespace VelroNex.Core
{
    public partial class LfFlippedBitmap : LfBitmapSource
    {
        protected LfFlippedBitmap()
        {
        }

        public LfFlippedBitmap(LfBitmapSource source, int rotationAngle, LfiFlipOptions options)
        {
            // If validation or DoFlip throws, the partly built instance disposes itself so its
            // native resources are freed before the exception leaves.
            bool passed = false;
            try
            {
                if (source == null)
                    throw new ArgumentNullException("source");
                // A null native source pointer marks a disposed LfBitmapSource.
                if (source.m_pBitmapSrc == null)
                    throw new ArgumentException("The LfBitmapSource instance has been disposed.", "source");

                DoFlip(source, rotationAngle, options);

                passed = true;
            }
            finally
            {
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
                if (source.m_pBitmapSrc == null)
                    throw new ArgumentException("The LfBitmapSource instance has been disposed.", "source");

                // A rotation angle of zero means only the flip in options is applied.
                DoFlip(source, 0, options);

                passed = true;
            }
            finally
            {
                if (!passed)
                    Dispose(true);
            }
        }
    }
}
