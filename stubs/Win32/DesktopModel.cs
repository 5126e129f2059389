// Stand-in for the Windows desktop: the model of windows and UI elements that the User32, oleacc
// and UI Automation stand-ins work on, loaded from desktop.json beside the program.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

public class ModelElement
{
    public string Role;          // MSAA role name: "list", "listitem", "table", "row", "cell", "text", "checkbox", "button", ...
    public string Name;
    public string AutomationId;
    public string Value;
    public bool Checked, Selected, Focused, Disabled, Invisible;
    public Rectangle Rect;       // screen coordinates
    public ModelWindow Window;
    public ModelElement Parent;
    public List<ModelElement> Children = new List<ModelElement>();
    public JObject Source;       // the element's own JSON, for keys only a stand-in reads
}

public class ModelWindow
{
    public IntPtr Handle;
    public string Class;
    public string Title;
    public Rectangle Rect;       // screen coordinates
    public int Style;
    public int ExStyle;
    public int CtrlId;
    public bool Visible = true;
    public string App;           // process name; null: the process the stand-in runs in
    public ModelWindow Parent;   // null for a top-level window
    public List<ModelWindow> Children = new List<ModelWindow>();
    public List<ModelElement> Elements = new List<ModelElement>();
    public string Text;          // value of an Edit-like window
    public List<string> Items = new List<string>();   // items of a list box or combo box
    public int SelectedIndex = -1;
    public bool Checked;
    public string OnlyWhileProcess;   // listed only while a process of that name runs
    public JObject Source;       // the window's own JSON, for keys only a stand-in reads ("page", "plugin", ...)
}

public static class DesktopModel
{
    public static readonly IntPtr DesktopHandle = new IntPtr(0x10010);
    public static readonly List<ModelWindow> TopLevel = new List<ModelWindow>();
    public static readonly Dictionary<IntPtr, ModelWindow> Windows = new Dictionary<IntPtr, ModelWindow>();
    public static readonly object Lock = new object();

    /// <summary>Raised after any change of the model (input, focus, values), so the drawing can follow.</summary>
    public static event Action Changed;

    private static int _nextHandle = 0x20020;

    static DesktopModel()
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "desktop.json");
        foreach (JObject w in (JArray)JObject.Parse(File.ReadAllText(path))["windows"])
            TopLevel.Add(LoadWindow(w, null));
    }

    public static Rectangle ParseRect(JToken t) => new Rectangle((int)t[0], (int)t[1], (int)t[2], (int)t[3]);

    private static ModelWindow LoadWindow(JObject j, ModelWindow parent)
    {
        var w = new ModelWindow
        {
            Handle = new IntPtr(_nextHandle += 0x10),
            Class = (string)j["cls"],
            Title = (string)j["title"] ?? "",
            Rect = ParseRect(j["rect"]),
            Style = (int)(j["style"] ?? 0x10000000),
            ExStyle = (int)(j["exstyle"] ?? 0),
            CtrlId = (int)(j["ctrlid"] ?? 0),
            Visible = (bool)(j["visible"] ?? true),
            App = (string)j["app"],
            Text = (string)j["text"],
            SelectedIndex = (int)(j["selected"] ?? -1),
            Checked = (bool)(j["checked"] ?? false),
            OnlyWhileProcess = (string)j["whileProcess"],
            Parent = parent,
            Source = j,
        };
        if (j["items"] != null)
            w.Items.AddRange(j["items"].Select(i => (string)i));
        Windows[w.Handle] = w;
        if (j["children"] != null)
            foreach (JObject c in (JArray)j["children"])
                w.Children.Add(LoadWindow(c, w));
        if (j["elements"] != null)
            foreach (JObject e in (JArray)j["elements"])
                w.Elements.Add(LoadElement(e, w, null));
        return w;
    }

    private static ModelElement LoadElement(JObject j, ModelWindow w, ModelElement parent)
    {
        var e = new ModelElement
        {
            Role = (string)j["role"],
            Name = (string)j["name"] ?? "",
            AutomationId = (string)j["aid"] ?? "",
            Value = (string)j["value"],
            Checked = (bool)(j["checked"] ?? false),
            Selected = (bool)(j["selected"] ?? false),
            Disabled = (bool)(j["disabled"] ?? false),
            Invisible = (bool)(j["invisible"] ?? false),
            Rect = ParseRect(j["rect"]),
            Window = w,
            Parent = parent,
            Source = j,
        };
        if (j["children"] != null)
            foreach (JObject c in (JArray)j["children"])
                e.Children.Add(LoadElement(c, w, e));
        return e;
    }

    public static ModelWindow FromHandle(IntPtr hWnd)
    {
        lock (Lock)
        {
            ModelWindow w;
            return Windows.TryGetValue(hWnd, out w) ? w : null;
        }
    }

    public static void RaiseChanged() => Changed?.Invoke();
}
