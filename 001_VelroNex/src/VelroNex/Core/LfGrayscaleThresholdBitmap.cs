using System.Windows.Media;
using msclr;
using msclr.com;

namespace VelroNex.Core
{
    /// <summary>
    /// A BlackWhite bitmap: pixels whose gray level reaches the threshold are white, others black.
    /// </summary>
    public class LfGrayscaleThresholdBitmap : LfBitmapSource
    {
        protected LfGrayscaleThresholdBitmap()
        {
        }

        public LfGrayscaleThresholdBitmap(LfBitmapSource source, int threshold)
        {
            LfResizedBitmap.Build(this, source, () => LfFormatConvertedBitmap.MapPixels(this, source, PixelFormats.BlackWhite, (p, w, h) =>
            {
                for (int i = 0; i < p.Length; i += 4)
                {
                    p[i] = p[i + 1] = p[i + 2] = Gray(p, i) >= threshold ? (byte)255 : (byte)0;
                    p[i + 3] = 255;
                }
            }));
        }

        /// <summary>
        /// The gray level (Rec. 601 luma) of the BGRA32 pixel at index i.
        /// </summary>
        internal static int Gray(byte[] p, int i)
        {
            return (p[i + 2] * 299 + p[i + 1] * 587 + p[i] * 114 + 500) / 1000;
        }
    }
}
