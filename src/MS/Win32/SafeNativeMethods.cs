using System.Diagnostics;

namespace MS.Win32
{
    /// <summary>
    /// The high-resolution performance counter, answered on this platform by Stopwatch.
    /// </summary>
    internal static class SafeNativeMethods
    {
        internal static bool QueryPerformanceCounter(out long count)
        {
            count = Stopwatch.GetTimestamp();
            return true;
        }

        internal static bool QueryPerformanceFrequency(out long frequency)
        {
            frequency = Stopwatch.Frequency;
            return true;
        }
    }
}
