namespace VelroNex.Core
{
    using msclr;
    using msclr.com;
    using System.Windows.Media;
    
    public partial class LfAlphaMaskBitmap : LfBitmapSource
    {
        protected LfAlphaMaskBitmap()
        {
        }

        public LfAlphaMaskBitmap(LfBitmapSource source, Color transparentColor, int distance)
        {
            // If Initialize throws, the partial instance disposes itself before the exception
            // propagates.
            bool passed = false;
            try
            {
                Initialize(source, AlphaMaskMode.LinearDistance, transparentColor, distance);

                passed = true;
            }
            finally
            {
                if (!passed)
                    Dispose(true);
            }
        }

        public LfAlphaMaskBitmap(LfBitmapSource source)
        {
            bool passed = false;
            try
            {
                // ExtractChannel ignores the colour and distance, so black and 0 only fill the
                // parameters.
                Color transparentColor = Color.FromRgb(0, 0, 0);
                Initialize(source, AlphaMaskMode.ExtractChannel, transparentColor, 0);
                
                passed = true;
            }
            finally
            {
                if (!passed)
                    Dispose(true);
            }
        }

        public LfAlphaMaskBitmap(LfBitmapSource source, AlphaMaskMode alphaMaskMode, Color transparentColor, int distance)
        {
            bool passed = false;
            try
            {
                Initialize(source, alphaMaskMode, transparentColor, distance);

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
