using System;
using System.Windows.Media;
using msclr;
using msclr.com;
using VelroNex.Internal;

namespace VelroNex.Core
{
    /// <summary>
    /// The source with its edges moved: left and top are where the new image begins, right and
    /// bottom how far from the source's right and bottom edges it ends. Positive values cut,
    /// negative values add pixels, filled with the colour given (white when none is).
    /// </summary>
    public class LfBorderAdjustedBitmap : LfBitmapSource
    {
        protected LfBorderAdjustedBitmap()
        {
        }

        public LfBorderAdjustedBitmap(LfBitmapSource source, int left, int top, int right, int bottom)
            : this(source, left, top, right, bottom, Colors.White)
        {
        }

        public LfBorderAdjustedBitmap(LfBitmapSource source, int left, int top, int right, int bottom, Color fillColor)
        {
            LfResizedBitmap.Build(this, source, () =>
            {
                long nw = (long)source.PixelWidth - left - right, nh = (long)source.PixelHeight - top - bottom;
                if (nw <= 0 || nw > 500000)
                    throw new ArgumentOutOfRangeException("right");
                if (nh <= 0 || nh > 500000)
                    throw new ArgumentOutOfRangeException("bottom");

                int w, h;
                byte[] src = Wic.CopyBgra32(source, out w, out h);
                byte[] dst = new byte[checked(nw * nh * 4)];
                for (int i = 0; i < dst.Length; i += 4)
                {
                    dst[i] = fillColor.B;
                    dst[i + 1] = fillColor.G;
                    dst[i + 2] = fillColor.R;
                    dst[i + 3] = fillColor.A;
                }

                // Rows and columns the new image shares with the source, in source pixels.
                long x0 = Math.Max(0, left), x1 = Math.Min(w, left + nw), y1 = Math.Min(h, top + nh);
                for (long y = Math.Max(0, top); y < y1 && x0 < x1; y++)
                    Buffer.BlockCopy(src, (int)((y * w + x0) * 4), dst, (int)(((y - top) * nw + x0 - left) * 4), (int)((x1 - x0) * 4));

                Wic.AttachBgra32(this, dst, (int)nw, (int)nh, source.DpiX, source.DpiY);
            });
        }
    }
}
