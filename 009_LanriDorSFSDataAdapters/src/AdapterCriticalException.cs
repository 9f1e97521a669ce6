using System;
using System.Runtime.Serialization;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// The exception that is thrown when an adapter encounters a critical error.
    /// </summary>
    [Serializable]
    public class AdapterCriticalException : Exception
    {
        /// <summary>
        /// Constructs a new instance of the AdapterCriticalException class.
        /// </summary>
        public AdapterCriticalException() { }

        /// <summary>
        /// Constructs a new instance of the AdapterCriticalException class
        /// with a specified error message.
        /// </summary>
        public AdapterCriticalException(string msg) : base(msg) { }

        /// <summary>
        /// Called when a serialized instance is read back, restoring the message and inner
        /// exception that the base class stored. It is protected so that subclasses can chain their
        /// own serialization constructors to it.
        /// </summary>
        protected AdapterCriticalException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Constructs a new instance of the AdapterCriticalException class with a specified error 
        /// message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        public AdapterCriticalException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
