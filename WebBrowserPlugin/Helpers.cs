using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace WebBrowserPlugin
{
    static class NativeMethods
    {
        public enum GWL
        {
            /// <summary>
            /// Win32 index that makes GetWindowLong read the window style.
            /// </summary>
            GWL_STYLE = -16,
        }

        /// <summary>True once the runtime has been asked to stop (UIRobot's stop flag).</summary>
        public static bool IsStop() => UIRobotCore.UIRobot.IsStopRequested;
        /// <summary>
        /// The enum is cast to int because User32 takes the raw index.
        /// </summary>
        public static int GetWindowLong(IntPtr hWnd, GWL nIndex) => User32.GetWindowLong(hWnd, (int)nIndex);
        public static IntPtr GetForegroundWindow() => User32.GetForegroundWindow();
        public static int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount) => User32.GetClassName(hWnd, lpClassName, nMaxCount);
    }

    static class WindowHelper
    {
        /// <summary>Adds to windows (made when null) the top-level windows of class className owned by a process named processName.</summary>
        public static void FindProcessWindow(string processName, string className, ref List<IntPtr> windows)
        {
            // A list the caller passes in is appended to, never cleared; only null is replaced.
            windows = windows ?? new List<IntPtr>();
            // Ids are read once, so a process started after this line is not matched. The set
            // makes each lookup cheap.
            HashSet<int> ids = new HashSet<int>(Process.GetProcessesByName(processName).Select(p => p.Id));
            // IntPtr.Zero as parent makes the search run over top-level windows.
            foreach (IntPtr hWnd in DesktopUtils.FindChildren(IntPtr.Zero, className))
            {
                User32.GetWindowThreadProcessId(hWnd, out int processId);
                if (ids.Contains(processId))
                    windows.Add(hWnd);
            }
        }

        public static void SetForegroundWindow(IntPtr hWnd) => User32.SetForegroundWindow(hWnd);
    }

    static class ImageHelper
    {
        /// <summary>Saves the screen's pixels from (x1,y1) to (x2,y2), both included, to path in the format its extension names; negative on failure.</summary>
        public static int CreateImg(string path, int x1, int y1, int x2, int y2)
        {
            try
            {
                // Plus one because both corners are included: (10,10)-(19,14) gives a 10x5 bitmap.
                // With x2 < x1 the width is zero or less, Bitmap throws, and the catch returns -1.
                using (Bitmap bmp = new Bitmap(x2 - x1 + 1, y2 - y1 + 1))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(x1, y1, 0, 0, bmp.Size);
                    bmp.Save(path, Common.GuessImageFormat(path));
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as -1 rather than thrown.
                UdpLog.log(ex.ToString());
                return -1;
            }
        }
    }

    static class HttpFileDownload
    {
        public const int ERROR = -1;
        public const int DOWNLOADING = 1;
        public const int FINISHED = 2;

        public delegate void notify(string msg, int state);

        /// <summary>Downloads url to file, telling callback the progress (DOWNLOADING), then FINISHED or ERROR with its message.</summary>
        public static bool DownloadFile(string file, string url, notify callback)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(file))
                {
                    // The file is copied in 64 KiB chunks, and the callback runs once per chunk.
                    byte[] buffer = new byte[65536];
                    long total = 0;
                    int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, n);
                        total += n;
                        // ContentLength is -1 when the server sends none, so the progress then
                        // reads like "65536/-1".
                        callback(total + "/" + response.ContentLength, DOWNLOADING);
                    }
                }
                // FINISHED is sent only after all three streams are closed, so the file is
                // complete by then.
                callback(file, FINISHED);
                return true;
            }
            catch (Exception ex)
            {
                // Any throw ends here with ERROR, including one from the callback itself. A partly
                // written file is left in place.
                callback(ex.Message, ERROR);
                return false;
            }
        }
    }
}
