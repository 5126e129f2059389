using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    /// <summary>
    /// A recorded node: a window, an element inside it, a page element or a plug-in element.
    /// </summary>
    abstract class RecordObject
    {
        /// <summary>
        /// Fills the answer with what config asks for (0x20 items, 4 window, 8 selected region), each under
        /// the property's name; with a capture path (Cap) or bit 2 the element's, or the dragged region's,
        /// screen image is saved there as PNG.
        /// </summary>
        public virtual bool BuildClickRecord(int command, int config, string captureSavePath, ref JObject result)
        {
            result["Selector"] = Selector;
            result["Point"] = Point;
            result["Rect"] = Rect;
            result["Content"] = Content;
            if ((config & 0x20) != 0)
                result["Items"] = Items;
            if ((config & 4) != 0)
            {
                result["WindowSelector"] = WindowSelector;
                result["WindowRegion"] = RectToJson(WindowRegion);
            }
            if ((config & 8) != 0)
                result["SelectedRegion"] = RectToJson(SelectedRegion);
            if (captureSavePath != null || (config & 2) != 0)
                SaveScreenImage(SelectedRegion.IsEmpty ? BoundingRectangleOfScreen : SelectedRegion, captureSavePath ?? @"temp\0.png");
            return true;
        }

        /// <summary>A right click records the window under the point: its selector, region and program.</summary>
        public virtual bool BuildRightClickRecord(int command, ref JObject result)
        {
            result["WindowSelector"] = WindowSelector;
            result["WindowRegion"] = RectToJson(WindowRegion);
            result["ApplicationPath"] = ApplicationPath;
            return true;
        }

        private static JObject RectToJson(Rect r)
        {
            if (r.IsEmpty)
                return new JObject { ["x"] = 0, ["y"] = 0, ["width"] = 0, ["height"] = 0 };
            return new JObject { ["x"] = (int)r.Left, ["y"] = (int)r.Top, ["width"] = (int)r.Width, ["height"] = (int)r.Height };
        }

        private static void SaveScreenImage(Rect r, string path)
        {
            using (var bmp = new Bitmap(Math.Max(1, (int)r.Width), Math.Max(1, (int)r.Height)))
            {
                using (var g = Graphics.FromImage(bmp))
                    g.CopyFromScreen((int)r.Left, (int)r.Top, 0, 0, bmp.Size);
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                Directory.CreateDirectory(dir);
                bmp.Save(path, ImageFormat.Png);
            }
        }

        public abstract JObject Selector { get; }
        protected abstract JObject WindowSelector { get; }
        protected abstract JArray Items { get; }
        protected abstract JObject Point { get; }
        protected abstract JObject Rect { get; }
        protected abstract string Content { get; }
        public abstract Rect BoundingRectangleOfScreen { get; }
        public abstract int X { get; }
        public abstract int Y { get; }
        public abstract Rect SelectedRegion { get; }
        public abstract string ApplicationPath { get; }
        public abstract Rect WindowRegion { get; }
        public abstract IntPtr WindowHandle { get; }
        public abstract string NodeName { get; }
        public abstract string NodeType { get; }
        public abstract IntPtr NodeHandle { get; }
        public abstract List<RecordObject> Children { get; }
        public abstract List<RecordObject> Ancestors { get; }
        public abstract JObject GetAttributeMap(bool bGetAll);
        public abstract JObject RebuildSelector(JObject jSelector);
        public abstract bool Validate(JObject jSelector);

        /// <summary>Appends the executable's path of the process that hProcess is the handle of.</summary>
        protected static void GetProcessFilePath(IntPtr hProcess, StringBuilder path)
        {
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (p.Handle == hProcess)
                    {
                        path.Append(p.MainModule.FileName);
                        return;
                    }
                }
                catch (Exception)
                {
                    // a process that ended or that this one may not open
                }
                finally
                {
                    p.Dispose();
                }
            }
        }

        /// <summary>A node name's text on one line, cut to 30 characters with "..." after.</summary>
        protected static string ShortString(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            s = s.Replace("\r", " ").Replace("\n", " ");
            return s.Length > 30 ? s.Substring(0, 30) + "..." : s;
        }
    }
}
