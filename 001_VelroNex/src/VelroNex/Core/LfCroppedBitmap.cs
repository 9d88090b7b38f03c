namespace VelroNex.Core
{
    using System;
    using Microsoft.Win32;
    using msclr;
    using msclr.com;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Resources;
    using System.Windows.Threading;
    using VelroNex.Internal;

    /// <summary>
    /// The given area of the source, clipped by WIC.
    /// </summary>
    public class LfCroppedBitmap : LfBitmapSource
    {
        protected LfCroppedBitmap()
        {
        }

        /// <summary>
        /// The rectangle is in display units (1/96 inch), turned into pixels at the source dpi.
        /// </summary>
        public LfCroppedBitmap(LfBitmapSource source, Rect sourceRect)
            : this(source, ToPixels(source, sourceRect))
        {
        }

        public unsafe LfCroppedBitmap(LfBitmapSource source, Int32Rect sourceRect)
        {
            LfResizedBitmap.Build(this, source, () =>
            {
                if (sourceRect.X < 0 || sourceRect.Y < 0 || sourceRect.Width <= 0 || sourceRect.Height <= 0
                    || (long)sourceRect.X + sourceRect.Width > source.PixelWidth
                    || (long)sourceRect.Y + sourceRect.Height > source.PixelHeight)
                    throw new ArgumentOutOfRangeException("sourceRect");

                Wic.Attach(this, Wic.Clip(Wic.Source(source), sourceRect.X, sourceRect.Y, sourceRect.Width, sourceRect.Height), source.DpiX, source.DpiY);
            });
        }

        private static Int32Rect ToPixels(LfBitmapSource source, Rect r)
        {
            LfResizedBitmap.CheckSource(source);
            if (r.IsEmpty)
                throw new ArgumentOutOfRangeException("sourceRect");

            // Both edges are rounded, so adjacent rectangles share their pixel edge.
            double sx = source.DpiX / 96.0, sy = source.DpiY / 96.0;
            int x = (int)Math.Round(r.Left * sx), y = (int)Math.Round(r.Top * sy);
            return new Int32Rect(x, y, (int)Math.Round(r.Right * sx) - x, (int)Math.Round(r.Bottom * sy) - y);
        }
    }
}
