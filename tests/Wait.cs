/*
 * Polls a condition every 10 milliseconds and returns true as soon as it holds. It returns false
 * once a failed check comes after more than 5000 milliseconds have passed.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace LORRIVEX.Comms.Tests
{
    internal static class Wait
    {
        /// <summary>
        /// Polls the condition for up to five seconds.
        /// </summary>
        public static bool Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 5000)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
