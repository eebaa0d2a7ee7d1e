using System;

namespace Bradenix.Exceptions
{
    // https://stackoverflow.com/questions/415797/what-are-the-best-practices-regarding-the-number-of-custom-exceptions-in-my-libr/415870#415870
    // https://msdn.microsoft.com/en-us/library/ms229758(v=vs.110).aspx
    public class BradenixServiceException : System.Exception
    {
        /// <summary>
        /// Derives straight from Exception, not BradenixException, so catching BradenixException misses
        /// service failures.
        /// </summary>
        public BradenixServiceException()
        {

        }

        public BradenixServiceException(string message)
            : base(message)
        {

        }

        
        /// <summary>
        /// Keeps the cause in InnerException.
        /// </summary>
        public BradenixServiceException(string message, System.Exception inner)
            : base(message, inner)
        {

        }
    }
}
