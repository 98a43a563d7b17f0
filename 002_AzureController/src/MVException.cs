using System;
using System.Runtime.Serialization;

namespace Azure.Controller
{
    public class MVException : Exception
    {
        public MVException()
        {
        }

        public MVException(string message)
            : base(message)
        {
        }

        public MVException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// This constructor does not pass info and context to the base, so serialized base fields
        /// are not restored.
        /// </summary>
        protected MVException(SerializationInfo info, StreamingContext context)
        {
        }
    }
}
