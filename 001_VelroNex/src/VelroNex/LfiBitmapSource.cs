using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

using VelroNex.Core;
using VelroNex.Internal;

namespace VelroNex
{
    /// <summary>
    /// Exposes a core bitmap as a <see cref="BitmapSource"/>.
    /// </summary>
    public class LfiBitmapSource: BitmapSource, IDisposable
    {
        protected Core.LfBitmapSource m_bitmap;

        private void ReleaseManagedResources()
        {
            // Copied to a local and the field nulled afterwards, so repeated Dispose calls dispose
            // the core bitmap only once.
            IDisposable bitmap = m_bitmap;
            if (bitmap != null)
            {
                bitmap.Dispose();
            }
            m_bitmap = null;
        }

        protected void StatImage()
        {
            m_bitmap.StatImage();
        }

        /// <summary>
        /// Freezable cloning needs a fresh instance; the parameterless constructor leaves m_bitmap
        /// null until CloneFrom gives it a core bitmap of its own.
        /// </summary>
        protected override System.Windows.Freezable CreateInstanceCore()
        {
            return new LfiBitmapSource();
        }

        protected override void CloneCore(System.Windows.Freezable sourceFreezable)
        {
            // Each clone override runs the base copy first, then copies the wrapped bitmap.
            base.CloneCore(sourceFreezable);
            CloneFrom((LfiBitmapSource)sourceFreezable);
        }

        protected override void CloneCurrentValueCore(System.Windows.Freezable sourceFreezable)
        {
            base.CloneCurrentValueCore(sourceFreezable);
            CloneFrom((LfiBitmapSource)sourceFreezable);
        }

        protected override void GetAsFrozenCore(System.Windows.Freezable sourceFreezable)
        {
            base.GetAsFrozenCore(sourceFreezable);
            CloneFrom((LfiBitmapSource)sourceFreezable);
        }

        protected override void GetCurrentValueAsFrozenCore(System.Windows.Freezable sourceFreezable)
        {
            base.GetCurrentValueAsFrozenCore(sourceFreezable);
            CloneFrom((LfiBitmapSource)sourceFreezable);
        }

        protected virtual void CloneFrom(LfiBitmapSource source)
        {
            // A fresh instance from CreateInstanceCore holds no core bitmap yet; it gets its own.
            if (m_bitmap == null)
                m_bitmap = new Core.LfBitmapSource();
            m_bitmap.InternalCloneFrom(source.m_bitmap);
        }

        protected LfiBitmapSource()
        {
        }

        public LfiBitmapSource(Core.LfBitmapSource bitmap) 
        {
            // The field is assigned before the null check, but the constructor throws on null so
            // no instance with a null bitmap escapes it.
            m_bitmap = bitmap;

            if (bitmap == null)
            {
                throw new ArgumentNullException("bitmap");
            }
        }

        /// <summary>
        /// Gets the core bitmap source that this LfiBitmapSource instance wraps around.
        /// </summary>
        /// <value>The underlying core bitmap source.</value>
        public Core.LfBitmapSource CoreBitmap 
        {
            get 
            {
                return m_bitmap;
            }
        }

        /// <summary>
        ///  Gets the pixel format of this image.
        /// </summary>
        /// <value>The pixel format of this image.</value>
        public override System.Windows.Media.PixelFormat Format
        {
            get
            {
                return m_bitmap.Format;
            }
        }

        /// <summary>
        /// Gets the width of the Image in pixels.
        /// </summary>
        /// <value>The width of the <see cref="LfiBitmapSource"/> in pixels.</value>
        public override int PixelWidth 
        {
            get 
            {
                return m_bitmap.PixelWidth;
            }
        }

        /// <summary>
        ///  Gets the height of the <see cref="LfiBitmapSource"/> in pixels.
        /// </summary>
        /// <value>The height of this <see cref="LfiBitmapSource"/> in pixels.</value>
        public override int PixelHeight
        {
            get
            {
                return m_bitmap.PixelHeight;
            }
        }

        /// <summary>
        /// Gets the horizontal DPI of the <see cref="LfiBitmapSource"/>.
        /// </summary>
        /// <value>The horizontal DPI of this <see cref="LfiBitmapSource"/>.</value>
        public override double DpiX
        {
            get
            {
                return m_bitmap.DpiX;
            }
        }

        /// <summary>
        /// Gets the vertical DPI of this <see cref="LfiBitmapSource"/>.
        /// </summary>
        /// <value>The vertical DPI of this <see cref="LfiBitmapSource"/>.</value>
        public override double DpiY
        {
            get
            {
                return m_bitmap.DpiY;
            }
        }

        /// <summary>
        /// Gets the <see cref="T:System.Windows.Media.Imaging.BitmapPalette">BitmapPalette</see> of the bitmap.
        /// </summary>
        /// <value>The <see cref="T:System.Windows.Media.Imaging.BitmapPalette">BitmapPalette</see> of the bitmap.</value>
        public override BitmapPalette Palette
        {
            get
            {
                // Converts on every call, so fixed palettes map to the shared WPF instances while
                // custom ones get a new BitmapPalette each time; a format without one gives null.
                Core.LfBitmapPalette palette = m_bitmap.Palette;
                return palette == null ? null : ToBitmapPalette(palette);
            }
        }

        /// <summary>
        /// Gets a boolean value that indicates whether or not the image is currently downloading.
        /// </summary>
        /// <value>A boolean indicating whether or not the image is currently downloading.</value>
        public override bool IsDownloading
        {
            get
            {
                // Decoding happens before wrapping, so there is never a pending download.
                return false;
            }
        }

        /// <summary>
        /// Returns a COM pointer to a clone of the underlying bitmap source.
        /// </summary>
        public IntPtr GetUnknown()
        {
            // Read once into a local so a concurrent Dispose cannot null the field between the
            // check and the call.
            Core.LfBitmapSource bitmap = m_bitmap;
            if (bitmap != null)
            {
                IntPtr unknown = bitmap.GetUnknown();
                if (IntPtr.Zero != unknown)
                {
                    return unknown;
                }
            }
            // Both a disposed wrapper and a zero pointer from the core bitmap are reported as
            // disposal.
            throw new ObjectDisposedException("LfiBitmapSource", "The LfBitmapSource instance has been disposed.");
        }

        internal static BitmapPalette ToBitmapPalette(Core.LfBitmapPalette corePalette) 
        {
            if (corePalette == null)
            {
                throw new ArgumentNullException("corePalette");
            }

            // Fixed types map to WPF's shared predefined palettes; anything else, including
            // Custom, is built from the stored colors.
            switch (corePalette.m_type) 
            {
                case LfBitmapPaletteType.FixedBW:
                    return BitmapPalettes.BlackAndWhite;
                case LfBitmapPaletteType.FixedHalftone8:
                    return BitmapPalettes.Halftone8;
                case LfBitmapPaletteType.FixedHalftone27:
                    return BitmapPalettes.Halftone27;
                case LfBitmapPaletteType.FixedHalftone64:
                    return BitmapPalettes.Halftone64;
                case LfBitmapPaletteType.FixedHalftone125:
                    return BitmapPalettes.Halftone125;
                case LfBitmapPaletteType.FixedHalftone216:
                    return BitmapPalettes.Halftone216;
                case LfBitmapPaletteType.FixedHalftone252:
                    return BitmapPalettes.Halftone252;
                case LfBitmapPaletteType.FixedHalftone256:
                    return BitmapPalettes.Halftone256;
                case LfBitmapPaletteType.FixedGray4:
                    return BitmapPalettes.Gray4;
                case LfBitmapPaletteType.FixedGray16:
                    return BitmapPalettes.Gray16;
                case LfBitmapPaletteType.FixedGray256:
                    return BitmapPalettes.Gray256;
                default:
                    return new BitmapPalette(corePalette.m_colors);
            }
        }

        internal static LfBitmapPalette ToCorePalette(BitmapPalette palette)
        {
            if (palette == null)
            {
                throw new ArgumentNullException("palette");
            }

            // Reference comparison is used so only the shared predefined instances map back to
            // fixed types; an equal palette built elsewhere becomes a custom color list.
            if (object.ReferenceEquals(palette, BitmapPalettes.BlackAndWhite))
            {
                return new LfBitmapPalette(LfBitmapPaletteType.FixedBW);
            }
            else if (object.ReferenceEquals(palette, BitmapPalettes.Halftone8))
            {
                return new LfBitmapPalette(LfBitmapPaletteType.FixedHalftone8);
            }
            else if (object.ReferenceEquals(palette, BitmapPalettes.Halftone27))
            {
                return new LfBitmapPalette(LfBitmapPaletteType.FixedHalftone27);
            }
            else if (object.ReferenceEquals(palette, BitmapPalettes.Halftone64))
            {
                return new LfBitmapPalette(LfBitmapPaletteType.FixedHalftone64);
            }
            else if (object.ReferenceEquals(palette, BitmapPalettes.Halftone125))
            {
                return new LfBitmapPalette(LfBitmapPaletteType.FixedHalftone125);
            }
            else if (object.ReferenceEquals(palette, BitmapPalettes.Halftone216))
            {
                return new LfBitmapPalette(LfBitmapPaletteType.FixedHalftone216);
            }
            else if (object.ReferenceEquals(palette, BitmapPalettes.Halftone252))
            {
                return new LfBitmapPalette(LfBitmapPaletteType.FixedHalftone252);
            }
            else if (object.ReferenceEquals(palette, BitmapPalettes.Halftone256))
            {
                return new LfBitmapPalette(LfBitmapPaletteType.FixedHalftone256);
            }
            else if (object.ReferenceEquals(palette, BitmapPalettes.Gray4))
            {
                return new LfBitmapPalette(LfBitmapPaletteType.FixedGray4);
            }
            else if (object.ReferenceEquals(palette, BitmapPalettes.Gray16))
            {
                return new LfBitmapPalette(LfBitmapPaletteType.FixedGray16);
            }
            else if (object.ReferenceEquals(palette, BitmapPalettes.Gray256))
            {
                return new LfBitmapPalette(LfBitmapPaletteType.FixedGray256);
            }

            return new LfBitmapPalette(palette.Colors);
        }

		#region IDisposable
        
        /// <summary>
        /// Copies the pixel data of this <see cref="LfiBitmapSource">LfiBitmapSource</see> instance into the buffer specified
        /// by its parameters.
        /// </summary>
        /// <param name="sourceRect">
        /// The bounds of the region to be copied. If this value is
        /// null, then the entire bitmap is copied.
        /// </param>
        /// <param name="buffer">The pointer that identifies the buffer to copy to.</param>
        /// <param name="bufferSize">The size of the buffer to copy to.</param>
        /// <param name="stride">The stride of the bitmap.</param>
        public override void CopyPixels(Int32Rect sourceRect, IntPtr buffer, int bufferSize, int stride)
        {
            // All CopyPixels overloads forward unchanged; argument checks and errors come from the
            // core bitmap.
            m_bitmap.CopyPixels(sourceRect, buffer, bufferSize, stride);
        }

        /// <summary>
        /// Copies the pixel data of this <see cref="LfiBitmapSource">LfiBitmapSource</see> instance into the array
        /// specified by the method's parameters.
        /// </summary>
        /// <param name="pixels">
        /// The array to copy to. The array must be a one-dimensional array whose format matches the format
        /// of the instance being copied.
        /// </param>
        /// <param name="stride">The stride length of the image.</param>
        /// <param name="offset">The starting index.</param>
        public override void CopyPixels(Array pixels, int stride, int offset)
        {
            m_bitmap.CopyPixels(pixels, stride, offset);
        }

        /// <summary>
        /// Copies the pixel data of this <see cref="LfiBitmapSource">LfiBitmapSource</see> instance into the specified array.
        /// </summary>
        /// <param name="sourceRect">The rect defining the portion of the bitmap to copy. Passing a null value will copy the entire bitmap.</param>
        /// <param name="pixels">The array to copy to. The array must be a one-dimensional array whose format
        /// matches the format of the instance being copied.</param>
        /// <param name="stride">The stride of the image.</param>
        /// <param name="offset">The starting index.</param>
        public override void CopyPixels(Int32Rect sourceRect, Array pixels, int stride, int offset)
        {
            m_bitmap.CopyPixels(sourceRect, pixels, stride, offset);
        }

        /// <summary>
        /// Event that occurs when the bitmap is completely downloaded
        /// </summary>
        public override event EventHandler DownloadCompleted
        {
            add { OnDownloadCompleted += value; }
            remove { OnDownloadCompleted -= value; }
        }

        protected event EventHandler OnDownloadCompleted;

        protected void raise_OnDownloadCompleted(object sender, EventArgs e)
        {
            EventHandler handler = OnDownloadCompleted;
            if (handler != null)
                handler(sender, e);
        }

        /// <summary>
        /// Event that occurs when DownloadCompleted is raised or when download progress
        /// is at an increment in either whole number percents, 20, 30, and so on or
        /// the multiple of 0.05 e.g. 0.05, 0.1, 0.15, 0.2, and so on, depending
        /// on whether the property DownloadProgressAsPercent is true
        /// or false.
        /// </summary>
        public override event EventHandler<DownloadProgressEventArgs> DownloadProgress
        {
            // Progress is never reported, so subscriptions are accepted and dropped.
            add { }
            remove { }
        }

        /// <summary>
        /// Event that occurs when there has been an error in the download process 
        /// </summary>
        public override event EventHandler<ExceptionEventArgs> DownloadFailed
        {
            add { OnDownloadFailed += value; }
            remove { OnDownloadFailed -= value; }
        }
        protected event EventHandler<ExceptionEventArgs> OnDownloadFailed;

        protected void raise_OnDownloadFailed(object sender, ExceptionEventArgs e)
        {
            EventHandler<ExceptionEventArgs> handler = OnDownloadFailed;
            if (handler != null)
                handler(sender, e);
        }

        /// <summary>
        /// Occurs when the pixel data of the bitmap fails to decode.
        /// </summary>
        public override event EventHandler<ExceptionEventArgs> DecodeFailed
        {
            // Handlers are attached to the core bitmap, which raises the event; the local
            // OnDecodeFailed below never receives these subscriptions.
            add { m_bitmap.DecodeFailed += value; }
            remove { m_bitmap.DecodeFailed -= value; }
        }

        protected event EventHandler<ExceptionEventArgs> OnDecodeFailed;

        protected void raise_OnDecodeFailed(object sender, ExceptionEventArgs e)
        {
            EventHandler<ExceptionEventArgs> handler = OnDecodeFailed;
            if (handler != null)
                handler(sender, e);
        }

        /// <summary>
        /// Only explicit disposal releases the core bitmap; no finalizer is declared here.
        /// </summary>
        protected virtual void Dispose(bool manualDispose)
        {
            if (manualDispose)
            {
                // Release all managed resources
                ReleaseManagedResources();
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
