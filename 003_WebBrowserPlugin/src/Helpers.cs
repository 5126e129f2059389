using System;
using System.Collections.Generic;
using System.Text;

namespace WebBrowserPlugin
{
    static class NativeMethods
    {
        public enum GWL
        {
            GWL_STYLE = -16,
        }

        public static bool IsStop() => throw new NotImplementedException();
        public static int GetWindowLong(IntPtr hWnd, GWL nIndex) => throw new NotImplementedException();
        public static IntPtr GetForegroundWindow() => throw new NotImplementedException();
        public static int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount) => throw new NotImplementedException();
    }

    static class WindowHelper
    {
        public static void FindProcessWindow(string processName, string className, ref List<IntPtr> windows) => throw new NotImplementedException();
        public static void SetForegroundWindow(IntPtr hWnd) => throw new NotImplementedException();
    }

    static class ImageHelper
    {
        public static int CreateImg(string path, int x1, int y1, int x2, int y2) => throw new NotImplementedException();
    }

    static class HttpFileDownload
    {
        public const int ERROR = -1;
        public const int DOWNLOADING = 1;

        public delegate void notify(string msg, int state);

        public static bool DeownloadFile(string file, string url, notify callback) => throw new NotImplementedException();
    }
}
