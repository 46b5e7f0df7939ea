/*
 * Defines the exceptions raised by the transport layer and by operations. Each has a static Throw
 * helper that builds the message from the text returned by ZWaveException.GetMethodName(1) and
 * then throws.
 */
using System;
using ZWave.Layers.Frame;

namespace ZWave.Exceptions
{
    public class TransportLayerException : ZWaveException
    {
        public TransportLayerException(string message, Exception innerException) : base(message, innerException) { }
        public TransportLayerException(string message) : base(message) { }

        public static void Throw()
        {
            // The message is that method-name text followed by " Failed", with no further detail.
            string message = ZWaveException.GetMethodName(1) + " Failed";
            throw new TransportLayerException(message);
        }
    }

    public class OperationException : ZWaveException
    {
        public OperationException(string message, Exception innerException) : base(message, innerException) { }
        public OperationException(string message) : base(message) { }

        public static void Throw(string message)
        {
            // The caller's text goes after " Failed. ", so Throw("timeout") gives "<name> Failed.
            // timeout".
            string failureMessage = ZWaveException.GetMethodName(1) + " Failed. " + message;
            throw new OperationException(failureMessage);
        }
    }
}
