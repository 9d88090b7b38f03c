/*
 * Builds a bitmap with the colour channels inverted and alpha kept. Build checks the source, then
 * asks for its pixels as Bgra32 and flips every non-alpha byte; any failure disposes the new
 * bitmap.
 */
using System.Runtime.CompilerServices;
using msclr;
using System.Windows.Media;
using VelroNex;

namespace VelroNex.Core {
	/// <summary>
	/// Core counterpart of LfiInvertedColorBitmap: colour channels inverted, alpha kept.
	/// </summary>
	public class LfInvertedColorBitmap : LfBitmapSource {
        protected LfInvertedColorBitmap() {}

        public LfInvertedColorBitmap(LfBitmapSource source) {
            LfResizedBitmap.Build(this, source, () => LfFormatConvertedBitmap.MapPixels(this, source, PixelFormats.Bgra32, (p, w, h) => {
                for (int i = 0; i < p.Length; i++) {
                    // Each Bgra32 pixel is four bytes B, G, R, A, so index with i & 3 == 3 is
                    // alpha and is left alone; a blue byte of 200 becomes 55.
                    if ((i & 3) != 3) {
                        p[i] = (byte) ~p[i];
                    }
                }
            }));
        }
    }
}
