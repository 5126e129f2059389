using System;
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    /// <summary>
    /// Finds the window a selector names.
    /// </summary>
    static partial class PluginManager
    {
        /// <summary>
        /// Follows the selector's "wnd" path from the desktop down, as DesktopObject.Selector writes it:
        /// each node's cls and title choose the candidates among the previous window's children, idx
        /// (missing means 0) is the position among them, and app, ctrlname, ctrlid and aaname must match.
        /// Gives IntPtr.Zero when a node matches no window.
        /// </summary>
        public static IntPtr MatchWindow(JObject jSelector)
        {
            JArray wndArr = (JArray)jSelector?["wnd"];
            if (wndArr == null || wndArr.Count == 0)
                return IntPtr.Zero;

            IntPtr parent = User32.GetDesktopWindow();
            foreach (JObject node in wndArr)
            {
                var candidates = DesktopUtils.FindChildren(parent, (string)node["cls"] ?? "*", (string)node["title"]);
                int idx = (int)(node["idx"] ?? 0);
                if (idx >= candidates.Count || !WindowMatches(candidates[idx], node))
                    return IntPtr.Zero;
                parent = candidates[idx];
            }
            return parent;
        }

        /// <summary>The window's class name; "" for no window.</summary>
        internal static string WindowClass(IntPtr hWnd)
        {
            StringBuilder wclass = new StringBuilder(256);
            User32.GetClassName(hWnd, wclass, 256);
            return wclass.ToString();
        }

        private static bool WindowMatches(IntPtr hWnd, JObject node)
        {
            if (node["app"] != null)
            {
                int pid;
                User32.GetWindowThreadProcessId(hWnd, out pid);
                if (Process.GetProcessById(pid).ProcessName != (string)node["app"])
                    return false;
            }
            if (node["ctrlname"] == null && node["ctrlid"] == null && node["aaname"] == null)
                return true;

            var desc = new WindowDescription(hWnd, true);
            return (node["ctrlname"] == null || Common.Decode((string)node["ctrlname"]) == desc.ctrlname) &&
                   (node["ctrlid"] == null || (int)node["ctrlid"] == desc.ctrlid) &&
                   (node["aaname"] == null || Common.Decode((string)node["aaname"]) == desc.aaname);
        }
    }
}
