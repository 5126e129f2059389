using System;
using System.Threading;

namespace UIRobotCore
{
    /// <summary>
    /// The runtime's stop flag and the wait that gives way to it. The browser plug-in reads the same flag.
    /// </summary>
    public static class UIRobot
    {
        private const int STEP = 10;
        private static volatile bool _stop;

        /// <summary>True once a stop has been asked for; set false to run again.</summary>
        public static bool IsStopRequested
        {
            get { return _stop; }
            set { _stop = value; }
        }

        /// <summary>Waits the given milliseconds; true as soon as a stop has been asked for.</summary>
        public static bool InterruptibleDelay(int milliseconds)
        {
            int end = Environment.TickCount + Math.Max(milliseconds, 0);
            while (!_stop)
            {
                int left = end - Environment.TickCount;
                if (left <= 0)
                    return false;
                Thread.Sleep(Math.Min(left, STEP));
            }
            return true;
        }
    }
}
