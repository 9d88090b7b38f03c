using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media.Imaging;
using VelroNex.Core;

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
