using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using msclr;
using msclr.com;
using VelroNex.Internal;

namespace VelroNex.Core
{
    public sealed partial class LfWriteableBitmap : LfBitmapSource
    {
        readonly WicBitmapComPointer m_pBitmap;

        readonly WicBitmapLockComPointer m_pBMLock;
        /// <summary>
        /// The nested finally blocks make the base dispose and both COM wrapper disposals run even
        /// if an earlier release throws.
        /// </summary>
        protected override sealed void Dispose(bool disposing)
        {
            if (disposing)
            {
                // dispose managed resources
                try
                {
                    // The lock is released before the bitmap it locks; the buffer fields are then
                    // cleared so Buffer reports zero after disposal.
                    m_pBMLock.Release();
                    m_pBitmap.Release();
                    m_buffer = IntPtr.Zero;
                    // Resetting the count drops any outstanding locks, so a later Unlock throws
                    // instead of releasing again.
                    m_locks = 0;
                    m_cbBuffer = 0;
                    m_stride = 0;
                }
                finally
                {
                    // call base dispose
                    try
                    {
                        base.Dispose(true);
                    }
                    finally
                    {
                        // clean up these native resources
                        try
                        {
                            m_pBMLock.Dispose();
                        }
                        finally
                        {
                            m_pBitmap.Dispose();
                        }
                    }
                }
            }
            else
                base.Dispose(false);
        }

        /// <summary>
        /// Gets the dots per inch of the LfWriteableBitmap in the horizontal direction.
        /// </summary>
        public new double DpiX
        {
            get 
            {
                return base.DpiX;
            }
            set
            {
                SetResolution(value, m_dpiY);
            }
        }

        /// <summary>
        /// Gets the dots per inch of the LfWriteableBitmap in the vertical direction.
        /// </summary>
        public new double DpiY
        {
            get
            {
                return base.DpiY;
            }
            set
            {
                SetResolution(m_dpiX, value);
            }
        }

        /// <summary>
        /// Gets the IntPtr to the backbuffer of the LfWriteableBitmap.
        /// </summary>
        /// <remarks>
        /// The stride of the buffer can be obtained by calling Stride property.
        /// </remarks>
        public IntPtr Buffer
        {
            get
            {
                return m_buffer;
            }
        }

        /// <summary>
        /// Gets the size, in bytes, of the buffer
        /// </summary>
        public int BufferSize
        {
            get
            {
                return m_cbBuffer;
            }
        }

        /// <summary>
        /// Valid only while m_locks is above zero; Unlock clears it when the last lock goes away.
        /// </summary>
        IntPtr m_buffer;
        int m_locks;
        int m_cbBuffer;

        /// <summary>
        /// Gets the palette of the LfWriteableBitmap.
        /// </summary>
        public new LfBitmapPalette Palette
        {
            get
            {
                return base.Palette;
            }
            set
            {
                SetPalette(value);
            }
        }

        /// <summary>
        /// Write pixels to the WriteableBitmap, from a buffer given the data rectangle,
        /// the buffer, the size of the buffer, the stride of the buffer, and the
        /// destination position.
        /// </summary>
        /// <param name="sourceRect">
        /// Source rectangle in the buffer from which to copy pixel data.
        /// </param>
        /// <param name="sourceBuffer">
        /// Pointer to source buffer.
        /// </param>
        /// <param name="sourceBufferSize">
        /// Size of source buffer.
        /// </param>
        /// <param name="sourceBufferStride">
        /// Stride of source buffer.
        /// </param>
        /// <param name="destinationX">
        /// X coordinate of destination WriteableBitmap.
        /// </param>
        /// <param name="destinationY">
        /// Y coordinate of destination WriteableBitmap.
        /// </param>
        /// <exception cref="T:System.ArgumentOutOfRangeException">
        /// destinationX or destinationY is an invalid position in this LfWriteableBitmap.
        /// or
        /// sourceRect falls outside of this LfWriteableBitmap.
        /// or
        /// sourceRect falls outside the range of the backbuffer, which is determined by the stride and the height of the source rectangle.
        /// </exception>
        /// <exception cref="T:System.ArgumentNullException">sourceBuffer is null.</exception>
        /// <exception cref="T:System.ArgumentOutOfRangeException">
        /// sourceBufferStride is less than 1.
        /// </exception>
        public void WritePixels(Int32Rect sourceRect, IntPtr sourceBuffer, int sourceBufferSize, int sourceBufferStride, int destinationX, int destinationY)
        {
            if (sourceBuffer == IntPtr.Zero)
                throw new ArgumentNullException("sourceBuffer");
            if (sourceBufferStride < 1)
                throw new ArgumentOutOfRangeException("sourceBufferStride");
            // The destination origin must lie inside the bitmap, so writing into a zero-width or
            // zero-height bitmap always throws.
            if(destinationX < 0 || destinationX >= m_width)
                throw new ArgumentOutOfRangeException("destinationX");
            if(destinationY < 0 || destinationY >= m_height)
                throw new ArgumentOutOfRangeException("destinationY");
            // Only the top-left of sourceRect is checked against zero; its size is checked against
            // the room left after the destination point.
            if (sourceRect.X < 0 || sourceRect.Y < 0 || destinationX + sourceRect.Width > m_width || destinationY + sourceRect.Height > m_height)
                throw new ArgumentOutOfRangeException("sourceRect", "sourceRect falls outside the range of the LfWriteableBitmap.");
            // The buffer must reach the end of the last source row, and one row must fit in the
            // stride. For example, 32 bits per pixel with X + Width = 10 needs (320 + 7) / 8 = 40
            // bytes, and Y + Height = 5 at stride 40 needs at least 200 bytes.
            if (((sourceRect.Y + sourceRect.Height) * sourceBufferStride) > sourceBufferSize ||
                ((m_format.BitsPerPixel * (sourceRect.X + sourceRect.Width) + 7) / 8) > sourceBufferStride)
                throw new ArgumentOutOfRangeException("sourceRect", "sourceRect falls outside the range of the sourceBuffer or sourceBufferStride is too small.");
            DoWritePixels(sourceRect, sourceBuffer, sourceBufferStride, destinationX, destinationY);
        }

        /// <summary>
        /// Write pixels to the LfWriteableBitmap object from a single buffer.
        /// </summary>
        /// <param name="sourceRect">
        /// The source data rectangle to write. If an empty rectangle is specified for sourceRect,
        /// this method will write all the data of buffer to this LfWriteableBitmap.
        /// </param>
        /// <param name="buffer">
        /// Pointer to source buffer.
        /// </param>
        /// <param name="bufferSize">
        /// Size of the source buffer.
        /// </param>
        /// <param name="stride">
        /// Stride of the source buffer.
        /// </param>
        /// <exception cref="T:System.ArgumentOutOfRangeException">
        /// sourceRect falls outside of this LfWriteableBitmap.
        /// </exception>
        /// <exception cref="T:System.ArgumentNullException">
        /// buffer is null.
        /// </exception>
        /// <exception cref="T:System.ArgumentOutOfRangeException">
        /// stride is less than 1.
        /// </exception>
        public void WritePixels(Int32Rect sourceRect, IntPtr buffer, int bufferSize, int stride)
        {
            if (buffer == IntPtr.Zero)
                throw new ArgumentNullException("buffer");
            if (stride < 1)
                throw new ArgumentOutOfRangeException("stride");
            
            // Here sourceRect picks the destination area, and the buffer is read from its own
            // origin.
            if(sourceRect.IsEmpty) // an empty rectangle updates the entire bitmap.
                sourceRect = new Int32Rect(0, 0, m_width, m_height);
            else if (sourceRect.X < 0 || sourceRect.Y < 0 || sourceRect.Width + sourceRect.X > m_width || sourceRect.Height + sourceRect.Y > m_height)
                throw new ArgumentOutOfRangeException("sourceRect", "The rectangle falls out of the bitmap's bounds.");

            // Checks only Height rows and Width pixels, because the buffer is read from (0,0); for
            // example, 24 bits per pixel with Width 10 needs a stride of at least 30.
            if((sourceRect.Height * stride) > bufferSize || ((m_format.BitsPerPixel * sourceRect.Width + 7) / 8) > stride)
                throw new ArgumentException("Pixel buffer is too small or stride is too small.");

            // The source rectangle is rebased to the buffer origin, and its old position becomes
            // the destination.
            Int32Rect rect = new Int32Rect(0, 0, sourceRect.Width, sourceRect.Height);
            DoWritePixels(rect, buffer, stride, sourceRect.X, sourceRect.Y);
        }

        public int Stride
        {
            get { return m_stride; }
        }
        private int m_stride;

        /// <summary>
        /// Unlock the LfWriteableBitmap.  When the last lock is released, the back buffer is released.
        /// </summary>
        /// <remarks><para>Each call to Lock must be followed by a corresponding call to Unlock.</para>
        /// </remarks>
        /// <exception cref="T:System.InvalidOperationException">Thrown if the bitmap is unlocked.</exception>
        public void Unlock()
        {
            // Lock calls nest; the native lock is released only when the count returns to zero.
            if (m_locks == 0)
            {
                throw new InvalidOperationException("Unlock cannot be called on an unlocked LfWriteableBitmap.");
            }
            m_locks--;
            if (m_locks == 0)
            {
                // After the last unlock, Buffer, BufferSize and Stride all read zero until the
                // bitmap is locked again.
                m_pBMLock.Release();
                m_buffer = default(IntPtr);
                m_cbBuffer = 0;
                m_stride = 0;
            }
        }

        internal LfWriteableBitmap()
        {
            m_pBitmap = new WicBitmapComPointer();
            m_pBMLock = new WicBitmapLockComPointer();
        }

        /// <summary>
        /// Copies a WPF BitmapSource; a format outside PixelFormatTable is first converted to Bgra32.
        /// </summary>
        public LfWriteableBitmap(BitmapSource bitmapSource) : this()
        {
            if (bitmapSource == null)
                throw new ArgumentNullException("bitmapSource");
            if (Array.IndexOf(PixelFormatTable, bitmapSource.Format) < 0)
                bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
            PixelFormat format = bitmapSource.Format;
            int width = bitmapSource.PixelWidth, height = bitmapSource.PixelHeight;
            int stride = (width * format.BitsPerPixel + 7) / 8;
            byte[] pixels = new byte[stride * height];
            bitmapSource.CopyPixels(pixels, stride, 0);
            LfBitmapPalette palette = Wic.IsIndexed(format) ? LfiBitmapSource.ToCorePalette(bitmapSource.Palette) : null;
            Wic.AttachPixels(this, pixels, width, height, stride, format, palette, bitmapSource.DpiX, bitmapSource.DpiY);
        }

        /// <summary>
        /// Creates a zero-filled bitmap; an indexed format needs a palette.
        /// </summary>
        public unsafe LfWriteableBitmap(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat, BitmapPalette palette) : this()
        {
            if (pixelWidth <= 0)
                throw new ArgumentOutOfRangeException("pixelWidth");
            if (pixelHeight <= 0)
                throw new ArgumentOutOfRangeException("pixelHeight");
            if (palette == null && Wic.IsIndexed(pixelFormat))
                throw new ArgumentNullException("palette", "An indexed pixel format needs a palette.");
            LfBitmapPalette corePalette = palette == null ? null : LfiBitmapSource.ToCorePalette(palette);
            Wic.Bind(this, Wic.Create(pixelWidth, pixelHeight, pixelFormat, corePalette), dpiX, dpiY);
        }

        /// <summary>
        /// Decodes frame frameIndex of an encoded image held in native memory.
        /// </summary>
        public unsafe LfWriteableBitmap(IntPtr buffer, int bufferSize, int frameIndex) : this()
        {
            if (buffer == IntPtr.Zero)
                throw new ArgumentNullException("buffer");
            if (bufferSize <= 0)
                throw new ArgumentOutOfRangeException("bufferSize");
            Load(null, null, (byte*)buffer, bufferSize, frameIndex);
        }

        public LfWriteableBitmap(IntPtr buffer, int bufferSize) : this(buffer, bufferSize, 0)
        {
        }

        public unsafe LfWriteableBitmap(byte[] buffer, int frameIndex) : this()
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            Load(null, buffer, null, 0, frameIndex);
        }

        public LfWriteableBitmap(byte[] buffer) : this(buffer, 0)
        {
        }

        /// <summary>
        /// Decodes frame frameIndex of the image read from the stream's position; a seekable stream is
        /// left at that position.
        /// </summary>
        public unsafe LfWriteableBitmap(Stream streamSource, int frameIndex) : this()
        {
            Load(null, Wic.ReadAll(streamSource), null, 0, frameIndex);
        }

        public LfWriteableBitmap(Stream streamSource) : this(streamSource, 0)
        {
        }

        /// <summary>
        /// Decodes frame frameIndex of the file a file:// Uri names.
        /// </summary>
        public unsafe LfWriteableBitmap(Uri uriSource, int frameIndex) : this()
        {
            if (uriSource == null)
                throw new ArgumentNullException("uriSource");
            if (!uriSource.IsAbsoluteUri || !uriSource.IsFile)
                throw new NotSupportedException("uriSource does not use the file:// scheme.");
            string path = uriSource.LocalPath;
            if (!File.Exists(path))
                throw new FileNotFoundException(null, path);
            Load(path, null, null, 0, frameIndex);
        }

        public LfWriteableBitmap(Uri uriSource) : this(uriSource, 0)
        {
        }

        /// <summary>
        /// Decodes a frame of a file, or else of memory, into this bitmap at the frame's own resolution.
        /// </summary>
        private unsafe void Load(string path, byte[] bytes, byte* data, int size, int frameIndex)
        {
            Wic.Decode(path, bytes, data, size, d =>
            {
                Wic.Attach(this, Wic.Frame(d, frameIndex));
                return true;
            });
        }

        /// <summary>
        /// Creates a bitmap from a packed DIB (BITMAPINFOHEADER or later, colour masks or table, then
        /// the bits) by putting the BITMAPFILEHEADER of a .bmp file in front and decoding that.
        /// </summary>
        public static unsafe LfWriteableBitmap FromDib(IntPtr buffer, int bufferSize)
        {
            if (buffer == IntPtr.Zero)
                throw new ArgumentNullException("buffer");
            byte* dib = (byte*)buffer;
            int headerSize = bufferSize < 40 ? 0 : *(int*)dib;
            if (headerSize < 40 || headerSize > bufferSize)
                throw new ArgumentOutOfRangeException("bufferSize", "The buffer does not hold a BITMAPINFOHEADER.");
            int bitCount = *(ushort*)(dib + 14), compression = *(int*)(dib + 16), colorsUsed = *(int*)(dib + 32);
            // BI_BITFIELDS (3) and BI_ALPHABITFIELDS (6) masks follow a 40-byte header; later headers hold them.
            int masks = headerSize != 40 ? 0 : compression == 3 ? 12 : compression == 6 ? 16 : 0;
            int colors = colorsUsed != 0 ? colorsUsed : bitCount <= 8 ? 1 << bitCount : 0;
            byte[] file = new byte[14 + bufferSize];
            fixed (byte* f = file)
            {
                f[0] = (byte)'B';
                f[1] = (byte)'M';
                *(int*)(f + 2) = file.Length;
                *(int*)(f + 10) = 14 + headerSize + masks + colors * 4; // offset of the bits
            }
            Marshal.Copy(buffer, file, 14, bufferSize);
            return new LfWriteableBitmap(file, 0);
        }

        /// <summary>
        /// Creates a bitmap holding a copy of any COM object that implements IWICBitmapSource.
        /// </summary>
        public static unsafe LfWriteableBitmap FromUnknown(IntPtr pUnknown)
        {
            if (pUnknown == IntPtr.Zero)
                throw new ArgumentNullException("pUnknown");
            Guid iid = IWICBitmapSource.IID;
            IntPtr source;
            Wic.Check(Marshal.QueryInterface(pUnknown, ref iid, out source));
            LfWriteableBitmap bitmap = new LfWriteableBitmap();
            Wic.Attach(bitmap, (IWICBitmapSource*)source);
            return bitmap;
        }

        /// <summary>
        /// Makes bitmap the one this object writes to; Wic.Bind calls it with the new pixels.
        /// </summary>
        internal unsafe void AttachBitmap(IWICBitmap* bitmap)
        {
            if (m_locks != 0)
                throw new InvalidOperationException("The LfWriteableBitmap is locked.");
            m_pBitmap.Release();
            m_pBitmap.Attach(bitmap);
        }

        /// <summary>
        /// Borrowed pointer to the backing bitmap; m_pBitmap keeps the reference.
        /// </summary>
        private unsafe IWICBitmap* Bitmap
        {
            get
            {
                if (!m_pBitmapSrc)
                    throw new ObjectDisposedException("LfWriteableBitmap");
                IWICBitmap* p = m_pBitmap.GetInterface();
                Wic.Release(p);
                return p;
            }
        }

        private unsafe void SetPalette(LfBitmapPalette palette)
        {
            if (palette == null)
                throw new ArgumentNullException("value");
            Wic.SetPalette(Bitmap, palette);
            m_palette = palette;
        }

        private unsafe void SetResolution(double dpiX, double dpiY)
        {
            if (!(dpiX > 0 && dpiY > 0))
                throw new ArgumentOutOfRangeException("value");
            Wic.Check(Bitmap->SetResolution(dpiX, dpiY));
            m_dpiX = dpiX;
            m_dpiY = dpiY;
        }

        /// <summary>
        /// Locks the bitmap for reading and writing, exposing its memory through Buffer, BufferSize and
        /// Stride. Calls nest: the first takes the WIC lock, and the matching last Unlock releases it.
        /// </summary>
        public unsafe void Lock()
        {
            if (m_locks == 0)
            {
                WICRect rect = new WICRect(new Int32Rect(0, 0, m_width, m_height));
                IWICBitmapLock* bitmapLock;
                Wic.Check(Bitmap->Lock(&rect, 3 /* WICBitmapLockRead | WICBitmapLockWrite */, &bitmapLock));
                try
                {
                    uint stride, size;
                    byte* data;
                    Wic.Check(bitmapLock->GetStride(&stride));
                    Wic.Check(bitmapLock->GetDataPointer(&size, &data));
                    m_pBMLock.Attach(bitmapLock);
                    m_buffer = (IntPtr)data;
                    m_cbBuffer = (int)size;
                    m_stride = (int)stride;
                }
                finally
                {
                    // m_pBMLock holds the lock from here until the last Unlock.
                    Wic.Release(bitmapLock);
                }
            }
            m_locks++;
        }

        /// <summary>
        /// Copies sourceRect of a buffer whose rows are sourceBufferStride bytes apart, in this bitmap's
        /// format, to the destination; formats below 8 bits per pixel are copied pixel by pixel.
        /// </summary>
        private unsafe void DoWritePixels(Int32Rect sourceRect, IntPtr sourceBuffer, int sourceBufferStride, int destinationX, int destinationY)
        {
            int bpp = m_format.BitsPerPixel, mask = (1 << Math.Min(bpp, 8)) - 1;
            Lock();
            try
            {
                for (int y = 0; y < sourceRect.Height; y++)
                {
                    byte* src = (byte*)sourceBuffer + (long)(sourceRect.Y + y) * sourceBufferStride;
                    byte* dst = (byte*)m_buffer + (long)(destinationY + y) * m_stride;
                    if (bpp % 8 == 0)
                    {
                        int bytes = sourceRect.Width * (bpp / 8);
                        System.Buffer.MemoryCopy(src + sourceRect.X * (bpp / 8), dst + destinationX * (bpp / 8), bytes, bytes);
                        continue;
                    }
                    // Pixels are packed from the most significant bit of each byte.
                    for (int x = 0; x < sourceRect.Width; x++)
                    {
                        int s = (sourceRect.X + x) * bpp, d = (destinationX + x) * bpp, shift = 8 - bpp - (d & 7);
                        int value = src[s >> 3] >> (8 - bpp - (s & 7)) & mask;
                        dst[d >> 3] = (byte)(dst[d >> 3] & ~(mask << shift) | value << shift);
                    }
                }
            }
            finally { Unlock(); }
        }

        /// <summary>
        /// Writes sourceRect of source (all of it when empty), converted to this bitmap's format, with
        /// its top left at the destination.
        /// </summary>
        public unsafe void WritePixels(Int32Rect sourceRect, LfBitmapSource source, int destinationX, int destinationY)
        {
            IWICBitmapSource* src = Wic.Source(source);
            if (sourceRect.IsEmpty)
                sourceRect = new Int32Rect(0, 0, source.PixelWidth, source.PixelHeight);
            CheckRect(sourceRect, source, "sourceRect");
            if (CheckRect(new Int32Rect(destinationX, destinationY, sourceRect.Width, sourceRect.Height), this, "sourceRect"))
                WriteSource(src, sourceRect, destinationX, destinationY);
        }

        public void WritePixels(Int32Rect sourceRect, Array sourceBuffer, int sourceBufferStride, int destinationX, int destinationY)
        {
            Wic.Pinned(sourceBuffer, 0, (p, size) => WritePixels(sourceRect, p, size, sourceBufferStride, destinationX, destinationY));
        }

        /// <summary>
        /// Writes pixels, from element offset of the array on, into sourceRect (all of the bitmap when empty).
        /// </summary>
        public void WritePixels(Int32Rect sourceRect, Array pixels, int stride, int offset)
        {
            Wic.Pinned(pixels, offset, (p, size) => WritePixels(sourceRect, p, size, stride));
        }

        /// <summary>
        /// Sets every pixel of bounds to fillColor, converted to the bitmap's format.
        /// </summary>
        public void FillRectangle(Int32Rect bounds, Color fillColor)
        {
            if (!CheckRect(bounds, this, "bounds"))
                return;
            byte[] pixels = new byte[bounds.Width * bounds.Height * 4];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = fillColor.B;
                pixels[i + 1] = fillColor.G;
                pixels[i + 2] = fillColor.R;
                pixels[i + 3] = fillColor.A;
            }
            WriteBgra32(bounds, pixels);
        }

        public void DrawHighlight(Int32Rect bounds, Color highlightColor)
        {
            DrawHighlights(new[] { bounds }, new[] { highlightColor });
        }

        public void DrawHighlight(Int32Rect[] bounds, Color highlightColor)
        {
            if (bounds == null)
                throw new ArgumentNullException("bounds");
            DrawHighlights(bounds, Enumerable.Repeat(highlightColor, bounds.Length).ToArray());
        }

        /// <summary>
        /// Marks each rectangle as a highlighter pen does, in the colour at the same position: each
        /// colour channel is multiplied by the highlight's, weighted by the highlight's alpha, so dark
        /// content stays readable. The pixels' alpha is kept.
        /// </summary>
        public void DrawHighlights(Int32Rect[] bounds, Color[] highlightColors)
        {
            if (bounds == null)
                throw new ArgumentNullException("bounds");
            if (highlightColors == null)
                throw new ArgumentNullException("highlightColors");
            if (bounds.Length != highlightColors.Length)
                throw new ArgumentException("bounds and highlightColors must have the same length.", "highlightColors");
            foreach (Int32Rect r in bounds)
                CheckRect(r, this, "bounds");
            for (int k = 0; k < bounds.Length; k++)
            {
                Color c = highlightColors[k];
                if (!CheckRect(bounds[k], this, "bounds"))
                    continue;
                byte[] pixels = ReadBgra32(bounds[k]);
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    pixels[i] = Tint(pixels[i], c.B, c.A);
                    pixels[i + 1] = Tint(pixels[i + 1], c.G, c.A);
                    pixels[i + 2] = Tint(pixels[i + 2], c.R, c.A);
                }
                WriteBgra32(bounds[k], pixels);
            }
        }

        private static byte Tint(byte value, byte tint, byte alpha)
        {
            return (byte)(value + (value * tint / 255 - value) * alpha / 255);
        }

        /// <summary>
        /// Blends sourceRect of source (all of it when empty) over this bitmap at the destination. A
        /// pixel's opacity is the source's alpha times the mask's value at the same offset from
        /// (maskX, maskY): the mask's alpha when it has alpha (a format or palette with it), else its
        /// brightness, so white is opaque and black transparent; options.NegateMask inverts the mask.
        /// DisableDoubleRendering only concerns caching, and the source is read once here.
        /// </summary>
        public void BlendPixels(Int32Rect sourceRect, LfBitmapSource source, int maskX, int maskY, LfBitmapSource mask, int destinationX, int destinationY, AlphaBlendOptions options)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (mask == null)
                throw new ArgumentNullException("mask");
            if (sourceRect.IsEmpty)
                sourceRect = new Int32Rect(0, 0, source.PixelWidth, source.PixelHeight);
            Int32Rect maskRect = new Int32Rect(maskX, maskY, sourceRect.Width, sourceRect.Height);
            Int32Rect target = new Int32Rect(destinationX, destinationY, sourceRect.Width, sourceRect.Height);
            CheckRect(sourceRect, source, "sourceRect");
            CheckRect(maskRect, mask, "mask");
            if (!CheckRect(target, this, "sourceRect"))
                return;
            byte[] src = ReadBgra32(source, sourceRect);
            byte[] maskPixels = ReadBgra32(mask, maskRect);
            byte[] dst = ReadBgra32(target);
            bool maskHasAlpha = Wic.HasAlpha(mask.Format)
                || mask.Palette != null && mask.Palette.Colors != null && mask.Palette.Colors.Any(c => c.A != 255);
            for (int i = 0; i < dst.Length; i += 4)
            {
                // Brightness with BT.601 weights (B 29, G 150, R 77 of 256).
                int opacity = maskHasAlpha ? maskPixels[i + 3] : (maskPixels[i] * 29 + maskPixels[i + 1] * 150 + maskPixels[i + 2] * 77) >> 8;
                if (options.NegateMask)
                    opacity = 255 - opacity;
                opacity = opacity * src[i + 3] / 255;
                for (int c = 0; c < 3; c++)
                    dst[i + c] = (byte)((src[i + c] * opacity + dst[i + c] * (255 - opacity)) / 255);
                dst[i + 3] = (byte)(opacity + dst[i + 3] * (255 - opacity) / 255);
            }
            WriteBgra32(target, dst);
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException unless rect lies within bitmap; says whether it has pixels.
        /// </summary>
        private static bool CheckRect(Int32Rect rect, LfBitmapSource bitmap, string paramName)
        {
            if (rect.X < 0 || rect.Y < 0 || rect.Width < 0 || rect.Height < 0 || rect.X + rect.Width > bitmap.PixelWidth || rect.Y + rect.Height > bitmap.PixelHeight)
                throw new ArgumentOutOfRangeException(paramName);
            return rect.Width > 0 && rect.Height > 0;
        }

        /// <summary>
        /// BGRA32 copy of a rectangle of bitmap; this bitmap is read through its lock, so that works
        /// while a caller holds it locked.
        /// </summary>
        private unsafe byte[] ReadBgra32(LfBitmapSource bitmap, Int32Rect rect)
        {
            if (bitmap != this)
                return Wic.ReadBgra32(Wic.Source(bitmap), rect);
            return ReadBgra32(rect);
        }

        /// <summary>
        /// Reads through a copy of the locked bytes padded to stride * height, as the lock's buffer may
        /// end without the last row's padding.
        /// </summary>
        private unsafe byte[] ReadBgra32(Int32Rect rect)
        {
            Lock();
            try
            {
                byte[] bytes = new byte[m_stride * m_height];
                Marshal.Copy(m_buffer, bytes, 0, Math.Min(m_cbBuffer, bytes.Length));
                IWICBitmap* copy;
                fixed (byte* p = bytes)
                    copy = Wic.FromMemory(p, m_width, m_height, m_stride, bytes.Length, m_format, m_palette);
                try { return Wic.ReadBgra32((IWICBitmapSource*)copy, rect); }
                finally { Wic.Release(copy); }
            }
            finally { Unlock(); }
        }

        /// <summary>
        /// Writes BGRA32 pixels (stride rect.Width * 4) into rect, converted to this bitmap's format.
        /// </summary>
        private unsafe void WriteBgra32(Int32Rect rect, byte[] pixels)
        {
            IWICBitmap* b;
            fixed (byte* p = pixels)
                b = Wic.FromMemory(p, rect.Width, rect.Height, rect.Width * 4, pixels.Length, PixelFormats.Bgra32, null);
            try { WriteSource((IWICBitmapSource*)b, new Int32Rect(0, 0, rect.Width, rect.Height), rect.X, rect.Y); }
            finally { Wic.Release(b); }
        }

        /// <summary>
        /// Writes sourceRect of src, converted to this bitmap's format and palette, at the destination.
        /// </summary>
        private unsafe void WriteSource(IWICBitmapSource* src, Int32Rect sourceRect, int destinationX, int destinationY)
        {
            IWICBitmapSource* converted = Wic.Convert(src, m_format, m_palette);
            try
            {
                int stride;
                byte[] pixels = Wic.Pixels(converted, sourceRect, m_format.BitsPerPixel, out stride);
                fixed (byte* p = pixels)
                    DoWritePixels(new Int32Rect(0, 0, sourceRect.Width, sourceRect.Height), (IntPtr)p, stride, destinationX, destinationY);
            }
            finally { Wic.Release(converted); }
        }
    }
}
