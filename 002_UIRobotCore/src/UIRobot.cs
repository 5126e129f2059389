using System;

namespace UIRobotCore
{
    static class UIRobot
    {
        /// <summary>Waits the given milliseconds; true as soon as a stop has been asked for.</summary>
        public static bool InterruptibleDelay(int milliseconds) => throw new NotImplementedException();
    }
}
