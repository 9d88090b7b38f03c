namespace VelroNex.Core
{
    using System;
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

        /// <summary>
        /// Builds a BGRA32 mask whose alpha, repeated in the colour channels, is: for
        /// ExtractChannel the source's gray level (times its alpha); for LinearDistance 0 on pixels
        /// of the transparent colour, 255 on the rest, ramping up over distance pixels from them.
        /// </summary>
        private void Initialize(LfBitmapSource source, AlphaMaskMode alphaMaskMode, Color transparentColor, int distance)
        {
            LfResizedBitmap.CheckSource(source);
            if (alphaMaskMode != AlphaMaskMode.ExtractChannel && alphaMaskMode != AlphaMaskMode.LinearDistance)
                throw new ArgumentOutOfRangeException("alphaMaskMode");
            if (alphaMaskMode == AlphaMaskMode.LinearDistance && distance < 0)
                throw new ArgumentOutOfRangeException("distance");

            LfFormatConvertedBitmap.MapPixels(this, source, PixelFormats.Bgra32, (p, w, h) =>
            {
                float[] d = alphaMaskMode == AlphaMaskMode.LinearDistance ? Distances(p, w, h, transparentColor) : null;
                for (int i = 0; i < p.Length; i += 4)
                {
                    float n = d == null ? 0 : d[i / 4];
                    int alpha = d == null ? LfGrayscaleThresholdBitmap.Gray(p, i) * p[i + 3] / 255
                        : n == 0 ? 0 : n >= distance ? 255 : (int)(255 * n / distance);
                    p[i] = p[i + 1] = p[i + 2] = p[i + 3] = (byte)alpha;
                }
            });
        }

        /// <summary>
        /// Each pixel's distance to the nearest pixel of the key colour (0 on them), by a two-pass
        /// chamfer with steps 1 and the square root of 2.
        /// </summary>
        private static float[] Distances(byte[] p, int w, int h, Color key)
        {
            float[] d = new float[w * h];
            for (int n = 0; n < d.Length; n++)
                d[n] = LfFormatConvertedBitmap.IsColor(p, n * 4, key) ? 0 : float.MaxValue;

            // Forward over the left and upper neighbours, then backward over the right and lower.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int k = 0; k < d.Length; k++)
                {
                    int n = pass == 0 ? k : d.Length - 1 - k, x = n % w, y = n / w, s = pass == 0 ? -1 : 1;
                    Relax(d, w, h, n, x + s, y, 1f);
                    Relax(d, w, h, n, x - 1, y + s, 1.41421356f);
                    Relax(d, w, h, n, x, y + s, 1f);
                    Relax(d, w, h, n, x + 1, y + s, 1.41421356f);
                }
            }
            return d;
        }

        private static void Relax(float[] d, int w, int h, int n, int x, int y, float step)
        {
            if (x >= 0 && y >= 0 && x < w && y < h && d[y * w + x] + step < d[n])
                d[n] = d[y * w + x] + step;
        }
    }
}
