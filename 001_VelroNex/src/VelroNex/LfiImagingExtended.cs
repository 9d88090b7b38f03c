using System;
using System.Windows;
using System.Windows.Media;
using VelroNex.Core;

using LfBrightnessContrastAdjustedBitmap = VelroNex.Core.LfBrightnessContrastAdjustedBitmap;

namespace VelroNex
{
	#region LfiBorderAdjustedBitmap (WPF)

	/// <summary>
	/// Derives a bitmap with its edges moved by the given pixel counts. The core object is held in
	/// the base's m_bitmap.
	/// </summary>
	public class LfiBorderAdjustedBitmap : LfiBitmapSource
	{
		/// <summary>
		/// Protected constructors.
		/// </summary>
		protected LfiBorderAdjustedBitmap() {}

		// Public
		/// <summary>
		/// Initializes a new instance of <b>LfiBorderAdjustedBitmap</b>, using an existing bitmap to modify.
		/// </summary>
		/// <param name="source">The source <see cref="LfiBitmapSource"/> to use as the base bitmap.</param>
		/// <param name="left">The number of pixels starting at the left edge of the source bitmap to begin the new bitmap at.</param>
		/// <param name="top">The number of pixels starting at the top edge of the source bitmap to begin the new bitmap at.</param>
		/// <param name="right">The number of pixels from the right edge of the source bitmap to end the new bitmap at.</param>
		/// <param name="bottom">The number of pixels from the bottom edge of the source bitmap to end the new bitmap at.</param>
		/// <param name="fillColor">The color to fill the additional pixels with.</param>
		public LfiBorderAdjustedBitmap(LfiBitmapSource source, int left, int top, int right, int bottom, System.Windows.Media.Color fillColor)
		{
			bool ok = false;
			try
			{
				// The null check is inside the try, so a null source also disposes the base before
				// throwing.
				if (source == null) throw new ArgumentNullException("source");
				// Additional pixels are filled with fillColor.
				m_bitmap = new LfBorderAdjustedBitmap(source.CoreBitmap, left, top, right, bottom, fillColor);
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		/// <summary>
		/// Initializes a new instance of <b>LfiBorderAdjustedBitmap</b>, using an existing bitmap to modify.
		/// </summary>
		/// <param name="source">The source <see cref="LfiBitmapSource"/> to use as the base bitmap.</param>
		/// <param name="left">The number of pixels starting at the left edge of the source bitmap to begin the new bitmap at.</param>
		/// <param name="top">The number of pixels starting at the top edge of the source bitmap to begin the new bitmap at.</param>
		/// <param name="right">The number of pixels from the right edge of the source bitmap to end the new bitmap at.</param>
		/// <param name="bottom">The number of pixels from the bottom edge of the source bitmap to end the new bitmap at.</param>
		public LfiBorderAdjustedBitmap(LfiBitmapSource source, int left, int top, int right, int bottom)
		{
			bool ok = false;
			try
			{
				if (source == null) throw new ArgumentNullException("source");
				// No fill color is passed, so the core bitmap picks the fill for any added pixels.
				m_bitmap = new LfBorderAdjustedBitmap(source.CoreBitmap, left, top, right, bottom);
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		// Protected overridables
		protected override Freezable CreateInstanceCore() { return new LfiBorderAdjustedBitmap(); }
	}
	#endregion // LfiBorderAdjustedBitmap


	#region LfiBrightnessContrastAdjustedBitmap

	/// <summary>
	/// Applies a brightness and contrast adjustment to a bitmap.
	/// </summary>
	public class LfiBrightnessContrastAdjustedBitmap : LfiBitmapSource
	{
		/// <summary>
		/// Protected constructors.
		/// </summary>
		protected LfiBrightnessContrastAdjustedBitmap() {}

		// Public
		/// <summary>
		/// Initializes a new instance of LfBrightnessContrastAdjustedBitmap, using an existing bitmap to modify with brightness and contrast adjustment applied to the bitmap.
		/// </summary>
		/// <param name="source">The source LfBitmapSource to use as the base bitmap.</param>
		/// <param name="brightnessAdj">The brightness percentage adjustment.</param>
		/// <param name="contrastAdj">The contrast percentage adjustment.</param>
		public LfiBrightnessContrastAdjustedBitmap(LfiBitmapSource source, double brightnessAdj, double contrastAdj)
		{
			bool ok = false;
			try
			{
				if (source == null) throw new ArgumentNullException("source");
				// Both adjustments are passed unchanged. Their range is checked, if at all, by the
				// core bitmap.
				m_bitmap = new LfBrightnessContrastAdjustedBitmap(source.CoreBitmap, brightnessAdj, contrastAdj);
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		// Protected overridables
		protected override Freezable CreateInstanceCore() { return new LfiBrightnessContrastAdjustedBitmap(); }
	}
	#endregion // LfiBrightnessContrastAdjustedBitmap


	#region LfiCroppedBitmap (WPF)

	/// <summary>
	/// Derives a bitmap holding only the given area of the source. The core object is owned by the
	/// base.
	/// </summary>
	public class LfiCroppedBitmap : LfiBitmapSource
	{
		/// <summary>
		/// Protected constructors.
		/// </summary>
		protected LfiCroppedBitmap() {}

		// Public
		/// <summary>
		/// Initializes a new instance of <b>LfiCroppedBitmap</b>, using an existing bitmap to modify.
		/// </summary>
		/// <param name="source">The source <see cref="LfiBitmapSource"/> to use as the base bitmap.</param>
		/// <param name="sourceRect">The source rectangle that specifies the bounding box of the desired bitmap.</param>
		/// <exception cref="FormatException">If the original bitmap is in a bad format.</exception>
		public LfiCroppedBitmap(LfiBitmapSource source, Rect sourceRect)
		{
			bool ok = false;
			try
			{
				if (source == null) throw new ArgumentNullException("source");
				// The Rect overload passes double coordinates, while the Int32Rect overload passes
				// whole pixels.
				m_bitmap = new LfCroppedBitmap(source.CoreBitmap, sourceRect);
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		/// <summary>
		/// Initializes a new instance of <b>LfiCroppedBitmap</b>, using an existing bitmap to modify.
		/// </summary>
		/// <param name="source">The source <see cref="LfiBitmapSource"/> to use as the base bitmap.</param>
		/// <param name="sourceRect">The source rectangle, in pixels, that specifies the bounding box of the desired bitmap.</param>
		public LfiCroppedBitmap(LfiBitmapSource source, Int32Rect sourceRect)
		{
			bool ok = false;
			try
			{
				if (source == null) throw new ArgumentNullException("source");
				m_bitmap = new LfCroppedBitmap(source.CoreBitmap, sourceRect);
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		// Protected overridables
		protected override Freezable CreateInstanceCore() { return new LfiCroppedBitmap(); }
	}
	#endregion // LfiCroppedBitmap


	#region LfiFlippedBitmap

	/// <summary>
	/// Flips an existing bitmap vertically and/or horizontally.
	/// </summary>
	public class LfiFlippedBitmap : LfiBitmapSource
	{
		/// <summary>
		/// Protected constructors.
		/// </summary>
		protected LfiFlippedBitmap() {}

		// Public
		/// <summary>
		/// Initializes a new instance of LfFlippedBitmap, using an existing bitmap to flip with.
		/// </summary>
		/// <param name="source">The source LfBitmapSource to use as the base bitmap.</param>
		/// <param name="rotationAngle">The rotation angle for the flipped image.</param>
		/// <param name="options">The flip options for the new bitmap.</param>
		/// <exception cref="InvalidOperationException">The currently loaded frame has failed to render. This can occur due to a codec-specific failure when loading the frame, or due to an low-level transform failure.</exception>
		public LfiFlippedBitmap(LfiBitmapSource source, int rotationAngle, LfiFlipOptions options)
		{
			bool ok = false;
			try
			{
				if (source == null) throw new ArgumentNullException("source");
				// The rotation angle is passed unchanged together with the flip options.
				m_bitmap = new LfFlippedBitmap(source.CoreBitmap, rotationAngle, options);
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		/// <summary>
		/// Initializes a new instance of LfFlippedBitmap, using an existing bitmap to flip with.
		/// </summary>
		/// <param name="source">The source LfBitmapSource to use as the base bitmap.</param>
		/// <param name="options">The flip options for the new bitmap.</param>
		/// <exception cref="InvalidOperationException">The currently loaded frame has failed to render. This can occur due to a codec-specific failure when loading the frame, or due to an low-level transform failure.</exception>
		public LfiFlippedBitmap(LfiBitmapSource source, LfiFlipOptions options)
		{
			bool ok = false;
			try
			{
				if (source == null) throw new ArgumentNullException("source");
				// Flips using only the options, with no rotation angle given.
				m_bitmap = new LfFlippedBitmap(source.CoreBitmap, options);
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		// Protected overridables
		protected override Freezable CreateInstanceCore() { return new LfiFlippedBitmap(); }
	}
	#endregion // LfiFlippedBitmap


	#region LfiFormatConvertedBitmap

	/// <summary>
	/// Converts a bitmap to a given format.
	/// </summary>
	public class LfiFormatConvertedBitmap : LfiBitmapSource
	{
		/// <summary>
		/// Protected constructors.
		/// </summary>
		protected LfiFormatConvertedBitmap() {}

		// Public
		/// <summary>
		/// Initializes a new instance of LfiFormatConvertedBitmap, using an existing bitmap to convert the format with.
		/// </summary>
		/// <param name="source">The source LfiBitmapSource to use as the base bitmap.</param>
		/// <param name="newFormat">The pixel format to convert to.</param>
		/// <param name="chromaKey">The colors considered transparent for the conversion.</param>
		/// <exception cref="InvalidOperationException">The currently loaded frame has failed to render. This can occur due to a codec-specific failure when loading the frame, or due to an low-level transform failure.</exception>
		public LfiFormatConvertedBitmap(LfiBitmapSource source, PixelFormat newFormat, Color chromaKey)
		{
			bool ok = false;
			try
			{
				if (source == null) throw new ArgumentNullException("source");
				// Colors matching chromaKey are treated as transparent during conversion.
				m_bitmap = new LfFormatConvertedBitmap(source.CoreBitmap, newFormat, chromaKey);
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		/// <summary>
		/// Initializes a new instance of LfiFormatConvertedBitmap, using an existing bitmap to convert the format with.
		/// </summary>
		/// <param name="source">The source LfiBitmapSource to use as the base bitmap.</param>
		/// <param name="newFormat">The pixel format to convert to.</param>
		/// <exception cref="InvalidOperationException">The currently loaded frame has failed to render. This can occur due to a codec-specific failure when loading the frame, or due to an low-level transform failure.</exception>
		/// <exception cref="FormatException">Unsupported pixel format.</exception>
		public LfiFormatConvertedBitmap(LfiBitmapSource source, PixelFormat newFormat)
		{
			bool ok = false;
			try
			{
				if (source == null) throw new ArgumentNullException("source");
				m_bitmap = new LfFormatConvertedBitmap(source.CoreBitmap, newFormat);
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		// Protected overridables
		protected override Freezable CreateInstanceCore() { return new LfiFormatConvertedBitmap(); }
	}
	#endregion // LfiFormatConvertedBitmap


	#region LfiGrayscaleThresholdBitmap

	/// <summary>
	/// Converts an image to black and white.
	/// </summary>
	public class LfiGrayscaleThresholdBitmap : LfiBitmapSource
	{
		/// <summary>
		/// Protected constructors.
		/// </summary>
		protected LfiGrayscaleThresholdBitmap() {}

		/// <summary>
		/// Initializes a new instance of LfiGrayscaleThresholdBitmap, using an existing bitmap to convert to black and white.
		/// </summary>
		/// <param name="source">The source LfiBitmapSource to be converted.</param>
		/// <param name="threshold">The threshold of the conversion</param>
		/// <exception cref="InvalidOperationException">The source bitmap is in the wrong format.</exception>
		public LfiGrayscaleThresholdBitmap(LfiBitmapSource source, int threshold)
		{
			bool ok = false;
			try
			{
				if (source == null) throw new ArgumentNullException("source");
				// The threshold is passed unchanged. The core bitmap decides which pixels become
				// black or white.
				m_bitmap = new LfGrayscaleThresholdBitmap(source.CoreBitmap, threshold);
				ok = true;
			}
			finally { if (!ok) base.Dispose(true); }
		}

		// Protected overridables
		protected override Freezable CreateInstanceCore() { return new LfiGrayscaleThresholdBitmap(); }
	}
	#endregion // LfiGrayscaleThresholdBitmap
}
