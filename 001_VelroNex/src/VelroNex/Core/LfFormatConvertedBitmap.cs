using System;
using System.Windows.Media;
using msclr;
using msclr.com;
using VelroNex.Internal;

namespace VelroNex.Core
{
    /// <summary>
    /// The source converted by WIC to a PixelFormatTable format, optionally with a chroma key.
    /// </summary>
    public class LfFormatConvertedBitmap : LfBitmapSource
    {
        protected LfFormatConvertedBitmap()
        {
        }

        /// <summary>
        /// Pixels of the chroma key colour become transparent before the conversion.
        /// </summary>
        public LfFormatConvertedBitmap(LfBitmapSource source, PixelFormat newFormat, Color chromaKey)
        {
            LfResizedBitmap.Build(this, source, () => MapPixels(this, source, newFormat, (p, w, h) =>
            {
                for (int i = 0; i < p.Length; i += 4)
                    if (IsColor(p, i, chromaKey))
                        p[i + 3] = 0;
            }));
        }

        public unsafe LfFormatConvertedBitmap(LfBitmapSource source, PixelFormat newFormat)
        {
            // Wic.Convert throws FormatException for a format PixelFormatTable lacks.
            LfResizedBitmap.Build(this, source, () => Wic.Attach(this, Wic.Convert(Wic.Source(source), newFormat), source.DpiX, source.DpiY));
        }

        /// <summary>
        /// Whether the BGRA32 pixel at index i has the colour's red, green and blue.
        /// </summary>
        internal static bool IsColor(byte[] p, int i, Color c)
        {
            return p[i] == c.B && p[i + 1] == c.G && p[i + 2] == c.R;
        }

        /// <summary>
        /// Shared by the per-pixel transforms: edit gets a BGRA32 copy of source (pixels, width,
        /// height); the result is attached to target at the source dpi, converted by WIC to format.
        /// </summary>
        internal static unsafe void MapPixels(LfBitmapSource target, LfBitmapSource source, PixelFormat format, Action<byte[], int, int> edit)
        {
            int width, height;
            byte[] pixels = Wic.CopyBgra32(source, out width, out height);
            edit(pixels, width, height);
            Wic.AttachBgra32(target, pixels, width, height, source.DpiX, source.DpiY);
            if (format == PixelFormats.Bgra32)
                return;

            IWICBitmapSource* converted = Wic.Convert(Wic.Source(target), format);
            Wic.Attach(target, converted, source.DpiX, source.DpiY);
        }
    }
}
