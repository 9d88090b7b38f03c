/*
 * Builds an opacity mask from a source bitmap by creating the core LfAlphaMaskBitmap from
 * source.CoreBitmap and keeping it in m_bitmap. Each constructor rejects a null source itself,
 * because source.CoreBitmap would otherwise fail first. The mode, colour and distance go to the
 * core class unchanged, so it does the range checks. If any step throws, Dispose(true) runs before
 * the exception propagates.
 */
namespace VelroNex
{
    using Microsoft.Win32;
    using System;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Resources;
    using System.Windows.Threading;

    public class LfiAlphaMaskBitmap : LfiBitmapSource
    {
        protected LfiAlphaMaskBitmap()
        {
        }

        public LfiAlphaMaskBitmap(LfiBitmapSource source, Color transparentColor, int distance)
        {
            bool passed = false;
            try
            {
                if (source == null)
                    throw new ArgumentNullException("source");

                // Uses the LinearDistance mode with the given colour and ramp distance.
                m_bitmap = new Core.LfAlphaMaskBitmap(source.CoreBitmap, transparentColor, distance);

                passed = true;
            }
            finally
            {
                if (!passed)
                    Dispose(true);
            }
        }
        
        public LfiAlphaMaskBitmap(LfiBitmapSource source)
        {
            bool passed = false;
            try
            {
                if (source == null)
                    throw new ArgumentNullException("source");

                // Uses the ExtractChannel mode, where mask strength follows each pixel's gray
                // level.
                m_bitmap = new Core.LfAlphaMaskBitmap(source.CoreBitmap);
                
                passed = true;
            }
            finally
            {
                if (!passed)
                    Dispose(true);
            }
        }

        public LfiAlphaMaskBitmap(LfiBitmapSource source, AlphaMaskMode alphaMaskMode, Color transparentColor, int distance)
        {
            bool passed = false;
            try
            {
                if (source == null)
                    throw new ArgumentNullException("source");

                m_bitmap = new Core.LfAlphaMaskBitmap(source.CoreBitmap, alphaMaskMode, transparentColor, distance);

                passed = true;
            }
            finally
            {
                if (!passed)
                    Dispose(true);
            }
        }

        /// <summary>
        /// Freezable cloning calls this for an empty instance of the same type, which the protected
        /// constructor supplies.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new LfiAlphaMaskBitmap();
        }
    }
}
