/*
 * Wraps a native WIC bitmap source held in a ComPtr and caches its size, pixel format, resolution
 * and palette in fields that StatImage refreshes. The copy and export methods read those cached
 * fields, so StatImage has to run after a source is attached or replaced. CopyPixels validates the
 * request against the cached size and hands the copy to the native source. GetUnknown exports a
 * separate copy that carries the cached resolution. Dispose releases the wrapped COM reference,
 * after which GetUnknown returns zero.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

using VelroNex;
using VelroNex.Internal;

namespace VelroNex.Core
{
    /// <summary>
    /// The root class for bitmaps.
    /// </summary>
    public partial class LfBitmapSource : IDisposable
    {
        /// <summary>
        /// Holds the only reference this object keeps to the native source; `!m_pBitmapSrc` is true
        /// while it holds nothing.
        /// </summary>
        internal readonly msclr.com.ComPtr m_pBitmapSrc = new msclr.com.ComPtr();

        /// <summary>
        /// Snapshot written by StatImage; the CopyPixels bounds check, GetUnknown and the
        /// properties read these values rather than querying the native source.
        /// </summary>
        protected LfBitmapPalette m_palette;
        protected System.Windows.Media.PixelFormat m_format;
        protected double m_dpiX;
        protected double m_dpiY;
        protected int m_width;
        protected int m_height;

        /// <summary>
        /// Occurs when the pixel data of the bitmap fails to decode.
        /// </summary>
        public virtual event EventHandler<ExceptionEventArgs> DecodeFailed
        {
            add { OnDecodeFailed += value; }
            remove { OnDecodeFailed -= value; }
        }

        /// <summary>
        /// The public DecodeFailed accessors add to and remove from this backing event, so
        /// subclasses can raise it through raise_OnDecodeFailed.
        /// </summary>
        protected event EventHandler<ExceptionEventArgs> OnDecodeFailed;

        protected void raise_OnDecodeFailed(object sender, ExceptionEventArgs e)
        {
            // Copying to a local means a handler removed on another thread between the test and
            // the call cannot leave a null delegate to invoke.
            EventHandler<ExceptionEventArgs> handler = OnDecodeFailed;
            if (handler != null)
                handler(sender, e);
        }

        /// <summary>
        /// A table of 25 formats; any code that looks formats up by position depends on this exact
        /// order.
        /// </summary>
        internal static PixelFormat[] PixelFormatTable = new PixelFormat[] {
            PixelFormats.BlackWhite,
            PixelFormats.Bgr24,
            PixelFormats.Bgra32,
            PixelFormats.Gray8,

            PixelFormats.Bgr32,
            PixelFormats.Rgb24,
            PixelFormats.Indexed8,
            PixelFormats.Indexed4,

            PixelFormats.Pbgra32,
            PixelFormats.Bgr101010,
            PixelFormats.Bgr555,
            PixelFormats.Bgr565,

            PixelFormats.Cmyk32,
            PixelFormats.Gray16,
            PixelFormats.Gray2,
            PixelFormats.Gray32Float,

            PixelFormats.Gray4,
            PixelFormats.Indexed1,
            PixelFormats.Indexed2,
            PixelFormats.Prgba128Float,

            PixelFormats.Prgba64,
            PixelFormats.Rgb128Float,
            PixelFormats.Rgb48,
            PixelFormats.Rgba128Float,

            PixelFormats.Rgba64,
        };
    
        public virtual PixelFormat Format { get { return m_format; } }
        /// <summary>
        /// Converts pixels to 96-per-inch units, e.g. 300 pixels at 192 dpi gives 300 * 96 / 192 =
        /// 150.
        /// </summary>
        public double Width { get { return PixelWidth * 96.0 / DpiX; } }
        public double Height { get { return PixelHeight * 96.0 / DpiY; } }
        public virtual int PixelWidth { get { return m_width; } }
        public virtual int PixelHeight { get { return m_height; } }
        public virtual double DpiX { get { return m_dpiX; } }
        public virtual double DpiY { get { return m_dpiY; } }

        /// <summary>
        /// Internal entry to the protected virtual CloneFrom, used by the WPF wrapper class when it
        /// clones itself.
        /// </summary>
        internal void InternalCloneFrom(LfBitmapSource source)
        {
            CloneFrom(source);
        }

        internal static unsafe LfBitmapPalette TranslatePalette(LfiPaletteInfo* pi)
        {
            LfBitmapPaletteType type = (LfBitmapPaletteType)pi->type;
            // Fixed palette types carry no colour list, so only Custom goes on to read the
            // entries.
            if (type != LfBitmapPaletteType.Custom)
            {
                return new LfBitmapPalette(type);
            }

            List<Color> colors = new List<Color>(pi->colorCount);

            // Colour entries start 4 bytes past the start of the info block, packed one tagRGBQUAD
            // after another.
            byte* colorItem = (byte*)pi + 4;

            // hasAlpha chooses whether rgbReserved becomes the alpha; otherwise each colour is
            // opaque, e.g. colorCount 2 yields two opaque colours.
            if (pi->hasAlpha != 0)
            {
                for (uint colorIndex = 0; colorIndex < pi->colorCount; ++colorIndex)
                {
                    tagRGBQUAD* color = (tagRGBQUAD*)colorItem;
                    Color c = Color.FromArgb(color->rgbReserved, color->rgbRed, color->rgbGreen, color->rgbBlue);
                    colors.Add(c);
                    colorItem += sizeof(tagRGBQUAD);
                }
            }
            else
            {
                for (uint colorIndex = 0; colorIndex < pi->colorCount; ++colorIndex)
                {
                    tagRGBQUAD* color = (tagRGBQUAD*)colorItem;
                    Color c = Color.FromRgb(color->rgbRed, color->rgbGreen, color->rgbBlue);
                    colors.Add(c);
                    colorItem += sizeof(tagRGBQUAD);
                }
            }

            return new LfBitmapPalette(colors);
        }

        /// <summary>
        /// Gets the palette of the bitmap, or null when its format has none.
        /// </summary>
        public LfBitmapPalette Palette { get { return m_palette; } }

        /// <summary>
        /// Re-reads size, format, resolution and palette from the attached WIC bitmap.
        /// </summary>
        internal unsafe void StatImage()
        {
            IWICBitmapSource* src = Wic.Source(this);
            // Size and resolution come back through out parameters straight into the cached
            // fields, and the returned format then selects the palette.
            m_format = Wic.Stat(src, out m_width, out m_height, out m_dpiX, out m_dpiY);
            m_palette = Wic.Palette(src, null, m_format);
        }

        /// <summary>
        /// Returns a new IWICBitmap holding a copy of the pixels (the caller releases it), or zero once
        /// disposed.
        /// </summary>
        public unsafe IntPtr GetUnknown()
        {
            // A disposed or never-attached bitmap yields zero rather than an exception; the
            // wrapper class turns that zero into ObjectDisposedException.
            if (!m_pBitmapSrc)
                return IntPtr.Zero;
            IWICBitmap* copy = Wic.Copy(Wic.Source(this));
            // The copy is given the cached resolution, so the exported bitmap keeps this object's
            // dpi.
            int hr = copy->SetResolution(m_dpiX, m_dpiY);
            // On a failing HRESULT the copy is released before Wic.Check receives the code, so the
            // copy is not left holding a reference.
            if (hr < 0)
                Wic.Release(copy);
            Wic.Check(hr);
            return (IntPtr)copy;
        }

        /// <summary>
        /// Copies the pixels of sourceRect (the whole bitmap when empty) into buffer, rows stride bytes
        /// apart.
        /// </summary>
        public unsafe void CopyPixels(Int32Rect sourceRect, IntPtr buffer, int bufferSize, int stride)
        {
            if (buffer == IntPtr.Zero)
                throw new ArgumentNullException("buffer");
            if (stride < 1)
                throw new ArgumentOutOfRangeException("stride");
            // An empty rect means the whole cached size; otherwise the rect must lie inside it,
            // e.g. on a 100x50 bitmap X 90 with Width 20 reaches 110 and throws.
            if (sourceRect.IsEmpty)
                sourceRect = new Int32Rect(0, 0, m_width, m_height);
            else if (sourceRect.X < 0 || sourceRect.Y < 0 || sourceRect.X + sourceRect.Width > m_width || sourceRect.Y + sourceRect.Height > m_height)
                throw new ArgumentOutOfRangeException("sourceRect");
            WICRect r = new WICRect(sourceRect);
            // Stride and buffer size are passed as unsigned values once stride has been checked to
            // be at least 1.
            Wic.Check(Wic.Source(this)->CopyPixels(&r, (uint)stride, (uint)bufferSize, (byte*)buffer));
        }

        /// <summary>
        /// Copies all pixels into a one-dimensional array, starting at element offset.
        /// </summary>
        public void CopyPixels(Array pixels, int stride, int offset)
        {
            CopyPixels(Int32Rect.Empty, pixels, stride, offset);
        }

        public void CopyPixels(Int32Rect sourceRect, Array pixels, int stride, int offset)
        {
            // Wic.Pinned hands the callback a pointer and a byte size for the array from offset
            // onward, and the pointer overload then does the validation and the copy.
            Wic.Pinned(pixels, offset, (p, size) => CopyPixels(sourceRect, p, size, stride));
        }

        /// <summary>
        /// Makes this bitmap an independent copy of source's pixels, resolution and palette.
        /// </summary>
        protected virtual unsafe void CloneFrom(LfBitmapSource source)
        {
            // Attaches the other bitmap's native source with an added reference, taking over its
            // resolution, so both objects refer to the same native source until one is disposed.
            Wic.Attach(this, Wic.AddRef(Wic.Source(source)), source.m_dpiX, source.m_dpiY);
        }

        private void ReleaseManagedResources()
        {
            m_pBitmapSrc.Release();
        }

		#region IDisposable

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool manualDispose)
        {
            if (manualDispose)
            {
                // Release runs first and clears the held reference; the finally block still
                // disposes the ComPtr if Release throws.
                try
                {
                    // Release all managed resources
                    ReleaseManagedResources();
                }
                finally
                {
                    // We need to get rid of the pointer even if managed resources
                    // where disposed, since closed handles are harmless
                    m_pBitmapSrc.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Nothing is left for a finalizer once both steps have run.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
