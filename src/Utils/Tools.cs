/*
 * Diagnostic helpers shared by the layers. Each message is one line written through
 * System.Diagnostics.Trace; the flags add the time and the calling method to the line.
 */
using System;
using System.Diagnostics;
using System.Linq;
using ZWave.Exceptions;

namespace Utils
{
    public static class Tools
    {
        public static DateTime CurrentDateTime
        {
            get { return DateTime.Now; }
        }

        public static void _writeDebugDiagnosticMessage(string message)
        {
            _writeDebugDiagnosticMessage(message, false, false, 1);
        }

        public static void _writeDebugDiagnosticMessage(string message, bool isTimeStamped, bool isMethodNamed)
        {
            _writeDebugDiagnosticMessage(message, isTimeStamped, isMethodNamed, 1);
        }

        /// <summary>
        /// The shifter picks the named method as ZWaveException.GetMethodName does: 0 is the method
        /// that called this one, each step moves one frame further up the stack.
        /// </summary>
        public static void _writeDebugDiagnosticMessage(string message, bool isTimeStamped, bool isMethodNamed, int showCallingPointShifter)
        {
            string line = message;
            if (isMethodNamed)
            {
                line = ZWaveException.GetMethodName(showCallingPointShifter + 1) + ": " + line;
            }
            if (isTimeStamped)
            {
                line = CurrentDateTime.ToString("HH:mm:ss.fff") + " " + line;
            }
            Trace.WriteLine(line);
        }

        public static void _writeDebugDiagnosticExceptionMessage(string message)
        {
            Trace.WriteLine("Exception: " + message);
        }

        /// <summary>
        /// The bytes as two-digit hex joined by the separator, each prefixed with 0x when asked.
        /// </summary>
        public static string GetHex(this byte[] data, string separator, bool isPrefixed)
        {
            return string.Join(separator, data.Select(x => (isPrefixed ? "0x" : "") + x.ToString("X2")));
        }
    }
}
