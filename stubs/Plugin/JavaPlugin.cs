// Stand-in for a plug-in module (one that reaches a Java window's elements, as through the Java Access
// Bridge): serves the elements of the model's "SunAwtFrame" window, read from that window's "plugin"
// key in desktop.json, through the calls the deputy's PluginModule makes (window handle, element id
// and JSON strings in, JSON strings out). An element id is the path of child indexes from the root
// element: "0", "0/0", "0/0/3".
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class JavaPlugin
{
    public string[] WindowClasses => new[] { "SunAwtFrame" };
    public string SelectorField => "java";

    static JObject Root(IntPtr hWnd) => (JObject)DesktopModel.FromHandle(hWnd)?.Source?["plugin"];

    static JArray Kids(JObject e) => (JArray)e["children"] ?? new JArray();

    static JObject Find(IntPtr hWnd, string id)
    {
        JObject e = Root(hWnd);
        if (e == null || string.IsNullOrEmpty(id))
            return null;
        foreach (string i in id.Split('/').Skip(1))
            e = (JObject)Kids(e)[int.Parse(i)];
        return e;
    }

    static Rectangle RectOf(JObject e) => DesktopModel.ParseRect(e["rect"]);

    static string ParentOf(string id) => id.Contains("/") ? id.Substring(0, id.LastIndexOf('/')) : "";

    // Rank of e among the children of parent that have that role (and name, if given).
    static int IndexAmong(JObject parent, JObject e, string role, string name) =>
        parent == null ? 0 : Kids(parent).TakeWhile(c => c != e).Count(c => Same(c, role, name));

    static bool Same(JToken e, string role, string name) => (string)e["role"] == role && (name == null || (string)e["name"] == name);

    public string GetRootElementId(IntPtr hWnd) => Root(hWnd) == null ? "" : "0";

    // The deepest element under (x, y) that also holds the drag's start point, if there was a drag.
    public string ElementCacheIdFromPoint(IntPtr hWnd, int x, int y, int startX, int startY)
    {
        Func<JObject, bool> holds = e => RectOf(e).Contains(x, y) && (startX == 0 && startY == 0 || RectOf(e).Contains(startX, startY));
        JObject cur = Root(hWnd);
        if (cur == null || !holds(cur))
            return "";
        string id = "0";
        for (bool deeper = true; deeper;)
        {
            deeper = false;
            JArray kids = Kids(cur);
            for (int i = kids.Count - 1; i >= 0 && !deeper; i--)
            {
                if (holds((JObject)kids[i]))
                {
                    cur = (JObject)kids[i];
                    id += "/" + i;
                    deeper = true;
                }
            }
        }
        return id;
    }

    // {"wnd": [the window], "java": [one {role, name, idx} a level, from the root down]}; idx 0 is left out.
    public string GetElementSelector(IntPtr hWnd, string elemId)
    {
        JArray path = new JArray();
        for (string id = elemId; id != ""; id = ParentOf(id))
        {
            JObject e = Find(hWnd, id);
            JObject step = new JObject { ["role"] = e["role"], ["name"] = e["name"] };
            int idx = IndexAmong(Find(hWnd, ParentOf(id)), e, (string)e["role"], (string)e["name"]);
            if (idx > 0)
                step["idx"] = idx;
            path.Insert(0, step);
        }
        ModelWindow w = DesktopModel.FromHandle(hWnd);
        int pid;
        User32.GetWindowThreadProcessId(hWnd, out pid);
        JObject wnd = new JObject { ["app"] = Process.GetProcessById(pid).ProcessName, ["cls"] = w.Class, ["title"] = w.Title };
        return new JObject { ["wnd"] = new JArray(wnd), [SelectorField] = path }.ToString(Formatting.None);
    }

    // Follows the selector's steps from the root: each step takes the idx-th child of that role (and name).
    public string ElementCacheIdFromSelector(IntPtr hWnd, string jsonSelector)
    {
        JArray path = (JArray)JObject.Parse(jsonSelector)[SelectorField];
        JObject cur = Root(hWnd);
        if (path == null || path.Count == 0 || cur == null || !Same(cur, (string)path[0]["role"], (string)path[0]["name"]))
            return "";
        string id = "0";
        foreach (JToken step in path.Skip(1))
        {
            int idx = (int)(step["idx"] ?? 0);
            JArray kids = Kids(cur);
            int i = 0;
            for (; i < kids.Count; i++)
                if (Same(kids[i], (string)step["role"], (string)step["name"]) && idx-- == 0)
                    break;
            if (i == kids.Count)
                return "";
            cur = (JObject)kids[i];
            id += "/" + i;
        }
        return id;
    }

    // Writes on the selector's last step the idx that names this element among its parent's children
    // matching that step; "" when the steps before it do not lead to this element's parent or the
    // element does not match the last step.
    public string RebuildSelector(IntPtr hWnd, string elemId, string jsonSelector)
    {
        JObject sel = JObject.Parse(jsonSelector);
        JArray path = (JArray)sel[SelectorField];
        JObject e = Find(hWnd, elemId);
        JObject last = (JObject)path.Last;
        if (!Same(e, (string)last["role"], (string)last["name"]))
            return "";
        if (path.Count > 1)
        {
            JObject parentSel = new JObject { [SelectorField] = new JArray(path.Take(path.Count - 1)) };
            if (ElementCacheIdFromSelector(hWnd, parentSel.ToString()) != ParentOf(elemId))
                return "";
            last["idx"] = IndexAmong(Find(hWnd, ParentOf(elemId)), e, (string)last["role"], (string)last["name"]);
        }
        else if (elemId != "0")
            return "";
        return sel.ToString(Formatting.None);
    }

    public bool IsSameElement(IntPtr hWnd, string elemId1, string elemId2) => elemId1 == elemId2;

    public string GetElementChildren(IntPtr hWnd, string elemId) =>
        new JObject { ["children"] = new JArray(Kids(Find(hWnd, elemId)).Select((c, i) => elemId + "/" + i)) }.ToString(Formatting.None);

    public string GetElementParentId(IntPtr hWnd, string elemId) => ParentOf(elemId);

    public string GetElementNodeName(IntPtr hWnd, string elemId)
    {
        JObject e = Find(hWnd, elemId);
        return new JObject { ["name"] = e["role"] + " " + e["name"] }.ToString(Formatting.None);
    }

    public string GetRectangleFromElem(IntPtr hWnd, string elemId)
    {
        Rectangle r = RectOf(Find(hWnd, elemId));
        return new JObject { ["x"] = r.X, ["y"] = r.Y, ["width"] = r.Width, ["height"] = r.Height }.ToString(Formatting.None);
    }

    public string GetElementValue(IntPtr hWnd, string elemId)
    {
        JObject e = Find(hWnd, elemId);
        return new JObject { ["value"] = e["value"] ?? e["name"] }.ToString(Formatting.None);
    }

    public string GetElementItems(IntPtr hWnd, string elemId) =>
        new JObject { ["items"] = Find(hWnd, elemId)["items"] ?? new JArray() }.ToString(Formatting.None);

    // role and name, the value where there is one; with getAll also the screen rect "l,t,w,h".
    public string GetElementAttributeMap(IntPtr hWnd, string elemId, bool getAll)
    {
        JObject e = Find(hWnd, elemId);
        JObject attrs = new JObject { ["role"] = e["role"], ["name"] = e["name"] };
        if (e["value"] != null)
            attrs["value"] = e["value"];
        if (getAll)
            attrs["rect"] = string.Join(",", e["rect"].Select(v => (int)v));
        return new JObject { ["attrs"] = attrs }.ToString(Formatting.None);
    }
}
