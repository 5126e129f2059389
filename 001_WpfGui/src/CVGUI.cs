using System;

namespace WpfGui
{
    /// <summary>
    /// The CV mode's overlay over the target window: the detected boxes, the selected one and a bound anchor.
    /// </summary>
    public static class CVGUI
    {
        public static void showAll() => throw new NotImplementedException();
        public static void clearSelected() => throw new NotImplementedException();
        public static void clearBind() => throw new NotImplementedException();
    }
}
