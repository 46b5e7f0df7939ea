/*
 * Application exception carrying a message and an optional inner exception, plus a static helper
 * that names a method further up the current call stack as Type.Method text.
 */
using System;

namespace ZWave.Exceptions
{
	public class ZWaveException : ApplicationException
	{

		public ZWaveException(string message) :
			base(message)
		{
		}

		public ZWaveException(string message, Exception innerException) :
			base(message, innerException)
		{
		}

		/// <summary>
		/// Returns the caller of this internal method (Z-Wave C# handler) by default, or the right-most caller
		/// regardless of whether it is a Z-Wave method or not.  Ie: Set showCallingPointShifter = 2 to show
		/// 2 callers to the right of no caller at all, where this method was called.
		/// </summary>
		public static String GetMethodName(int showCallingPointShifter)
		{
			String strCaller = "N/A";
			System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace();
			// Frame 0 is GetMethodName itself, so index 1 + shift picks the caller: shift 0 gives
			// the direct caller, shift 2 the frame three up; a shallower stack leaves N/A.
			if (stackTrace.FrameCount > 1 + showCallingPointShifter)
			{
				System.Diagnostics.StackFrame stackFrame = stackTrace.GetFrame(1 + showCallingPointShifter);
				System.Reflection.MethodBase method = stackFrame.GetMethod();
				strCaller = String.Format("{0}.{1}", method.DeclaringType.Name, method.Name);
			}
			return strCaller;

		}

	}

}
