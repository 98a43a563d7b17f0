/*
 * Exception type the controller raises when closing the serial port throws; each constructor only
 * forwards its arguments to Exception.
 */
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
        /// Lets serialization rebuild the exception through the base constructor.
        /// </summary>
        protected MVException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
