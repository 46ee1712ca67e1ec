/*
 * Declares an exception type whose constructors only forward to Exception, adding no fields or
 * behavior of its own.
 */
using System;

namespace CyreTro.Http
{
    [Serializable]
    public class WatchdogFailedException : Exception
    {
        public WatchdogFailedException()
        { }

        public WatchdogFailedException(string message)
            : base(message)
        { }

        public WatchdogFailedException(string message, Exception inner)
            : base(message, inner)
        { }

        /// <summary>
        /// Deserialization constructor; paired with the Serializable attribute, it lets the runtime
        /// rebuild the exception from stored serialization data.
        /// </summary>
        protected WatchdogFailedException(
         System.Runtime.Serialization.SerializationInfo info,
         System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }

}
