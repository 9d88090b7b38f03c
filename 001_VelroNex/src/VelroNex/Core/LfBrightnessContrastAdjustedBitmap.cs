/*
 * Every colour byte goes through a 256-entry lookup table built once from the two percentages.
 * Alpha bytes are skipped, so transparency is unchanged. The checks run inside the Build callback,
 * before any pixel is read.
 */
using System;
using System.Windows.Media;
using msclr;
using msclr.com;

namespace VelroNex.Core
{
    /// <summary>
    /// The source with its colour channels shifted by brightnessAdj percent of full scale, then
    /// spread about mid-gray by (100 + contrastAdj) percent; both within -100 to 100, alpha kept.
    /// </summary>
    public class LfBrightnessContrastAdjustedBitmap : LfBitmapSource
    {
        protected LfBrightnessContrastAdjustedBitmap()
        {
        }

        public LfBrightnessContrastAdjustedBitmap(LfBitmapSource source, double brightnessAdj, double contrastAdj)
        {
            LfResizedBitmap.Build(this, source, () =>
            {
                // Written as a negated range test so that NaN also fails and throws.
                if (!(brightnessAdj >= -100 && brightnessAdj <= 100))
                    throw new ArgumentOutOfRangeException("brightnessAdj");
                if (!(contrastAdj >= -100 && contrastAdj <= 100))
                    throw new ArgumentOutOfRangeException("contrastAdj");

                // The map is indexed by the old channel value. For brightnessAdj 10, contrastAdj
                // 50 and c 200: (200 + 25.5 - 127.5) * 150 / 100 + 127.5 = 274.5, which is clamped
                // to 255. With contrastAdj -100, every entry becomes 128, since 127.5 rounds to
                // even.
                byte[] map = new byte[256];
                for (int c = 0; c < 256; c++)
                    map[c] = (byte)Math.Max(0, Math.Min(255, Math.Round((c + brightnessAdj * 2.55 - 127.5) * (100 + contrastAdj) / 100 + 127.5)));

                LfFormatConvertedBitmap.MapPixels(this, source, PixelFormats.Bgra32, (p, w, h) =>
                {
                    // In BGRA32, index i & 3 == 3 is the alpha byte; the other three bytes are
                    // remapped.
                    for (int i = 0; i < p.Length; i++)
                        if ((i & 3) != 3)
                            p[i] = map[p[i]];
                });
            });
        }
    }
}
