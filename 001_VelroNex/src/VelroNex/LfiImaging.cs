using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using VelroNex.Core;

using LfBrightnessContrastAdjustedBitmap = VelroNex.Core.LfBrightnessContrastAdjustedBitmap;

namespace VelroNex
{
	public sealed class LfiBitmapFrame
	{
		// internal fields
		internal LfiBitmapDecoder m_decoder;
		internal LfiBitmapSource m_bitmap;
		internal LfBitmapSource m_corebm;
		internal BitmapPalette m_palette;

		internal PixelFormat m_format;
		internal LfiBitmapCodec m_codec;
		internal double m_dpiX;
		internal double m_dpiY;

		internal int m_width;
		internal int m_height;
		internal int m_frameIndex;

		//// internal constructor
		internal LfiBitmapFrame() {}

		/// <summary>
		/// Initializes a new instance of <see cref="LfiBitmapFrame"/>.
		/// </summary>
		/// <param name="bitmap">An instance of <see cref="LfiBitmapSource"/>.</param>
		/// <param name="codec">The codec that this frame was encoded with.</param>
		public LfiBitmapFrame(LfiBitmapSource bitmap, LfiBitmapCodec codec)
		{
			m_bitmap = bitmap;
			m_codec = codec;

			if (bitmap == null) throw new ArgumentNullException("bitmap");
			// The core bitmap is what the frame reads its size, format and resolution from. The
			// managed wrapper is kept so DecodeBitmap can return it without wrapping again.
			LfBitmapSource corebm = bitmap.CoreBitmap;
			m_corebm = corebm;

			// The double negation turns the native source handle into a bool, so it is true only
			// while the core bitmap still holds a native source. A disposed wrapper fails here and
			// is reported as an ArgumentException rather than failing later when properties are
			// read.
			if (corebm != null && !(!corebm.m_pBitmapSrc))
				{ GetPropertiesFromBitmap(); }
			else throw new ArgumentException("The LfiBitmapSource instance has been disposed.", "bitmap");
		}

		/// <summary>
		/// Initializes a new instance of <see cref="LfiBitmapFrame"/>.
		/// </summary>
		/// <param name="bitmap">An instance of <see cref="LfiBitmapSource"/>.</param>
		public LfiBitmapFrame(LfiBitmapSource bitmap)
		{
			m_bitmap = bitmap;
			m_codec = LfiBitmapCodec.Unknown;

			if (bitmap == null) throw new ArgumentNullException("bitmap");
			LfBitmapSource corebm = bitmap.CoreBitmap;
			m_corebm = corebm;

			if (corebm != null && !(!corebm.m_pBitmapSrc))
				{ GetPropertiesFromBitmap(); }
			else throw new ArgumentException("The LfiBitmapSource instance has been disposed.", "bitmap");
		}

		/// <summary>
		/// Initializes a new instance of <see cref="LfiBitmapFrame"/>.
		/// </summary>
		/// <param name="bitmap">An instance of <see cref="LfBitmapSource"/>.</param>
		/// <param name="codec">The codec that this frame was encoded with.</param>
		public LfiBitmapFrame(LfBitmapSource bitmap, LfiBitmapCodec codec)
		{
			m_corebm = bitmap;
			m_codec = codec;

			if (bitmap == null) throw new ArgumentNullException("bitmap");

			// The check is the same as in the wrapper constructors, but applied to the core bitmap
			// directly.
			if (!(!bitmap.m_pBitmapSrc))
				{ GetPropertiesFromBitmap(); }
			else throw new ArgumentException("The LfiBitmapSource instance has been disposed.", "bitmap");
		}

		/// <summary>
		/// Initializes a new instance of <see cref="LfiBitmapFrame"/>.
		/// </summary>
		/// <param name="bitmap">An instance of <see cref="LfBitmapSource"/>.</param>
		public LfiBitmapFrame(LfBitmapSource bitmap)
		{
			m_corebm = bitmap;
			m_codec = LfiBitmapCodec.Unknown;

			if (bitmap == null) throw new ArgumentNullException("bitmap");

			if (!(!bitmap.m_pBitmapSrc))
				{ GetPropertiesFromBitmap(); }
			else throw new ArgumentException("The LfiBitmapSource instance has been disposed.", "bitmap");
		}

		/// <summary>
		/// Gets the value indicating the number of pixels of width.
		/// </summary>
		public int PixelWidth
		{
			get { return m_width; }
		}

		/// <summary>
		/// Gets the value indicating the number of pixels of height.
		/// </summary>
		public int PixelHeight
		{
			get { return m_height; }
		}

		/// <summary>
		/// Gets the value indicating the horizontal resolution in dots per inch.
		/// </summary>
		public double DpiX
		{
			get { return m_dpiX; }
		}

		/// <summary>
		/// Gets the value indicating the vertical resolution in dots per inch.
		/// </summary>
		public double DpiY
		{
			get { return m_dpiY; }
		}

		/// <summary>
		/// Gets the DIPs of width.
		///</summary>
		public double Width
		{
			// Converts pixels to device-independent units at 96 per inch. For example, 1700 pixels
			// at 200 dpi gives 1700 / 200 * 96 = 816. The division is in double, so a zero DpiX
			// yields infinity rather than an exception.
			get { return (m_width / m_dpiX) * 96.0; }
		}

		/// <summary>
		/// Gets the DIPs of height.
		/// </summary>
		public double Height
		{
			// Same conversion as Width, using the vertical resolution.
			get { return (m_height / m_dpiY) * 96.0; }
		}

		/// <summary>
		/// Gets the <see cref="PixelFormat"/> of this frame.
		/// </summary>
		public PixelFormat Format
		{
			get { return m_format; }
		}

		/// <summary>
		/// Gets the <see cref="BitmapPalette"/> of the frame.
		/// </summary>
		public BitmapPalette Palette
		{
			get
			{
				BitmapPalette p = m_palette;
				if (p != null) return p;

				// Formats above 8 bits per pixel are never indexed, so no palette lookup is
				// attempted and nothing is cached.
				if (m_format.BitsPerPixel > 8) return null; // Non-indexed format.
				
				// A loaded managed bitmap is asked each time and its palette is not stored in
				// m_palette, so the result follows any change made to that bitmap.
				LfiBitmapSource bm = m_bitmap;
				if (bm != null) return bm.Palette;

				// A frame made from a core bitmap has no decoder; that bitmap's palette answers.
				if (m_decoder == null)
				{
					LfBitmapPalette core = m_corebm.Palette;
					return core == null ? null : LfiBitmapSource.ToBitmapPalette(core);
				}

				// Only when no managed bitmap is loaded is the palette read from the decoder. It
				// is then cached, so the decoder is asked at most once per frame.
				p = m_decoder.GetPalette(m_frameIndex);
				m_palette = p;
				return p;
			}
		}

		/// <summary>
		/// Gets the value indicating the codec used in the bitmap source.
		/// </summary>
		public LfiBitmapCodec Codec
		{
			get { return m_codec; }
			set { m_codec = value; }
		}

		/// <summary>
		/// Gets the value indicating the index off this <b>LfiBitmapFrame</b>.
		/// </summary>
		public int FrameIndex
		{
			get { return m_frameIndex; }
		}

		/// <summary>
		/// Gets the <see cref="LfiBitmapDecoder"/> from which this <b>BitmapFrame</b> was created.
		/// </summary>
		public LfiBitmapDecoder Decoder
		{
			get { return m_decoder; }
		}

		/// <summary>
		/// Returns an instance of <see cref="LfBitmapSource"/>. The 
		/// instance is decoded in lossy mode when necessary.
		/// </summary>
		/// <returns></returns>
		/// <exception cref="FileNotFoundException"></exception>
		/// <exception cref="IOException"></exception>
		/// <exception cref="InsufficientMemoryException"></exception>
		public LfBitmapSource DecodeCoreBitmap()
		{
			// Decoding is lazy. The first call decodes through the decoder and later calls return
			// the same instance until UnloadBitmap clears it.
			LfBitmapSource corebm = m_corebm;
			if (corebm != null) return corebm;

			corebm = m_decoder.GetCoreBitmap(m_frameIndex);
			m_corebm = corebm;
			return corebm;
		}

		/// <summary>
		/// Returns an instance of <see cref="LfiBitmapSource"/>. The
		/// instance is decoded in lossy mode when necessary.
		/// </summary>
		/// <returns></returns>
		/// <exception cref="FileNotFoundException"></exception>
		/// <exception cref="IOException"></exception>
		/// <exception cref="InsufficientMemoryException"></exception>
		public LfiBitmapSource DecodeBitmap()
		{
			LfiBitmapSource bitmap = m_bitmap;
			if (bitmap != null) return bitmap;

			LfBitmapSource corebm = m_corebm;
			if (corebm != null)
			{
				// An existing core bitmap is wrapped rather than decoded again. Both fields then
				// refer to the same image data.
				bitmap = new LfiBitmapSource(corebm);
				m_bitmap = bitmap;
				return bitmap;
			}

			// Reaching this point means nothing is loaded, so the frame is decoded from its
			// decoder at m_frameIndex.
			bitmap = m_decoder.GetBitmap(m_frameIndex);
			m_bitmap = bitmap;
			return bitmap;
		}

		internal bool IsBitmapLoaded
		{
			// Marshals the bool as a single byte for native callers.
			[return: MarshalAs(UnmanagedType.U1)]
			get { return m_bitmap != null || m_corebm != null; }
		}
		
		/// <summary>
		/// Disposes and clears both cached bitmaps, so the next Decode call decodes again from the
		/// decoder. The frame's stored size, format and dpi are kept.
		/// </summary>
		internal void UnloadBitmap()
		{
			LfiBitmapSource bm = m_bitmap;
			if (bm != null)
			{
				bm.Dispose();
				m_bitmap = null;
			}

			LfBitmapSource corebm = m_corebm;
			if (corebm != null)
			{
				corebm.Dispose();
				m_corebm = null;
			}
		}

		// Private
		private void GetPropertiesFromBitmap()
		{
			// Properties are copied once at construction and are not refreshed if the source
			// changes later.
			m_format = m_corebm.Format;
			m_dpiX = m_corebm.DpiX;
			m_dpiY = m_corebm.DpiY;
			
			m_width = m_corebm.PixelWidth;
			m_height = m_corebm.PixelHeight;
		}
	}

	/// <summary>
	/// Represents a bit mapped image that can be changed in memory and
	/// can get the pxiel information from int the buffer pointer.
	/// </summary>
	sealed public class LfiWriteableBitmap : LfiBitmapSource
	{
		// private fields
		private LfWriteableBitmap m_wbm;

		////  protected overridables

		protected LfiWriteableBitmap() {}

		// Constructors
		/// <summary>
		/// Initializes a new instance of the <b>LfiWriteableBitmap</b> class, using a <b>BitmapSource</b>.
		/// </summary>
		/// <param name="bitmapSource">A <see cref="BitmapSource"/>.</param>
		public LfiWriteableBitmap(BitmapSource bitmapSource)
		{
			// If the core bitmap cannot be created, the finally block disposes the base before the
			// exception propagates, so a half-built instance holds nothing.
			bool ok = false;
			try
			{
				LfWriteableBitmap wbm = new LfWriteableBitmap(bitmapSource);
				m_wbm = wbm;
				// m_wbm and m_bitmap refer to the same core object. Writeable operations go
				// through m_wbm, while members inherited from the base read m_bitmap.
				m_bitmap = wbm;
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		/// <summary>
		/// Initializes a new instance of the <b>LfiWriteableBitmap</b> class, using a pixel width, pixel height, horizontal and vertical dpi, format and a BitmapPalette.
		/// </summary>
		/// <param name="pixelWidth">An Int32 value that specifies the pixel width of the converted bitmap.</param>
		/// <param name="pixelHeight">An Int32 value that specifies the pixel hight of the converted bitamp.</param>
		/// <param name="dpiX">A Double value that specifies the horizontal dpi of the converted bitmap.</param>
		/// <param name="dpiY">A Double value that specifies the vertical dpi of the converted bitmap.</param>
		/// <param name="pixelFormat">A PixelFormat value that specifies the pixel format of the converted bitmap.</param>
		/// <param name="palette">A BitmapPalette value that specifies the palette that is used in the converted bitamp.</param>
		public LfiWriteableBitmap(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat, BitmapPalette palette)
		{
			bool ok = false;
			try
			{
				LfWriteableBitmap wbm = new LfWriteableBitmap(pixelWidth, pixelHeight, dpiX, dpiY, pixelFormat, palette);
				m_wbm = wbm;
				m_bitmap = wbm;
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		/// <summary>
		/// Initializes a new instance of <b>LfiWriteableBitmap</b>, using a data pointer, buffer size, and frame
		/// index into the buffer to decode.
		/// </summary>
		/// <param name="buffer">A data pointer to a buffer. This buffer must contain valid image data.</param>
		/// <param name="bufferSize">Size of the buffer, in bytes.</param>
		/// <param name="frameIndex">The zero-based index of the frame to decode.</param>
		public LfiWriteableBitmap(IntPtr buffer, int bufferSize, int frameIndex)
		{
			bool ok = false;
			try
			{
				LfWriteableBitmap wbm = new LfWriteableBitmap(buffer, bufferSize, frameIndex);
				m_wbm = wbm;
				m_bitmap = wbm;
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		/// <summary>
		/// Initializes a new instance of <b>LfiWriteableBitmap</b>, using a data pointer, buffer size to the
		/// first frame in the image decoded.
		/// </summary>
		/// <param name="buffer">A data pointer to a buffer. This buffer must contain valid image data.</param>
		/// <param name="bufferSize">Size of the buffer, in bytes.</param>
		public LfiWriteableBitmap(IntPtr buffer, int bufferSize)
		{
			bool ok = false;
			try
			{
				LfWriteableBitmap wbm = new LfWriteableBitmap(buffer, bufferSize);
				m_wbm = wbm;
				m_bitmap = wbm;
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		/// <summary>
		/// Initializes a new instance of <b>LfiWriteableBitmap</b> using a managed byte array, and frame
		/// index into the array to decode.
		/// </summary>
		/// <param name="buffer">Array of images specified in a managed byte array.</param>
		/// <param name="frameIndex">The zero-based index of the frame to decode.</param>
		public LfiWriteableBitmap(byte[] buffer, int frameIndex)
		{
			bool ok = false;
			try
			{
				LfWriteableBitmap wbm = new LfWriteableBitmap(buffer, frameIndex);
				m_wbm = wbm;
				m_bitmap = wbm;
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		/// <summary>
		/// Initializes a new instance of <b>LfiWriteableBitmap</b> using a managed byte array. This constructor
		/// will decode only the first frame in the array.
		/// </summary>
		/// <param name="buffer">Array of images specified in a managed byte array.</param>
		public LfiWriteableBitmap(byte[] buffer)
		{
			bool ok = false;
			try
			{
				LfWriteableBitmap wbm = new LfWriteableBitmap(buffer);
				m_wbm = wbm;
				m_bitmap = wbm;
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		/// <summary>
		/// Initializes a new instance of <b>LfiWriteableBitmap</b>, using a stream source, with a specific frame index.
		/// </summary>
		/// <param name="streamSource">A read/write <b>Stream</b> that contains image data. The <b>Stream</b> must contain valid image data.</param>
		/// <param name="frameIndex">The zero-based index of the frame to decode.</param>
		/// <exception cref="ArgumentNullException">streamSource is a null reference</exception>
		/// <exception cref="FileNotFoundException">The encoding or decoding operation could not find the given file.</exception>
		/// <exception cref="IOException">An error occurs while the file is being decoded.</exception>
		/// <exception cref="InsufficientMemoryException">Insufficient memory to complete the operation.</exception>
		public LfiWriteableBitmap(Stream streamSource, int frameIndex)
		{
			bool ok = false;
			try
			{
				LfWriteableBitmap wbm = new LfWriteableBitmap(streamSource, frameIndex);
				m_wbm = wbm;
				m_bitmap = wbm;
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		/// <summary>
		/// Initializes a new instance of <b>LfiWriteableBitmap</b>, using a stream source to the first frame in the image decoded.
		/// </summary>
		/// <param name="streamSource">A read/write <b>Stream</b> that contains image data. The <b>Stream</b> must contain valid image data.</param>
		/// <exception cref="ArgumentNullException">streamSource is a null reference</exception>
		/// <exception cref="FileNotFoundException">The encoding or decoding operation could not find the given file.</exception>
		/// <exception cref="IOException">An error occurs while the file is being decoded.</exception>
		/// <exception cref="InsufficientMemoryException">Insufficient memory to complete the operation.</exception>
		public LfiWriteableBitmap(Stream streamSource)
		{
			bool ok = false;
			try
			{
				LfWriteableBitmap wbm = new LfWriteableBitmap(streamSource);
				m_wbm = wbm;
				m_bitmap = wbm;
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		/// <summary>
		/// Initializes a new instance of <b>LfiWriteableBitmap</b>, using a file path specification, with a specific frame index.
		/// </summary>
		/// <param name="uriSource">A <b>Uri</b> that specifies the file name from which the bitmap is created.</param>
		/// <param name="frameIndex">The zero-based index of the frame to decode.</param>
		/// <exception cref="ArgumentNullException">uriSource is a null reference</exception>
		/// <exception cref="FileNotFoundException">The encoding or decoding operation could not find the given file.</exception>
		/// <exception cref="IOException">An error occurs while the file is being decoded.</exception>
		/// <exception cref="InsufficientMemoryException">Insufficient memory to complete the operation.</exception>
		/// <exception cref="NotSupportedException">uriSource does not use the file:// scheme</exception>
		/// <exception cref="SecurityException">Caller does not have required permissions</exception>
		/// <exception cref="UnauthorizedAccessException">Access is denied.</exception>
		public LfiWriteableBitmap(Uri uriSource, int frameIndex)
		{
			bool ok = false;
			try
			{
				LfWriteableBitmap wbm = new LfWriteableBitmap(uriSource, frameIndex);
				m_wbm = wbm;
				m_bitmap = wbm;
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		/// <summary>
		/// Initializes a new instance of <b>LfiWriteableBitmap</b>, using a file path specification, to the first frame in the image composition.
		/// </summary>
		/// <param name="uriSource">A <b>Uri</b> that specifies the file name from which the bitmap is created.</param>
		/// <exception cref="ArgumentNullException">uriSource is a null reference</exception>
		/// <exception cref="FileNotFoundException">The encoding or decoding operation could not find the given file.</exception>
		/// <exception cref="IOException">An error occurs while the file is being decoded.</exception>
		/// <exception cref="InsufficientMemoryException">Insufficient memory to complete the operation.</exception>
		/// <exception cref="NotSupportedException">uriSource does not use the file:// scheme</exception>
		/// <exception cref="SecurityException">Caller does not have required permissions</exception>
		/// <exception cref="UnauthorizedAccessException">Access is denied.</exception>
		public LfiWriteableBitmap(Uri uriSource)
		{
			bool ok = false;
			try
			{
				LfWriteableBitmap wbm = new LfWriteableBitmap(uriSource);
				m_wbm = wbm;
				m_bitmap = wbm;
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		/// <summary>
		/// Takes the given core bitmap as both the base bitmap and the writeable one. FromDib and
		/// FromUnknown use this to wrap what the core returns.
		/// </summary>
		public LfiWriteableBitmap(LfWriteableBitmap wbm) : base(wbm) { m_wbm = wbm; }

		private void DisposeWriteableBitmap()
		{
			// The core object is disposed once through m_wbm. Both references are then cleared
			// because they alias the same object.
			IDisposable corewbm = m_wbm;
			if (corewbm != null)
				corewbm.Dispose();
			m_wbm = null;
			m_bitmap = null;
		}

		/// <summary>
		/// Retruns a managed <b>LfiWriteableBitmap</b> from the passed-in native pointer to a DIB <see cref="BITMAPINFO"/> structure. 
		/// </summary>
		/// <param name="buffer">A pointer to a DIB <b>BITMAPINFO</b> contiguous in memory.</param>
		/// <param name="bufferSize">The size of the passed in pointer.</param>
		/// <exception cref="UnsupportedFormatException">Unsupported bitmap format.</exception>
		/// <exception cref="InsufficientMemoryException">Insufficient memory to complete the operation.</exception>
		/// <exception cref="CorruptFileException">The file is in a unsupported format.</exception>
		/// <returns>A <see cref="LfiWriteableBitmap"/> created from the passed in native pointer to a DIB <see cref="BITMAPINFO"/> structure.</returns>
		public static LfiWriteableBitmap FromDib(IntPtr buffer, int bufferSize)
		{
			return new LfiWriteableBitmap(LfWriteableBitmap.FromDib(buffer, bufferSize));
		}

		/// <summary>
		///VB6 support.
		/// </summary>
		public static LfiWriteableBitmap FromUnknown(IntPtr pUnknown)
		{
			return new LfiWriteableBitmap(LfWriteableBitmap.FromUnknown(pUnknown));
		}

		// Properties
		/// <summary>
		/// Gets or sets the dots per inch (DPI) in the x-axis direction of the <b>LfiWriteableBitmap</b>.
		/// </summary>
		public new double DpiX
		{
			get { return base.DpiX; }
			set
			{
				// The getter reads through the base while the setter writes to the core writeable
				// bitmap, so reads reflect the value after the core applies it.
				m_wbm.DpiX = value;
			}
		}

		/// <summary>
		/// Gets or sets the dots per inch (DPI) in the y-axis direction of the <b>LfiWriteableBitmap</b>.
		/// </summary>
		public new double DpiY
		{
			get { return base.DpiY; }
			set
			{
				m_wbm.DpiY = value;
			}
		}

		/// <summary>
		/// This is a pointer to the first byte in a fixed block of contiguous memory.
		/// </summary>
		public IntPtr Buffer
		{
			get { return m_wbm.Buffer; }
		}

		/// <summary>
		/// Gets the size of the raw bitmap buffer in terms of <i>number of bytes</i>.
		/// </summary>
		public int BufferSize
		{
			get { return m_wbm.BufferSize; }
		}

		/// <summary>
		/// Gets or sets the BitmapPalette palette to use when drawing this WriteableBitmap.
		/// </summary>
		public new BitmapPalette Palette
		{
			get { return base.Palette; }
			set
			{
				// The WPF palette is converted to the core palette type before it is stored.
				m_wbm.Palette = ToCorePalette(value);
			}
		}

		/// <summary>
		/// Gets the number of bytes in a single row of pixels.
		/// </summary>
		/// <exception cref="InvalidOperationException">The object has been modified since its creation.</exception>
		public int Stride
		{
			get { return m_wbm.Stride; }
		}

		/// <summary>
		/// Blends the current <b>LfiWriteableBitmap</b> with the given <b>LfiBitmapSource</b>.
		/// </summary>
		/// <param name="sourceRect">The source rectangle to blend.</param>
		/// <param name="source">The source pixels to blend with the <b>LfiWriteableBitmap</b>.</param>
		/// <param name="maskX">The left edge of the mask to apply to the blend.</param>
		/// <param name="maskY">The top edge of the mask to apply to the blend.</param>
		/// <param name="mask">The mask to apply to the blend.</param>
		/// <param name="destinationX">The destination left to start blend at.</param>
		/// <param name="destinationY">The destination top to start blend at.</param>
		/// <param name="options">The blend option used.</param>
		/// <exception cref="InsufficientMemoryException">Insufficient memory to complete the operation.</exception>
		public void BlendPixels(Int32Rect sourceRect, LfiBitmapSource source, int maskX, int maskY, LfiBitmapSource mask, int destinationX, int destinationY, AlphaBlendOptions options)
		{
			if (source == null) throw new ArgumentNullException("source");
			// A mask is always required here, and a null mask is rejected just like a null source.
			if (mask == null) throw new ArgumentNullException("mask");

			// Both bitmaps are passed as their core objects, so the blend runs entirely in the
			// core layer.
			m_wbm.BlendPixels(sourceRect, source.CoreBitmap, maskX, maskY, mask.CoreBitmap, destinationX, destinationY, options);
		}

#pragma warning disable 1572
		/// <summary>
		/// Copies the pixel data to the raw buffer.
		/// </summary>
		/// <param name="sourceRect">The rectangle to start copy from.</param>
		/// <param name="buffer">A pointer to start copying pixel data to.</param>
		/// <param name="bufferSize">Size of the buffer.</param>
		/// <param name="stride">Number of bytes in a scan line.</param>
		/// <exception cref="OverflowException">The stride is larger then int.MaxValue.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The source rectangle with bytes per pixel is larger then int.MaxValue.</exception>
		/// <exception cref="InsufficientMemoryException">Insufficient memory to complete the operation.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The stride is smaller than source buffer stride</exception>
		/// <exception cref="ArgumentNullException">Null buffer pointer.</exception>
		/// <exception cref="InvalidOperationException">This operation is not allowed on visually animated Freezable objects. To modify a visually animated Freezable object, modify the associated animated property directly.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The copy of the pixel data result in accessing memory outside of the buffer.</exception>
#pragma warning restore 1572
		public sealed override void CopyPixels(Int32Rect sourceRect, IntPtr buffer, int bufferSize, int stride)
		{
			m_wbm.CopyPixels(sourceRect, buffer, bufferSize, stride);
		}

#pragma warning disable 1572
		/// <summary>
		/// Copies the pixel data to the raw buffer.
		/// </summary>
		/// <param name="pixels">A pointer to start copying pixel data to.</param>
		/// <param name="stride">Number of bytes in a scan line.</param>
		/// <param name="offset">The byte to start reading from the source pixels buffer.</param>
		/// <exception cref="OverflowException">The stride is larger then int.MaxValue.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The source rectangle with bytes per pixel is larger then int.MaxValue.</exception>
		/// <exception cref="InsufficientMemoryException">Insufficient memory to complete the operation.</exception>
		/// <exception cref="ArgumentNullException">Null buffer pointer.</exception>
		/// <exception cref="InvalidOperationException">This operation is not allowed on visually animated Freezable objects. To modify a visually animated Freezable object, modify the associated animated property directly.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The copy of the pixel data result in accessing memory outside of the buffer.</exception>
#pragma warning restore 1572
		public sealed override void CopyPixels(Array pixels, int stride, int offset)
		{
			m_wbm.CopyPixels(pixels, stride, offset);
		}

#pragma warning disable 1572
		/// <summary>
		/// Copies a section of pixel data to a buffer, given a source rectangle, buffer, stride, and offset.
		/// </summary>
		/// <param name="sourceRect">The source area to copy.</param>
		/// <param name="pixels">An array of pixels to write to.</param>
		/// <param name="stride">The stride of the pixel array to write to.</param>
		/// <param name="offset">The offset to start writing to.</param>
		/// <exception cref="ArgumentNullException">The pixels array is invalid.</exception>
		/// <exception cref="ArgumentException">This operation is not allowed on visually animated Freezable objects. To modify a visually animated Freezable object, modify the associated animated property directly.</exception>
		/// <exception cref="OverflowException">The area to be pulled is too large.</exception>
		/// <exception cref="OutOfMemoryException">Insufficient memory to complete the operation.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The stride is smaller than source buffer stride</exception>
		/// <exception cref="ArgumentNullException">Null buffer pointer.</exception>
		/// <exception cref="InvalidOperationException">This operation is not allowed on visually animated Freezable objects. To modify a visually animated Freezable object, modify the associated animated property directly.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The copy of the pixel data result in accessing memory outside of the buffer.</exception>
#pragma warning restore 1572
		public sealed override void CopyPixels(Int32Rect sourceRect, Array pixels, int stride, int offset)
		{
			m_wbm.CopyPixels(sourceRect, pixels, stride, offset);
		}

		/// <summary>
		/// Writes the pixel data to the <b>LfiWriteableBitmap</b>.
		/// </summary>
		/// <param name="sourceRect">A rectangle that specifies the portion of the source bitmap to write with.</param>
		/// <param name="source">The source of the bitmap to write with.</param>
		/// <param name="destinationX">The x-coordinate (in pixels) of the upper-left corner of the source rectangle.</param>
		/// <param name="destinationY">The y-coordinate (in pixels) of the upper-left corner of the source rectangle.</param>
		/// <exception cref="ArgumentException">sourceRect is outside the bounds of the WriteableBitmap.</exception>
		/// <exception cref="InvalidOperationException">The WriteableBitmap is locked or has not been locked. Call the Lock method and try again.</exception>
		public void WritePixels(Int32Rect sourceRect, LfiBitmapSource source, int destinationX, int destinationY)
		{
			if (source == null) throw new ArgumentNullException("source");

			m_wbm.WritePixels(sourceRect, source.CoreBitmap, destinationX, destinationY);
		}

#pragma warning disable 1572
		/// <summary>
		/// Writes the pixel data to the LfiWriteableBitmap. This method does not perform alpha blending.
		/// </summary>
		/// <param name="sourceRect">The source pixels to write from.</param>
		/// <param name="sourceBuffer">The buffer underlying the WriteableBitmap source of pixel data.</param>
		/// <param name="sourceBufferSize">The size of the source buffer.</param>
		/// <param name="sourceBufferStride">The stride of the source buffer.</param>
		/// <param name="destinationX">The destination x-coordinate at which to write the pixel data.</param>
		/// <param name="destinationY">The destination y-coordinate at which to write the pixel data.</param>
		/// <exception cref="InsufficientMemoryException">The memory pointed to by the IntPtr is insufficient.</exception>
		/// <exception cref="ArgumentException">sourceRect is outside the bounds of the WriteableBitmap.</exception>
		/// <exception cref="OverflowException">The stride is larger then int.MaxValue.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The source rectangle with bytes per pixel is larger then int.MaxValue.</exception>
#pragma warning restore 1572
		public void WritePixels(Int32Rect sourceRect, IntPtr sourceBuffer, int sourceBufferSize, int sourceBufferStride, int destinationX, int destinationY)
		{
			m_wbm.WritePixels(sourceRect, sourceBuffer, sourceBufferSize, sourceBufferStride, destinationX, destinationY);
		}

#pragma warning disable 1572
		/// <summary>
		/// Writes the pixel data to the LfiWriteableBitmap. This method does not perform alpha blending.
		/// </summary>
		/// <param name="sourceRect">The source pixels to write from.</param>
		/// <param name="sourceBuffer">The buffer underlying the WriteableBitmap source of pixel data.</param>
		/// <param name="sourceBufferStride">The stride of the source buffer.</param>
		/// <param name="destinationX">The destination x-coordinate at which to write the pixel data.</param>
		/// <param name="destinationY">The destination y-coordinate at which to write the pixel data.</param>
		/// <exception cref="InsufficientMemoryException">The memory pointed to by the IntPtr is insufficient.</exception>
		/// <exception cref="ArgumentException">sourceRect is outside the bounds of the WriteableBitmap.</exception>
#pragma warning restore 1572
		public void WritePixels(Int32Rect sourceRect, Array sourceBuffer, int sourceBufferStride, int destinationX, int destinationY)
		{
			m_wbm.WritePixels(sourceRect, sourceBuffer, sourceBufferStride, destinationX, destinationY);
		}

#pragma warning disable 1572
		/// <summary>
		/// Writes the pixel data to the LfiWriteableBitmap.
		/// </summary>
		/// <param name="sourceRect">A rectangle that specifies the portion of the source bitmap to write with.</param>
		/// <param name="buffer">A pixel data source to write with.</param>
		/// <param name="bufferSize">The size of the buffer.</param>
		/// <param name="stride">The stride of the buffer.</param>
		/// <exception cref="ArgumentException">sourceRect is outside the bounds of the WriteableBitmap.</exception>
		/// <exception cref="InvalidOperationException">The WriteableBitmap is locked or has not been locked. Call the Lock method and try again.</exception>
#pragma warning restore 1572
		public void WritePixels(Int32Rect sourceRect, IntPtr buffer, int bufferSize, int stride)
		{
			m_wbm.WritePixels(sourceRect, buffer, bufferSize, stride);
		}

#pragma warning disable 1572
		/// <summary>
		/// Writes the pixel data to the LfiWriteableBitmap.
		/// </summary>
		/// <param name="sourceRect">A rectangle that specifies the portion of the source bitmap to write with.</param>
		/// <param name="pixels">A pixel data source to write with.</param>
		/// <param name="stride">The stride of the pixel buffer.</param>
		/// <param name="offset">The offset to start reading from pixels.</param>
		/// <exception cref="ArgumentException">sourceRect is outside the bounds of the WriteableBitmap.</exception>
		/// <exception cref="InvalidOperationException">his operation is not allowed on WriteableBitmaps or contents of WriteableBitmaps that are locked or animated.</exception>
#pragma warning restore 1572
		public void WritePixels(Int32Rect sourceRect, Array pixels, int stride, int offset)
		{
			m_wbm.WritePixels(sourceRect, pixels, stride, offset);
		}

		/// <summary>
		/// Writes the color to the given rectangle within this LfiWriteableBitmap.
		/// </summary>
		/// <param name="bounds">The rectangle to fill.</param>
		/// <param name="fillColor">The color to fill with.</param>
		/// <exception cref="InvalidOperationException">The WriteableBitmap is locked.</exception>
		/// <exception cref="ArgumentOutOfRangeException">bounds can not fit inside the bitmap's area.</exception>
		/// <exception cref="InvalidOperationException">This property was accessed on a LfiWriteableBitmap that has not be locked.</exception>
		public void FillRectangle(Int32Rect bounds, Color fillColor)
		{
			m_wbm.FillRectangle(bounds, fillColor);
		}

		/// <summary>
		/// Draws a highlight on the given rectangles within this LfiWriteableBitmap.
		/// </summary>
		/// <param name="bounds">An array of Int32Rect value specifies the rectangles to highlight.</param>
		/// <param name="highlightColor">The color to highlight with.</param>
		/// <exception cref="InvalidOperationException">The WriteableBitmap is locked.</exception>
		/// <exception cref="ArgumentOutOfRangeException">bounds can not fit inside the bitmap's area.</exception>
		/// <exception cref="InvalidOperationException">This property was accessed on a LfiWriteableBitmap that has not be locked.</exception>
		public void DrawHighlight(Int32Rect[] bounds, Color highlightColor)
		{
			m_wbm.DrawHighlight(bounds, highlightColor);
		}

		/// <summary>
		/// Draws a highlight on the given rectangle within this LfiWriteableBitmap.
		/// </summary>
		/// <param name="bounds">A Int32Rect value specifies the rectangle to highlight.</param>
		/// <param name="highlightColor">The color to highlight with.</param>
		/// <exception cref="InvalidOperationException">The WriteableBitmap is locked.</exception>
		/// <exception cref="ArgumentOutOfRangeException">bounds can not fit inside the bitmap's area.</exception>
		/// <exception cref="InvalidOperationException">This property was accessed on a LfiWriteableBitmap that has not be locked.</exception>
		public void DrawHighlight(Int32Rect bounds, Color highlightColor)
		{
			m_wbm.DrawHighlight(bounds, highlightColor);
		}

		/// <summary>
		/// Draws a highlight on the given rectangles within this LfiWriteableBitmap.
		/// </summary>
		/// <param name="bounds">An array of Int32Rect value specifies the rectangles to highlight.</param>
		/// <param name="highlightColors">An array of Color values specifies the colors to highlight with.</param>
		/// <exception cref="InvalidOperationException">The WriteableBitmap is locked.</exception>
		/// <exception cref="ArgumentOutOfRangeException">bounds can not fit inside the bitmap's area.</exception>
		/// <exception cref="InvalidOperationException">This property was accessed on a LfiWriteableBitmap that has not be locked.</exception>
		public void DrawHighlights(Int32Rect[] bounds, Color[] highlightColors)
		{
			m_wbm.DrawHighlights(bounds, highlightColors);
		}

		/// <summary>
		/// This operation is not allowed on WriteableBitmaps or contents of WriteableBitmaps that are animated. This operation is not allowed on WriteableBitmaps that have been locked.
		/// </summary>
		/// <exception cref="InvalidOperationException">The LfiWriteableBitmap is locked.</exception>
		public void Lock() { m_wbm.Lock(); }

		/// <summary>
		/// Unlocks the LfiWriteableBitmap that is allocated. Once the LfiWriteableBitmap is unlocked its BackBuffer will no longer be available. Clients must call Lock to reallocate the BackBuffer. Each call to Lock should have a matching call to Unlock.
		/// </summary>
		/// <exception cref="InvalidOperationException">The WriteableBitmap has not been locked.</exception>
		public void Unlock() { m_wbm.Unlock(); }

		////  protected overridables

		protected sealed override Freezable CreateInstanceCore() { return new LfiWriteableBitmap(); }

		/// <summary>
		/// Copies the source's core bitmap into this instance's writeable core object, made here for
		/// a fresh instance from CreateInstanceCore.
		/// </summary>
		protected sealed override void CloneFrom(LfiBitmapSource source)
		{
			if (m_wbm == null)
				m_bitmap = m_wbm = new LfWriteableBitmap();
			m_wbm.InternalCloneFrom(source.CoreBitmap);
		}

		/// <summary>
		/// Lets this method see corrupted-state exceptions raised by native code during disposal,
		/// so that the finally block still releases the base.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected sealed override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				// base.Dispose(true) runs even if releasing the core writeable bitmap throws.
				try { DisposeWriteableBitmap(); }
				finally { base.Dispose(true); }
			}
			else
			{
				// On the finalizer path the managed core object is not touched, because it may
				// already have been finalized.
				base.Dispose(false);
			}
		}
	}
	#region LfiBitmapEncoder

	/// <summary>
	/// This class represents a protocol and of an image encoder.
	/// </summary>
	public sealed class LfiBitmapEncoder
	{
		private IList<LfiBitmapFrame> m_frames;
		private LfiContainerFormat m_cformat;
		private int m_quality;
		private bool m_overwrite;
		private bool m_append;

		/// <summary>
		/// Initializes a new instance of the <see cref="LfiBitmapEncoder"/> class using a container format to encode to.
		/// </summary>
		/// <param name="cformat">A <see cref="LfiContainerFormat"/> specifiying the container format to encode as a stream using this encoder. (Required)</param>
		/// <exception cref="ArgumentOutOfRangeException">The container format value on is Unknown.</exception> 
		public LfiBitmapEncoder(LfiContainerFormat cformat)
		{
			m_cformat = cformat;
			// The encoder defaults to quality 75, while LfiImageConverter defaults to 80.
			m_quality = 75;
			m_overwrite = false;
			m_append = false;
			// The fields are assigned before the check, but Unknown still throws, so no encoder
			// exists for that format.
			if (cformat == LfiContainerFormat.Unknown) throw new ArgumentOutOfRangeException("cformat", "Unknown is not an acceptable format.");
		}

		/// <summary>
		/// Gets or sets the list of <see cref="LfiBitmapFrame"/> to be encoded using this encoder.
		/// </summary>
		public IList<LfiBitmapFrame> Frames
		{
			get
			{
				IList<LfiBitmapFrame> frames = m_frames;
				if (frames != null) return frames;
				
				// The list is created on first read, and the setter rejects null, so Frames never
				// returns null.
				frames = new List<LfiBitmapFrame>();
				m_frames = frames;
				return frames;
			}
			set
			{
				// The reported parameter name is "frames", not "value".
				if (value == null)
					throw new ArgumentNullException("frames");
				m_frames = value;
			}
		}

		/// <summary>
		/// Gets the container format of the image being encoded by this encoder.
		/// </summary>
		public LfiContainerFormat ContainerFormat
		{
			get { return m_cformat; }
		}

		/// <summary>
		/// Gets a value that indicates whether a given image format supports more than one frame.
		/// </summary>
		public bool SupportsMultipleFrames
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return m_cformat == LfiContainerFormat.Tiff || m_cformat == LfiContainerFormat.Gif || m_cformat == LfiContainerFormat.Jpx; }
		}

		/// <summary>
		/// Gets or sets the desired encoding quality level. This value ranges from 0-100.
		/// </summary>
		public int Quality
		{
			get { return m_quality; }
			set
			{
				// The uint cast sends negative values above 100 (for example, -1 becomes
				// 4294967295), so one comparison covers both ends of 0-100.
				if ((uint)value <= 100)
					m_quality = value;
				else
					throw new ArgumentOutOfRangeException("value", "Quality must be in the range 0-100.");
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to overwrite an existing image.
		/// </summary>
		public bool Overwrite
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return m_overwrite; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { m_overwrite = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the encoder will append to an existing image.
		/// </summary>
		public bool Append
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return m_append; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { m_append = value; }
		}

		// Private
		private LfWicFileFormat TranslateFileFormat(LfiBitmapFrame frame)
		{
			// The container decides the output format. Only Tiff also looks at the frame's codec.
			switch (m_cformat)
			{
				case LfiContainerFormat.Tiff:
				{
					switch (frame.m_codec)
					{
						case LfiBitmapCodec.FaxGroup3:
						// Both fax group codecs are written as CCITT4.
						case LfiBitmapCodec.FaxGroup4: return LfWicFileFormat.CCITT4;
						case LfiBitmapCodec.TiffLzw: return LfWicFileFormat.LZW;
						case LfiBitmapCodec.TiffFlate: return LfWicFileFormat.ZipCompression;
						case LfiBitmapCodec.TiffRaw: return LfWicFileFormat.UncompressedTiff;
						case LfiBitmapCodec.Jpeg: return LfWicFileFormat.TiffJPEG;
					}

					// If the codec is not matched, a 1-bit frame gets CCITT4 and any deeper frame
					// gets LZW.
					return frame.m_format.BitsPerPixel == 1 ? LfWicFileFormat.CCITT4 : LfWicFileFormat.LZW;
				}

				case LfiContainerFormat.Jpeg: return LfWicFileFormat.JPEG;
				case LfiContainerFormat.Bmp: return LfWicFileFormat.BMP;
				case LfiContainerFormat.Png: return LfWicFileFormat.PNG;
				case LfiContainerFormat.Gif: return LfWicFileFormat.GIF;
				case LfiContainerFormat.Ico: throw new NotImplementedException("ICO file format not supported.");
				case LfiContainerFormat.Jpx: throw new NotImplementedException("JPX file format not supported.");
				case LfiContainerFormat.JpegXR: return LfWicFileFormat.JPEGXR;
				case LfiContainerFormat.Pcx: return LfWicFileFormat.PCX;
				// Any value not listed, including Unknown, ends up here.
				default: throw new InvalidOperationException("Unrecognized file format.");
			}
		}
	}
	#endregion LfiBitmapEncoder
}
