/*
 * Three exception types let callers tell server failures, lost connectivity and security failures
 * apart by catching on type. Each one only passes the usual message and inner-exception
 * constructors through to Exception.
 */
using System;

namespace CaptivatePrime
{
    public class InternalServerException: Exception
    {
        public InternalServerException()
        {            
        }
        public InternalServerException(string message): base(message)
        {
        }
        /// <summary>
        /// Keeps the caught cause as InnerException, so its stack trace survives the rethrow.
        /// </summary>
        public InternalServerException(string message, Exception inner): base(message, inner)
        {
        }
    }

    public class InternetNotAvailableException: Exception
    {
        public InternetNotAvailableException()
        {
        }
        public InternetNotAvailableException(string message) : base(message)
        {
        }
        public InternetNotAvailableException(string message, Exception inner) : base(message,inner)
        {
        }
    }

    public class SecurityException : Exception
    {
        public SecurityException()
        {
        }
        public SecurityException(string message) : base(message)
        {
        }
        public SecurityException(string message, Exception inner) : base(message, inner)
        {
        }        
    }	
}
