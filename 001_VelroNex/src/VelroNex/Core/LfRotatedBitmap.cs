using System;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using msclr;
using VelroNex;
using VelroNex.Internal;

namespace VelroNex.Core {
    /// <summary>
    /// Core counterpart of LfiRotatedBitmap: the source turned clockwise by any angle.
    /// </summary>
    public class LfRotatedBitmap : LfBitmapSource {
        protected LfRotatedBitmap() {}

        public LfRotatedBitmap(LfBitmapSource source, double rotationAngle, LfiRotationOptions options) {
            LfResizedBitmap.Build(this, source, () => Rotate(this, source, rotationAngle, options));
        }

        /// <summary>
        /// Attaches to target the source turned clockwise by angle degrees; target may be the
        /// source. Quarter turns that keep the whole image go through WIC; other angles map each
        /// output pixel back into the source, uncovered areas white (transparent with alpha).
        /// </summary>
        internal static unsafe void Rotate(LfBitmapSource target, LfBitmapSource source, double angle, LfiRotationOptions options) {
            if (double.IsNaN(angle) || double.IsInfinity(angle)) {
                throw new ArgumentOutOfRangeException("rotationAngle");
            }
            double a = angle % 360;
            if (a < 0) {
                a += 360;
            }
            bool resize = (options & LfiRotationOptions.AllowResize) != 0;
            double dpiX = source.DpiX, dpiY = source.DpiY;
            int quarter = (int) (a / 90);

            if (a == quarter * 90 && (resize || quarter % 2 == 0 || source.PixelWidth == source.PixelHeight)) {
                IWICBitmapSource* turned = Wic.FlipRotate(Wic.Source(source), quarter);
                // A quarter turn swaps the axes, so their dpi swap too.
                Wic.Attach(target, turned, quarter % 2 == 0 ? dpiX : dpiY, quarter % 2 == 0 ? dpiY : dpiX);
                return;
            }

            int w, h;
            byte[] src = Wic.CopyBgra32(source, out w, out h);
            double rad = a * Math.PI / 180.0, cos = Math.Cos(rad), sin = Math.Sin(rad);
            int nw = w, nh = h;
            if (resize) {
                // The bounding box of the turned image; the small bias keeps exact sizes from
                // growing by one through rounding error.
                nw = (int) Math.Ceiling(Math.Abs(w * cos) + Math.Abs(h * sin) - 1e-6);
                nh = (int) Math.Ceiling(Math.Abs(w * sin) + Math.Abs(h * cos) - 1e-6);
            }
            uint fill = Wic.HasAlpha(source.Format) ? 0x00FFFFFFu : 0xFFFFFFFFu;
            bool smooth = (options & LfiRotationOptions.AllowInterpolation) != 0;
            byte[] dst = new byte[checked(nw * nh * 4)];

            fixed (byte* ps = src, pd = dst) {
                uint* s = (uint*) ps, d = (uint*) pd;
                for (int y = 0; y < nh; y++) {
                    for (int x = 0; x < nw; x++) {
                        // Output pixel centre relative to the output centre, turned back by the
                        // angle into source pixel coordinates.
                        double dx = x + 0.5 - nw / 2.0, dy = y + 0.5 - nh / 2.0;
                        double u = dx * cos + dy * sin + w / 2.0 - 0.5;
                        double v = dy * cos - dx * sin + h / 2.0 - 0.5;
                        *d++ = smooth ? Bilinear(s, w, h, u, v, fill) : Pixel(s, w, h, (int) Math.Floor(u + 0.5), (int) Math.Floor(v + 0.5), fill);
                    }
                }
            }

            Wic.AttachBgra32(target, dst, nw, nh, dpiX, dpiY);
        }

        private static unsafe uint Pixel(uint* s, int w, int h, int x, int y, uint fill) {
            return x < 0 || y < 0 || x >= w || y >= h ? fill : s[y * w + x];
        }

        /// <summary>
        /// Weighs the four nearest pixels by alpha, so transparent ones lend no colour.
        /// </summary>
        private static unsafe uint Bilinear(uint* s, int w, int h, double u, double v, uint fill) {
            int x0 = (int) Math.Floor(u), y0 = (int) Math.Floor(v);
            double fx = u - x0, fy = v - y0, a = 0, r = 0, g = 0, b = 0;
            for (int k = 0; k < 4; k++) {
                uint p = Pixel(s, w, h, x0 + (k & 1), y0 + (k >> 1), fill);
                double pa = (p >> 24) * ((k & 1) != 0 ? fx : 1 - fx) * ((k >> 1) != 0 ? fy : 1 - fy);
                a += pa;
                r += (p >> 16 & 0xFF) * pa;
                g += (p >> 8 & 0xFF) * pa;
                b += (p & 0xFF) * pa;
            }
            if (a <= 0) {
                return fill;
            }
            return (uint) (a + 0.5) << 24 | (uint) (r / a + 0.5) << 16 | (uint) (g / a + 0.5) << 8 | (uint) (b / a + 0.5);
        }
    }
}
