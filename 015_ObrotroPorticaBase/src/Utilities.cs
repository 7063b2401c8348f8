using System;
using System.Reflection;

using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.Base
{
    public static class Utilities
    {
        /// <summary>
        /// Both arguments are 32-bit millisecond tick counts; finish below start is read as one
        /// wrap past UInt32.MaxValue.
        /// </summary>
        public static TimeSpan ElapsedTimeSpan(uint startTickCount, uint finishTickCount)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Info,
                                          @"StartTickCount: {0} FinishTickCount: {1}", startTickCount, finishTickCount);

            // This code is necessary to handle the unlikely, but quite possible event that 
            // the finishTickcount has wrapped around
            uint elapsedTime = 0;
            if (finishTickCount >= startTickCount)
            {
                elapsedTime = finishTickCount - startTickCount;
            }
            else
            {
                // Example: start 0xFFFFFFFE and finish 1 give 1, plus 1, plus 1, which is 3 ms.
                elapsedTime = UInt32.MaxValue - startTickCount;
                elapsedTime++; // 3(max) - 3 = 0, be adding 1, we can get 3, the same as ffffffff - ffffffff
                elapsedTime += finishTickCount;
            }

            trace.Exit(@"Result: {0}", elapsedTime);
            // One millisecond is 10000 ticks of 100 ns; the value is widened to long before multiplying,
            // so it does not overflow.
            return new TimeSpan((long)elapsedTime * 10000);
        }
    }
}
