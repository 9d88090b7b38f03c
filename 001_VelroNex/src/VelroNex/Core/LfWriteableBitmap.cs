using System;
using System.Windows;
using msclr;
using msclr.com;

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
            int locks = m_locks;
            if (locks == 0)
            {
                throw new InvalidOperationException("Unlock cannot be called on an unlocked LfWriteableBitmap.");
            }
            locks = locks - 1;
            m_locks = locks;
            if (locks == 0)
            {
                // After the last unlock, Buffer, BufferSize and Stride all read zero until the
                // bitmap is locked again.
                m_pBMLock.Release();
                m_buffer = default(IntPtr);
                m_cbBuffer = 0;
                m_stride = 0;
            }
        }
    }
}
