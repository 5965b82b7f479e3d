/*
 * Provides one process-wide timeout timer built on the high-resolution performance counter.
 * InitCounter records the start count, the frequency and the limit, and IsTimeout compares the
 * elapsed seconds against that limit. A second InitCounter restarts the single shared timer.
 */
#region Imports

using System;
using System.Runtime.InteropServices;

#endregion

public class TimeCounter
{
	[DllImport("Kernel32.dll")]
	private static extern bool QueryPerformanceCounter(
		ref     long count
		);
	[DllImport("Kernel32.dll")]
	private static extern bool QueryPerformanceFrequency(ref long freq);

	private static Int64 sCounter1;

    private static long sFreq;
	private static int sTimeout;

	public static void InitCounter(int timeInSecond)
	{
		QueryPerformanceCounter(ref sCounter1);
		QueryPerformanceFrequency(ref sFreq);
		sTimeout = timeInSecond;
	}

	public static bool IsTimeout()
	{
		Int64 counter2 = 0;
		QueryPerformanceCounter(ref counter2);
	    // With a frequency of 10,000,000 and a difference of 25,000,000, the elapsed time is 2.5
	    // s, which exceeds a 2 s limit. Exactly 2 s is not yet a timeout.
	    if ((double)(counter2 - sCounter1)/sFreq > sTimeout)
	        return true;
	    return false;
	}

}
