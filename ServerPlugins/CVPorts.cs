using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    public enum CV_STATUS
    {
        NONE,       // no CV pick
        TIPS,       // CV mode, nothing selected: the tips only say what to do, OK quits
        SELECTED,   // an element is selected
        BOUND,      // an element is selected and an anchor is bound to it
    }

    /// <summary>
    /// The project's wrapper of the CV engine.
    /// </summary>
    public static class CVPorts
    {
        public enum ErrorCode
        {
            SUCCESS = CVEngine.OK,
            NO_ELEMENT = CVEngine.NoElement,
            TARGET_NOT_FOUND = CVEngine.NotFound,
            TARGET_INVALID = CVEngine.BadTarget,
            WINDOW_NOT_FOUND = 100,
        }

        private static int _detecting;

        public static CV_STATUS Status { get; internal set; }
        public static bool Detecting => _detecting > 0;
        public static string EngineVersion => CVEngine.Version;

        // What the last GetCvUiElements_ found: the window ("wnd" of the target), its screen rect and
        // pixels, and the elements in it (window coordinates).
        internal static JToken WindowPath;
        internal static Rectangle WindowRect;
        internal static Bitmap Capture;
        internal static List<CVElement> Elements;

        public static void InitUiElementsCache_(string path) => CVEngine.InitCache(path);

        /// <summary>
        /// Detects the elements of the window that target names, on its pixels on the screen. uiConfig
        /// and post are the engine's settings, of which the stand-in has none.
        /// </summary>
        public static int GetCvUiElements_(string uiConfig, JObject target, JObject post)
        {
            IntPtr hWnd = PluginManager.MatchWindow(target);
            if (hWnd == IntPtr.Zero)
                return (int)ErrorCode.WINDOW_NOT_FOUND;
            var r = new User32.RECT();
            User32.GetWindowRect(hWnd, ref r);
            var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
            IntPtr windowDC = User32.GetWindowDC(hWnd);
            using (var g = Graphics.FromImage(bmp))
            {
                IntPtr hdc = g.GetHdc();
                GDI32.BitBlt(hdc, 0, 0, r.Width, r.Height, windowDC, 0, 0, 0x40CC0020 /*SRCCOPY | CAPTUREBLT*/);
                g.ReleaseHdc(hdc);
            }
            User32.ReleaseDC(hWnd, windowDC);
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var pixels = new byte[data.Stride * bmp.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            bmp.UnlockBits(data);
            var found = Detect(pixels, data.Stride / 4, bmp.Height, false);
            if (found.Count == 0)
            {
                bmp.Dispose();
                return (int)ErrorCode.NO_ELEMENT;
            }
            WindowPath = target["wnd"];
            WindowRect = new Rectangle(r.left, r.top, r.Width, r.Height);
            Capture?.Dispose();
            Capture = bmp;
            Elements = found;
            return (int)ErrorCode.SUCCESS;
        }

        /// <summary>
        /// Finds targetObj's "cv" element in the width x height BGRA image: its rect goes into postObj,
        /// the match score into match.
        /// </summary>
        public static int DetectUiElemByAi_(int width, int height, byte[] imgData, string uiConfig, bool parentNeedUpdate,
            int a, int timeoutOrMax, ref double match, JObject targetObj, JObject postObj)
        {
            var cv = targetObj["cv"] as JObject;
            if (cv == null)
                return (int)ErrorCode.TARGET_INVALID;
            var anchor = cv["anchor"] as JObject;
            var found = Detect(imgData, width, height, parentNeedUpdate);
            Rectangle rect;
            int ret = CVEngine.Locate(found, (string)cv["type"], ToRect(cv["rect"]),
                (string)anchor?["type"], anchor == null ? Rectangle.Empty : ToRect(anchor["rect"]), out rect, out match);
            if (ret == CVEngine.OK)
                postObj.Merge(ToJson(rect));
            return ret;
        }

        public static string QueryErrorString(int code) =>
            code == (int)ErrorCode.WINDOW_NOT_FOUND ? "cv,WindowNotFound" : CVEngine.ErrorString(code);

        internal static JObject ToJson(Rectangle r) =>
            new JObject { ["x"] = r.X, ["y"] = r.Y, ["width"] = r.Width, ["height"] = r.Height };

        private static Rectangle ToRect(JToken t) => new Rectangle((int)t["x"], (int)t["y"], (int)t["width"], (int)t["height"]);

        // The engine's detection; Detecting is true while one runs.
        private static List<CVElement> Detect(byte[] bgra, int width, int height, bool refresh)
        {
            Interlocked.Increment(ref _detecting);
            try
            {
                return CVEngine.Detect(bgra, width, height, refresh);
            }
            finally
            {
                Interlocked.Decrement(ref _detecting);
            }
        }
    }
}
