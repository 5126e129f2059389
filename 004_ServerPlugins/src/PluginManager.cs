using System;
using System.Diagnostics;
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
                if (node["idx"] != null)
                {
                    int idx = (int)node["idx"];
                    candidates = idx >= 0 && idx < candidates.Count ? candidates.GetRange(idx, 1) : candidates.GetRange(0, 0);
                }

                parent = candidates.Find(h => WindowMatches(h, node));
                if (parent == IntPtr.Zero)
                    return IntPtr.Zero;
            }
            return parent;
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
