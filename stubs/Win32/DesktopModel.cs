// Stand-in for the Windows desktop: the model of windows and UI elements that the User32, oleacc
// and UI Automation stand-ins work on, loaded from desktop.json beside the program.
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    public string App;           // process name (listed only while it runs); null: the process the stand-in runs in
    public ModelWindow Parent;   // null for a top-level window
    public List<ModelWindow> Children = new List<ModelWindow>();
    public List<ModelElement> Elements = new List<ModelElement>();
    public string Text;          // value of an Edit-like window
    public List<string> Items = new List<string>();   // items of a list box or combo box
    public int SelectedIndex = -1;
    public bool Checked;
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
        DesktopView.Show();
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
        };
        if (j["children"] != null)
            foreach (JObject c in (JArray)j["children"])
                e.Children.Add(LoadElement(c, w, e));
        return e;
    }

    public static ModelWindow FromHandle(IntPtr hWnd) => Windows.TryGetValue(hWnd, out ModelWindow w) ? w : null;

    public static void RaiseChanged() => Changed?.Invoke();

    // ---- state of the desktop: foreground, focus, cursor ----
    /// <summary>The foreground top-level window; null: the top of the z-order.</summary>
    public static ModelWindow Foreground;
    /// <summary>The window holding the keyboard focus, and the element inside it that has it (or null).</summary>
    public static ModelWindow FocusWindow;
    public static ModelElement FocusElement;
    public static Point Cursor = new Point(640, 512);

    public static void Log(string line) => Console.Error.WriteLine("[desktop] " + line);

    /// <summary>Whether a top-level window is listed now: a window of a named App only while that process runs.</summary>
    public static bool IsListed(ModelWindow w) => w.App == null || AppProcessId(w) != 0;

    /// <summary>The id of a running process named w.App, or 0.</summary>
    public static int AppProcessId(ModelWindow w)
    {
        Process[] ps = Process.GetProcessesByName(w.App);
        int id = ps.Length > 0 ? ps[0].Id : 0;
        foreach (Process p in ps) p.Dispose();
        return id;
    }

    /// <summary>Listed top-level windows, bottom first: listing order, the foreground window last (on top).</summary>
    public static List<ModelWindow> ZOrder()
    {
        List<ModelWindow> z;
        lock (Lock) z = TopLevel.Where(IsListed).ToList();
        if (Foreground != null && z.Remove(Foreground))
            z.Add(Foreground);
        return z;
    }

    public static ModelWindow Root(ModelWindow w)
    {
        while (w?.Parent != null) w = w.Parent;
        return w;
    }

    public static bool IsVisible(ModelWindow w)
    {
        for (; w != null; w = w.Parent)
            if (!w.Visible || (w.Style & 0x10000000) == 0) return false;
        return true;
    }

    /// <summary>The deepest visible window at a screen point, or null.</summary>
    public static ModelWindow WindowAt(Point p)
    {
        List<ModelWindow> z = ZOrder();
        for (int i = z.Count - 1; i >= 0; i--)
            if (IsVisible(z[i]) && z[i].Rect.Contains(p))
                return ChildAt(z[i], p);
        return null;
    }

    private static ModelWindow ChildAt(ModelWindow w, Point p)
    {
        foreach (ModelWindow c in w.Children)
            if (IsVisible(c) && c.Rect.Contains(p))
                return ChildAt(c, p);
        return w;
    }

    /// <summary>The deepest visible element of a window at a screen point, or null.</summary>
    public static ModelElement ElementAt(ModelWindow w, Point p) => ElementAt(w.Elements, p);

    private static ModelElement ElementAt(List<ModelElement> list, Point p)
    {
        for (int i = list.Count - 1; i >= 0; i--)
            if (!list[i].Invisible && list[i].Rect.Contains(p))
                return ElementAt(list[i].Children, p) ?? list[i];
        return null;
    }

    // ---- what the stand-in draws: title strip, list rows, check boxes ----
    public const int TitleHeight = 24;

    /// <summary>The client area: a top-level window's rect below its title strip; a child window's whole rect.</summary>
    public static Rectangle ClientRect(ModelWindow w) =>
        w.Parent != null ? w.Rect : new Rectangle(w.Rect.X, w.Rect.Y + TitleHeight, w.Rect.Width, w.Rect.Height - TitleHeight);

    public const int ItemHeight = 20;
    public static bool IsCheckBox(ModelWindow w) => w.Class == "Button" && (w.Style & 0xF) == 3;   // BS_AUTOCHECKBOX

    /// <summary>Screen rect of item i of a ListBox (rows from the top) or, for a ComboBox, of the shown (selected) item.</summary>
    public static Rectangle ItemRect(ModelWindow w, int i)
    {
        if (w.Class == "ComboBox")
            return i == w.SelectedIndex ? new Rectangle(w.Rect.X + 2, w.Rect.Y + 2, w.Rect.Width - 24, w.Rect.Height - 4) : Rectangle.Empty;
        return new Rectangle(w.Rect.X + 2, w.Rect.Y + 2 + i * ItemHeight, w.Rect.Width - 4, ItemHeight);
    }

    public static int ItemAt(ModelWindow w, Point p)
    {
        for (int i = 0; i < w.Items.Count; i++)
            if (ItemRect(w, i).Contains(p) && w.Rect.Contains(p)) return i;
        return -1;
    }

    // ---- actions that input (User32) and the accessibility stand-ins apply to the model ----
    /// <summary>Moves the keyboard focus to a window and, inside it, an element (or none).</summary>
    public static void SetFocus(ModelWindow w, ModelElement e)
    {
        lock (Lock)
        {
            if (FocusElement != null) FocusElement.Focused = false;
            FocusWindow = w;
            FocusElement = e;
            _caret = _anchor = -1;
            if (e != null) e.Focused = true;
            if (w != null) Foreground = Root(w);
        }
        Log("focus " + Describe(w, e));
    }

    /// <summary>Presses what is at p in window w (p: screen point, or null for the window or element itself):
    /// a check box toggles, a list item is selected, a button is pressed.</summary>
    public static void Press(ModelWindow w, ModelElement e, Point? p)
    {
        int item;
        lock (Lock)
        {
            if (e != null)
            {
                if (e.Role == "checkbox") e.Checked = !e.Checked;
                else if (e.Role == "listitem") Select(e, true);
            }
            else if (IsCheckBox(w)) w.Checked = !w.Checked;
            else if ((w.Class == "ListBox" || w.Class == "ComboBox") && p.HasValue && (item = ItemAt(w, p.Value)) >= 0)
                w.SelectedIndex = item;
        }
        Log("press " + Describe(w, e));
    }

    /// <summary>Selects an element; exclusive: its siblings are unselected.</summary>
    public static void Select(ModelElement e, bool exclusive)
    {
        lock (Lock)
        {
            if (exclusive)
                foreach (ModelElement s in e.Parent != null ? e.Parent.Children : e.Window.Elements)
                    s.Selected = false;
            e.Selected = true;
        }
    }

    // Caret and selection anchor in the focused text (-1: caret at the end, no anchor); reset when the focus moves.
    private static int _caret = -1, _anchor = -1;

    /// <summary>Types a character into an element's value (role text/editable) or an Edit window's text, at the caret
    /// when it is the focused one (else at the end), replacing the selection; backspace removes one or the selection.</summary>
    public static void Type(ModelWindow w, ModelElement e, char c)
    {
        lock (Lock)
        {
            string text = Editable(w, e);
            if (text == null) return;
            bool focused = w == FocusWindow && e == FocusElement;
            int caret = focused && _caret >= 0 ? Math.Min(_caret, text.Length) : text.Length;
            int anchor = focused && _anchor >= 0 ? Math.Min(_anchor, text.Length) : caret;
            int s0 = Math.Min(caret, anchor), s1 = Math.Max(caret, anchor);
            string insert = c == '\r' || c == '\n' ? (e != null || (w.Style & 4) != 0 ? "\n" : null)   // ES_MULTILINE
                : c >= ' ' || c == '\t' ? c.ToString() : null;
            if (c == '\b' && s0 == s1 && s0 > 0) s0--;
            if (c != '\b' && insert == null) return;
            text = text.Remove(s0, s1 - s0).Insert(s0, insert ?? "");
            if (e != null) e.Value = text; else w.Text = text;
            if (focused)
            {
                _caret = s0 + (insert ?? "").Length >= text.Length ? -1 : s0 + (insert ?? "").Length;
                _anchor = -1;
            }
        }
    }

    /// <summary>The text a window or element takes typing into (Edit window, element of role text/editable), or null.</summary>
    private static string Editable(ModelWindow w, ModelElement e)
    {
        if (e != null ? (e.Role != "text" && e.Role != "editable") : w?.Class != "Edit") return null;
        return (e != null ? e.Value : w.Text) ?? "";
    }

    /// <summary>Caret keys in the focused text: Home 0x24, End 0x23, Left 0x25, Right 0x27 (Shift extends the
    /// selection), Delete 0x2E.</summary>
    public static void EditKey(int vk, bool shift)
    {
        lock (Lock)
        {
            string text = Editable(FocusWindow, FocusElement);
            if (text == null) return;
            int caret = _caret >= 0 ? Math.Min(_caret, text.Length) : text.Length;
            if (vk == 0x2E)
            {
                if (_anchor < 0 && caret < text.Length) _caret = caret + 1;
                else if (_anchor < 0) return;
                Type(FocusWindow, FocusElement, '\b');
                return;
            }
            int to = vk == 0x24 ? 0 : vk == 0x23 ? text.Length : vk == 0x25 ? Math.Max(0, caret - 1) : vk == 0x27 ? Math.Min(text.Length, caret + 1) : -2;
            if (to == -2) return;
            if (!shift) _anchor = -1;
            else if (_anchor < 0) _anchor = caret;
            _caret = to >= text.Length ? -1 : to;
        }
    }

    public static string Describe(ModelWindow w, ModelElement e) =>
        w == null ? "(none)" : $"{w.Class} \"{w.Title}\" 0x{w.Handle.ToInt64():X}" + (e == null ? "" : $" / {e.Role} \"{e.Name}\"");
}
