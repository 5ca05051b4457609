/*
 * Exception type of this library with the standard constructor set, including the protected
 * serialization constructor that lets instances marked Serializable be rebuilt from
 * SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace Obnovel.Libraries.Utility
{
    [Serializable]
    public class AlienException : Exception
    {
        public AlienException() : base() { }
        public AlienException(string message) : base(message) { }
        public AlienException(string message, Exception inner) : base(message, inner) { }
        protected AlienException(
         SerializationInfo info,
         StreamingContext context) : base(info, context) { }
    }
}
