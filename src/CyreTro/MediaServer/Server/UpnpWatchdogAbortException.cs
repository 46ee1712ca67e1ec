/*
 * Declares an exception type carrying an optional message and inner exception, with the usual
 * constructor set, including one for serialization.
 */
using System;

namespace CyreTro.MediaServer.Server
{
    [Serializable]
    public class UpnpWatchdogAbortException : Exception, System.Runtime.Serialization.ISerializable
    {
        public UpnpWatchdogAbortException() : base() { }
        public UpnpWatchdogAbortException(string message) : base(message) { }
        public UpnpWatchdogAbortException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Rebuilds the exception from serialized data by passing info and context on to the base
        /// Exception constructor.
        /// </summary>
        public UpnpWatchdogAbortException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
