/*
 * Two disposable holders, one for a WebResponse and one for a Stream, that expose the held object
 * through op_MemberSelection and dispose it when they are disposed.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;

namespace msclr {
    internal class WebResponseHandle : IDisposable {
        private WebResponse m_handle;

        public WebResponseHandle(WebResponse response) {
            m_handle = response;
        }

        [SpecialName]
        public WebResponse op_MemberSelection() {
            return m_handle;
        }

        private void ReleaseHandle() {
            // A null handle is skipped, so a holder created with null disposes nothing.
            IDisposable disposable = m_handle;
            if (disposable != null) {
                disposable.Dispose();
            }
        }

        /// <summary>
        /// Dispose(false) does nothing; only the explicit Dispose path releases the handle.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                ReleaseHandle();
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Same pattern as WebResponseHandle, applied to a Stream.
    /// </summary>
    internal class StreamHandle : IDisposable {
        private Stream m_handle;

        public StreamHandle(Stream stream) {
            m_handle = stream;
        }

        [SpecialName]
        public Stream op_MemberSelection() {
            return m_handle;
        }

        private void ReleaseHandle() {
            IDisposable disposable = m_handle;
            if (disposable != null) {
                disposable.Dispose();
            }
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                ReleaseHandle();
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
