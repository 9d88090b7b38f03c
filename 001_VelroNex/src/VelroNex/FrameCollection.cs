/*
 * Presents a decoder's frames as a fixed-size, read-only list. Frames are created on demand. The
 * array starts with frameCount nulls. The indexer, CopyTo and the enumerator fill a slot by
 * calling the decoder's GetFrame the first time it is read, and keep that object for later reads.
 * Every mutating member throws NotSupportedException. Contains and IndexOf look only at frames
 * already fetched.
 */
namespace VelroNex
{
    using Microsoft.Win32;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Windows.Resources;
    using System.Windows.Threading;

    internal sealed class FrameCollection : IList<LfiBitmapFrame>
    {
        public FrameCollection(LfiBitmapDecoder decoder, int frameCount)
        {
            this.m_decoder = decoder;
            // Every slot starts null and means "not fetched yet"; Count is fixed from here on.
            this.m_frames = new LfiBitmapFrame[frameCount];
        }

        public int Count
        {
            get { return this.m_frames.Length; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public LfiBitmapFrame this[int index]
        {
            get
            {
                // An index below 0 or at or past Count makes the array access throw
                // IndexOutOfRangeException before any decoding. Repeated reads return the same
                // frame object.
                if (m_frames[index] == null)
                {
                    m_frames[index] = m_decoder.GetFrame(index);
                }
                return m_frames[index];
            }
            set { throw new NotSupportedException("FrameCollection is read-only."); }
        }

        public void Add(LfiBitmapFrame item)
        {
            throw new NotSupportedException("FrameCollection is read-only.");
        }

        public void Clear()
        {
            throw new NotSupportedException("FrameCollection is read-only.");
        }

        public bool Contains(LfiBitmapFrame item)
        {
            // Matches by reference among cached slots. A frame not yet fetched is not found, and
            // null is never reported as contained.
            return item != null && Array.IndexOf(m_frames, item) != -1;
        }

        public void CopyTo(LfiBitmapFrame[] arr, int arrIndex)
        {
            if (arr == null)
                throw new ArgumentNullException("arr");
            if (arrIndex < 0)
                throw new ArgumentOutOfRangeException("arrIndex", "arrIndex cannot be negative.");
            if (arr.Rank != 1)
                throw new ArgumentException();
            // Example: with 3 frames and arrIndex 2, arr needs at least 5 elements.
            if (m_frames.Length + arrIndex > arr.Length)
                throw new ArgumentException();

            // Fetches every missing frame, so after CopyTo the whole cache is filled.
            for (int i = 0; i < m_frames.Length; i++)
            {
                if (m_frames[i] == null)
                {
                    m_frames[i] = m_decoder.GetFrame(i);
                }
                arr[i + arrIndex] = m_frames[i];
            }
        }

        public IEnumerator<LfiBitmapFrame> GetEnumerator()
        {
            return new Enumerator(this);
        }

        public int IndexOf(LfiBitmapFrame item)
        {
            if (item == null)
                return -1;

            // Frames are new objects from GetFrame, so only one taken from this collection can
            // match.
            return Array.IndexOf(m_frames, item);
        }

        /// <summary>Insert</summary>
        /// <param name="index">index</param>
        /// <param name="item">The frame to insert.</param>
        /// <exception cref="T:System.NotSupportedException">
        /// Thrown when FrameCollection is read-only.
        /// </exception>
        public void Insert(int index, LfiBitmapFrame item)
        {
            throw new NotSupportedException("FrameCollection is read-only.");
        }

        public bool Remove(LfiBitmapFrame item)
        {
            throw new NotSupportedException("FrameCollection is read-only.");
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException("FrameCollection is read-only.");
        }

        IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #region Private Fields

        private LfiBitmapDecoder m_decoder;
        private LfiBitmapFrame[] m_frames;

        #endregion

        #region Private Class

        /// <summary>
        /// Walks positions 0 to Count - 1 through the outer indexer. Each frame is fetched when
        /// Current is read, not when MoveNext advances.
        /// </summary>
        private class Enumerator : IEnumerator<LfiBitmapFrame>
        {
            #region Private Fields

            private FrameCollection m_fc;
            private int m_position;

            #endregion

            public Enumerator(FrameCollection frameCollection)
            {
                m_fc = frameCollection;
                // -1 means "before the first frame"; reading Current here makes the array access
                // throw.
                m_position = -1;
            }

            public virtual LfiBitmapFrame Current
            {
                get { return m_fc[m_position]; }
            }

            public virtual bool MoveNext()
            {
                // Moves forward even past the end. With Count 0, the first call returns false.
                return ++m_position < m_fc.Count;
            }

            public virtual void Reset()
            {
                m_position = -1;
            }

            object System.Collections.IEnumerator.Current
            {
                get { return this.Current; }
            }

            #region IDisposable Members

            // 
            // Implement IDisposable.
            // Do not make this method virtual.
            // A derived class should not be able to override this method.
            // 
            public void Dispose()
            {
                Dispose(true);
                // This object will be cleaned up by the Dispose method.
                // Therefore, you should call GC.SupressFinalize to
                // take this object off the finalization queue 
                // and prevent finalization code for this object
                // from executing a second time.
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Holds no resources: the frames stay owned by the collection's cache.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
            }

            #endregion
        }

        #endregion // Private Class
    }
}
