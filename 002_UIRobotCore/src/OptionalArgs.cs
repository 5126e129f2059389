using System;

namespace UIRobotCore
{
    /// <summary>
    /// The option JSON of a runtime call; keys are the field names.
    /// </summary>
    class OptionalArgs
    {
        public Common.MouseCursorPosition sCursorPosition = Common.MouseCursorPosition.Center;
        public int iCursorOffsetX;
        public int iCursorOffsetY;
        public Common.SimulateModel sSimulate = Common.SimulateModel.UIA;
        public string sKeyModifiers;
        public int iDelayBefore;
        public int iDelayAfter;
        public bool bSetForeground;

        public OptionalArgs(string option) => throw new NotImplementedException();
    }
}
