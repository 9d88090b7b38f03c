/*
 * Holds image conversion settings and maps a container format and codec pair to the core WIC file
 * format. Quality and compression start at 80, and overwrite and append start off. Quality is
 * range-checked when it is set; the two flags are stored as given.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

namespace VelroNex 
{
	#region LfiImageConverter

	public sealed class LfiImageConverter
	{
		private int m_quality;
		private int m_compression;
		private bool m_overwrite;
		private bool m_append;

		public LfiImageConverter()
		{
			m_quality = 80;
			m_compression = 80;
			m_overwrite = false;
			m_append = false;
		}

		// Public
		/// <summary>
		/// Gets or sets the desired encoding quality level. This value ranges from 0-100.
		/// </summary>
		public int Quality
		{
			get { return m_quality; }
			set	
			{	
				// Casting to uint turns any negative value into a number above 100, so one
				// comparison rejects both ends. For example, -1 becomes 4294967295 and throws,
				// while 0 and 100 pass.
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
		private VelroNex.Core.LfWicFileFormat TranslateFileFormat(LfiContainerFormat format, LfiBitmapCodec codec)
		{
			// TIFF is the only container whose result depends on the codec; every other container
			// ignores the codec argument.
			switch (format)
			{
				case LfiContainerFormat.Tiff:
				{
					switch (codec)
					{
						// Both fax codecs give the same CCITT4 result.
						case LfiBitmapCodec.FaxGroup3:
						case LfiBitmapCodec.FaxGroup4: return VelroNex.Core.LfWicFileFormat.CCITT4;
						case LfiBitmapCodec.TiffLzw: return VelroNex.Core.LfWicFileFormat.LZW;
						case LfiBitmapCodec.TiffFlate: return VelroNex.Core.LfWicFileFormat.ZipCompression;
						case LfiBitmapCodec.TiffRaw: return VelroNex.Core.LfWicFileFormat.UncompressedTiff;
						case LfiBitmapCodec.Jpeg: return VelroNex.Core.LfWicFileFormat.TiffJPEG;
					}

					// Any other codec inside TIFF, Unknown included, falls back to LZW.
					return VelroNex.Core.LfWicFileFormat.LZW;
				}

				case LfiContainerFormat.Jpeg: return VelroNex.Core.LfWicFileFormat.JPEG;
				case LfiContainerFormat.Bmp: return VelroNex.Core.LfWicFileFormat.BMP;
				case LfiContainerFormat.Png: return VelroNex.Core.LfWicFileFormat.PNG;
				case LfiContainerFormat.Gif: return VelroNex.Core.LfWicFileFormat.GIF;
				// These four container formats are recognised but rejected with
				// NotImplementedException, while any unhandled value gets
				// InvalidOperationException.
				case LfiContainerFormat.Ico: throw new NotImplementedException("ICO file format not supported.");
				case LfiContainerFormat.Jpx: throw new NotImplementedException("JPX file format not supported.");
				case LfiContainerFormat.JpegXR: throw new NotImplementedException("JPEG XR file format not supported.");
				case LfiContainerFormat.Pcx: throw new NotImplementedException("PCX file format not supported."); 
				default:                          throw new InvalidOperationException("Unrecognized file format.");
			}
		}
	}
	#endregion // LfiImageConverter
}
