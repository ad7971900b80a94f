/*
 * Exception type the token code throws for configuration, request and parsing failures. Its
 * constructors mirror Exception, add overloads that build the message with string.Format, and
 * include the serialization constructor. It is a separate type from
 * System.Security.SecurityException.
 */
using System;
using System.Runtime.Serialization;

namespace OAuth.Authorization.Model
{
    public class SecurityException : Exception
    {
        public SecurityException()
        {
        }

        public SecurityException(string message) : base(message)
        {
        }

        /// <summary>
        /// string.Format runs before the base constructor, so a null format or a placeholder index
        /// beyond args throws instead of building this exception.
        /// </summary>
        public SecurityException(string format, params object[] args) : base(string.Format(format, args))
        {
        }

        public SecurityException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public SecurityException(string format, Exception innerException, params object[] args) : base(string.Format(format, args), innerException)
        {
        }

        /// <summary>
        /// Serialization constructor that the runtime calls when this exception is deserialized.
        /// </summary>
        public SecurityException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
