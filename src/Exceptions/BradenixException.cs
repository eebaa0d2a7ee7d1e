/*
 * Defines an exception type that adds nothing to Exception and passes any message and inner
 * exception to its base.
 */
using System;

namespace Bradenix.Exceptions
{
    public class BradenixException : System.Exception
    {
        public BradenixException()
        {

        }

        public BradenixException(string message)
            : base(message)
        {

        }

        /// <summary>
        /// Keeps the causing exception as InnerException.
        /// </summary>
        public BradenixException(string message, System.Exception inner)
            : base(message, inner)
        {

        }
    }
}
