using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media.Imaging;
using VelroNex.Core;
using VelroNex.Internal;

namespace VelroNex
{
    /// <summary>Defines an object that decodes an image file into one or more bitmap frames and metadata.</summary>
    public sealed partial class LfiBitmapDecoder
    {
        /// <summary>
        /// Exactly one of m_stream, m_path and m_buffer is expected to drive frame loading;
        /// GetBitmap and GetCoreBitmap check them in that order, so a stream wins over a path and a
        /// path over the buffer.
        /// </summary>
        private Stream m_stream;
        private string m_path;
        private byte[] m_buffer;
        /// <summary>Gets the collection of frames in an image file.</summary>
        /// <remarks>
        /// While the return type of this property is a collection,
        /// that return value is intended to be read-only.  Attempts to
        /// change the collection will throw exceptions.
        /// </remarks>
        public ReadOnlyCollection<LfiBitmapFrame> Frames
        {
            get { return m_frames; }
        }
        private ReadOnlyCollection<LfiBitmapFrame> m_frames;
        private LfiContainerFormat m_format;
        /// <summary>Gets the container format of a bitmap frame.</summary>
        public LfiContainerFormat ContainerFormat
        {
            get { return m_format; }
        }

        /// <summary>Initializes a decoder over an image held in a stream, read from its current position.</summary>
        /// <param name="stream">The stream; a seekable one is read again, from the same position, for each frame,
        /// and any other is read once, here, into a buffer.</param>
        public LfiBitmapDecoder(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");
            if (stream.CanSeek)
                m_stream = stream;
            else
                m_buffer = Wic.ReadAll(stream);
            Initialize();
        }

        /// <summary>Initializes a decoder over an image file.</summary>
        /// <param name="path">The path of the file, made absolute here.</param>
        public LfiBitmapDecoder(string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");
            m_path = Path.GetFullPath(path);
            if (!File.Exists(m_path))
                throw new FileNotFoundException(null, m_path);
            Initialize();
        }

        /// <summary>Initializes a decoder over an image held in a byte array.</summary>
        public LfiBitmapDecoder(byte[] buffer)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            m_buffer = buffer;
            Initialize();
        }

        // Container GUIDs that WIC reports, and the codes TranslateFormatCode maps them from.
        static readonly Guid[] s_containers =
        {
            new Guid("0af1d87e-fcfe-4188-bdeb-a7906471cbe3"), new Guid("1f8a5601-7d4d-4cbd-9c82-1bc8d4eeb9a5"),
            new Guid("a3a860c4-338f-4c17-919a-fba4b5628f21"), new Guid("163bcc30-e2e9-4f0b-961d-a3e9fdb788a3"),
            new Guid("1b7cfaf4-713f-473c-bbcd-6137425faeaf"), new Guid("19e4a5aa-5662-4fc5-a0c0-1758028e1057"),
            new Guid("57a37caa-367a-4540-916b-f183c5093a4b"),
        };
        static readonly int[] s_containerCodes = { 1, 3, 4, 10, 20, 30, 32 }; // BMP, GIF, ICO, TIFF, PNG, JPEG, JPEG XR

        // The codec each LfiContainerFormat implies; a TIFF's compression is per frame (TiffCodec).
        static readonly LfiBitmapCodec[] s_codecs =
        {
            LfiBitmapCodec.Unknown, LfiBitmapCodec.Unknown, LfiBitmapCodec.Jpeg, LfiBitmapCodec.Bmp, LfiBitmapCodec.Png,
            LfiBitmapCodec.Gif, LfiBitmapCodec.Ico, LfiBitmapCodec.Jpeg2000, LfiBitmapCodec.JpegXR, LfiBitmapCodec.Pcx,
        };

        /// <summary>Runs use on a WIC decoder opened over this decoder's stream, file or buffer.</summary>
        private unsafe T Open<T>(Wic.DecoderUse<T> use)
        {
            if (m_stream != null)
                return Wic.Decode(null, Wic.ReadAll(m_stream), null, 0, use);
            return Wic.Decode(m_path, m_buffer, null, 0, use);
        }

        private unsafe void Initialize()
        {
            uint count = Open(d =>
            {
                uint n;
                Guid container;
                Wic.Check(d->GetFrameCount(&n));
                Wic.Check(d->GetContainerFormat(&container));
                int i = Array.IndexOf(s_containers, container);
                TranslateFormatCode(i < 0 ? 0 : s_containerCodes[i]);
                return n;
            });
            m_frames = new ReadOnlyCollection<LfiBitmapFrame>(new FrameCollection(this, (int)count));
        }

        /// <summary>
        /// Reads a frame's size, format and resolution; its pixels are decoded when it is asked for them.
        /// </summary>
        internal unsafe LfiBitmapFrame GetFrame(int frameIndex)
        {
            return Open(d =>
            {
                IWICBitmapSource* f = Wic.Frame(d, frameIndex);
                try
                {
                    LfiBitmapFrame frame = new LfiBitmapFrame();
                    frame.m_decoder = this;
                    frame.m_frameIndex = frameIndex;
                    frame.m_codec = m_format == LfiContainerFormat.Tiff ? TiffCodec(Wic.TiffCompression(f)) : s_codecs[(int)m_format];
                    frame.m_format = Wic.Stat(f, out frame.m_width, out frame.m_height, out frame.m_dpiX, out frame.m_dpiY);
                    return frame;
                }
                finally { Wic.Release(f); }
            });
        }

        /// <summary>The codec a TIFF Compression tag value names.</summary>
        private static LfiBitmapCodec TiffCodec(int compression)
        {
            switch (compression)
            {
                case 1: return LfiBitmapCodec.TiffRaw;
                case 3: return LfiBitmapCodec.FaxGroup3;
                case 4: return LfiBitmapCodec.FaxGroup4;
                case 5: return LfiBitmapCodec.TiffLzw;
                case 6:
                case 7: return LfiBitmapCodec.Jpeg;
                case 8:
                case 32946: return LfiBitmapCodec.TiffFlate;
                case 32773: return LfiBitmapCodec.PackBits;
                default: return LfiBitmapCodec.Unknown;
            }
        }

        /// <summary>
        /// The palette of a frame, else the file's global one, else the fixed one a gray format implies;
        /// null when there is none.
        /// </summary>
        internal unsafe LfBitmapPalette GetCorePalette(int frameIndex)
        {
            return Open(d =>
            {
                IWICBitmapSource* f = Wic.Frame(d, frameIndex);
                try
                {
                    int w, h;
                    double x, y;
                    return Wic.Palette(f, d, Wic.Stat(f, out w, out h, out x, out y));
                }
                finally { Wic.Release(f); }
            });
        }

        internal System.Windows.Media.Imaging.BitmapPalette GetPalette(int frameIndex)
        {
            return LfiBitmapSource.ToBitmapPalette(GetCorePalette(frameIndex));
        }

        /// <summary>
        /// Each call builds a new writeable bitmap that decodes the frame again from the source;
        /// nothing is cached here.
        /// </summary>
        internal LfiBitmapSource GetBitmap(int frameIndex)
        {
            if (m_stream != null)
            {
                return new LfiWriteableBitmap(m_stream, frameIndex);
            }
            else if (m_path != null)
            {
                // The path is wrapped in a Uri, so a relative or malformed path fails in the Uri
                // constructor before any decoding.
                return new LfiWriteableBitmap(new Uri(m_path), frameIndex);
            }
            else
            {
                // Reached when both the stream and the path are null, so m_buffer must hold the
                // encoded image in that case.
                return new LfiWriteableBitmap(m_buffer, frameIndex);
            }
        }

        internal LfBitmapSource GetCoreBitmap(int frameIndex)
        {
            if (m_stream != null)
            {
                return new LfWriteableBitmap(m_stream, frameIndex);
            }
            else if (m_path != null)
            {
                return new LfWriteableBitmap(new Uri(m_path), frameIndex);
            }
            else
            {
                return new LfWriteableBitmap(m_buffer, frameIndex);
            }
        }

        /// <summary>
        /// Maps the native container code to the public enum; any code not listed, including zero,
        /// becomes Unknown rather than throwing.
        /// </summary>
        private void TranslateFormatCode(int lfwicCode)
        {
            switch(lfwicCode)
            {
                case 1: m_format = LfiContainerFormat.Bmp; break;
                case 3: m_format = LfiContainerFormat.Gif; break;
                case 4: m_format = LfiContainerFormat.Ico; break;
                case 5: m_format = LfiContainerFormat.Pcx; break;
                // Several native codes, from 10 to 17 plus 256 and 511, all map to Tiff.
                case 10:
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                case 16:
                case 17:
                case 256:
                case 511:
                    m_format = LfiContainerFormat.Tiff; break;
                case 20: m_format = LfiContainerFormat.Png; break;
                case 30: m_format = LfiContainerFormat.Jpeg; break;
                case 31: m_format = LfiContainerFormat.Jpx; break;
                case 32: m_format = LfiContainerFormat.JpegXR; break;
                default: m_format = LfiContainerFormat.Unknown; break;
            }
        }
    }
}
