/*
 * Thrown when a request does not complete. Throw builds the message from GetMethodName(1) followed
 * by " Failed" and raises it in one call.
 */
using System;

namespace ZWave.Exceptions

{
    public class RequestTimeoutException : ZWaveException
    {
        
        public RequestTimeoutException(String message, Exception innerException)
            : base(message, innerException)
        {
            
        }

        public RequestTimeoutException(String message)
            : base(message)
        {

        }



        public static void Throw()
        {
            
            var message = GetMethodName(1) + " Failed";
            throw new RequestTimeoutException(message);
        }

    }
}
