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
        internal readonly msclr.com.ComPtr m_pBitmapSrc = new msclr.com.ComPtr();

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

        protected event EventHandler<ExceptionEventArgs> OnDecodeFailed;

        /// <summary>
        /// The handler is copied to a local so that an unsubscribe on another thread between check
        /// and call cannot cause a null call.
        /// </summary>
        protected void raise_OnDecodeFailed(object sender, ExceptionEventArgs e)
        {
            EventHandler<ExceptionEventArgs> handler = OnDecodeFailed;
            if (handler != null)
                handler(sender, e);
        }

        /// <summary>
        /// Order matters: entries are looked up by position, so new formats must only be appended
        /// at the end.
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
        /// Width in device-independent units of 1/96 inch, e.g. 300 pixels at 150 dpi gives 192.
        /// </summary>
        public double Width { get { return PixelWidth * 96.0 / DpiX; } }
        public double Height { get { return PixelHeight * 96.0 / DpiY; } }
        public virtual int PixelWidth { get { return m_width; } }
        public virtual int PixelHeight { get { return m_height; } }
        public virtual double DpiX { get { return m_dpiX; } }
        public virtual double DpiY { get { return m_dpiY; } }

        internal void InternalCloneFrom(LfBitmapSource source)
        {
            CloneFrom(source);
        }

        /// <summary>
        /// Fixed palette types are returned by type alone; only Custom reads the color entries.
        /// </summary>
        internal static unsafe LfBitmapPalette TranslatePalette(LfiPaletteInfo* pi)
        {
            LfBitmapPaletteType type = (LfBitmapPaletteType)pi->type;
            if (type != LfBitmapPaletteType.Custom)
            {
                return new LfBitmapPalette(type);
            }

            List<Color> colors = new List<Color>((int)pi->colorCount);

            // Color entries start four bytes after the start of the info block and are read as
            // consecutive RGBQUAD values, colorCount of them.
            byte* colorItem = (byte*)pi + 4;

            // When hasAlpha is zero the reserved byte is ignored and colors are fully opaque.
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

        private void ReleaseManagedResources()
        {
            m_pBitmapSrc.Release();
        }

		#region IDisposable

        /// <summary>
        /// Lets corrupted-state exceptions raised during native release be caught here instead of
        /// ending the process.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool manualDispose)
        {
            if (manualDispose)
            {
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
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
