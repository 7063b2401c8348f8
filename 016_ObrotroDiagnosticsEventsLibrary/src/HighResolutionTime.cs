/*
 * Supplies a high-resolution timestamp from the Windows performance counter through kernel32
 * calls. The static constructor checks once whether the counter is available, and Now then reads
 * the raw counter on each call, returning counts that are not divided by the frequency.
 */
using System.Runtime.InteropServices;

namespace Obrotro.Diagnostics.Events.Library
{
    public static class HighResolutionTime
    {
        [DllImport("kernel32.dll")]
        static extern short QueryPerformanceCounter(ref long x);

        [DllImport("kernel32.dll")]
        static extern short QueryPerformanceFrequency(ref long x);

        private static readonly bool UsePerfCounter;

        static HighResolutionTime()
        {
            long frequency = 0;
            // Only the nonzero return is kept; the frequency value itself is discarded.
            UsePerfCounter = QueryPerformanceFrequency(ref frequency) != 0;
        }
        
        /// <summary>
        /// return a high resolution timestamp
        /// </summary>
        public static long Now
        {
            get
            {
                if (UsePerfCounter)
                {
                    long currentCount = 0;
                    HighResolutionTime.QueryPerformanceCounter(ref currentCount);
                    return currentCount;
                }
                else
                {
                    // Without a performance counter, every read yields 0.
                    return 0;
                }
            }
        }
    }
}
