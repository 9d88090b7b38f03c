/*
 * Defines the library's exception type as a COMException, so it carries an HRESULT error code
 * alongside the message.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace VelroNex
{
    /// <summary>
    /// Represents an unrecoverable exception thrown by VelroNex library.
    /// </summary>
    [Serializable]
    public class VelroNexException : System.Runtime.InteropServices.COMException
    {
        /// <summary>
        /// Deserialisation constructor required for [Serializable]; it restores the state saved by
        /// the base class.
        /// </summary>
        protected VelroNexException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public VelroNexException(string message, int errorCode) : base(message, errorCode) { }

        public VelroNexException(string message, System.Exception innerException) : base(message, innerException) { }

        public VelroNexException(string message) : base(message) { }

        public VelroNexException() { }

    }
}
