// Stand-in for oleacc.dll (MSAA): Accessibility.IAccessible objects over the desktop model (DesktopModel.cs).
// A window has a window object (role window) whose one child is its client object; the client object's children
// are the child windows' window objects, the window's model elements and, for a ListBox or ComboBox, its items as
// simple children (child ids 1..n). The same model node always gives the same object.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Accessibility;

public static class Oleacc
{
    public const uint OBJID_WINDOW = 0;
    public const uint OBJID_CLIENT = 0xFFFFFFFC;

    private static readonly Dictionary<(AccNode.Kinds, object), AccNode> _cache = new Dictionary<(AccNode.Kinds, object), AccNode>();

    internal static AccNode Node(AccNode.Kinds kind, ModelWindow w, ModelElement e)
    {
        var key = (kind, (object)e ?? w);   // (kind, null): the desktop
        lock (_cache)
        {
            AccNode n;
            if (!_cache.TryGetValue(key, out n))
                _cache[key] = n = new AccNode(kind, w, e);
            return n;
        }
    }

    /// <summary>
    /// No interface id is taken, unlike the oleacc function, which takes a riid and returns the
    /// object as that interface.
    /// </summary>
    public static int AccessibleObjectFromWindow(IntPtr hWnd, uint objId, out IAccessible acc)
    {
        ModelWindow w = DesktopModel.FromHandle(hWnd);
        acc = null;
        if (w == null && hWnd != DesktopModel.DesktopHandle) return -2147024809;   // E_INVALIDARG
        // Any object id other than OBJID_CLIENT gives the window object here; oleacc gives other
        // objects for other ids, such as the caret or a scroll bar.
        acc = Node(objId == OBJID_CLIENT ? AccNode.Kinds.Client : AccNode.Kinds.Window, w, null);
        return 0;
    }

    /// <summary>The deepest object at a screen point: an object with child id 0, or the object holding a simple child.</summary>
    public static int AccessibleObjectFromPoint(int x, int y, out IAccessible acc, out object childId)
    {
        ModelWindow w = DesktopModel.WindowAt(new Point(x, y));
        acc = null;
        childId = 0;
        if (w == null) return 1;   // S_FALSE
        acc = Node(AccNode.Kinds.Window, w, null);
        object hit;
        while ((hit = acc.accHitTest(x, y)) is IAccessible child)
            acc = child;
        if (hit is int) childId = hit;
        return 0;
    }

    public static IntPtr WindowFromAccessibleObject(IAccessible acc)
    {
        AccNode n = acc as AccNode;
        if (n == null) return IntPtr.Zero;
        return n.W == null ? DesktopModel.DesktopHandle : n.W.Handle;
    }

    /// <summary>Children from index start: IAccessible objects for full children, child ids (int) for simple ones.</summary>
    public static int AccessibleChildren(IAccessible acc, int start, int count, object[] children, out int obtained)
    {
        List<object> kids = ((AccNode)acc).Kids();
        obtained = 0;
        for (int i = start; i < kids.Count && obtained < count; i++)
            children[obtained++] = kids[i];
        return obtained < count ? 1 : 0;
    }
}

/// <summary>One MSAA object: the window object or client object of a window (W; null: the desktop), or a model element
/// (E, in its window W).</summary>
internal class AccNode : IAccessible
{
    public enum Kinds { Window, Client, Element }

    public readonly Kinds Kind;
    public readonly ModelWindow W;
    public readonly ModelElement E;

    private const int STATE_UNAVAILABLE = 0x1, STATE_SELECTED = 0x2, STATE_FOCUSED = 0x4, STATE_CHECKED = 0x10,
        STATE_INVISIBLE = 0x8000, STATE_FOCUSABLE = 0x100000, STATE_SELECTABLE = 0x200000;
    private const int SELFLAG_TAKEFOCUS = 0x1, SELFLAG_TAKESELECTION = 0x2, SELFLAG_EXTENDSELECTION = 0x4,
        SELFLAG_ADDSELECTION = 0x8, SELFLAG_REMOVESELECTION = 0x10;

    private static readonly Dictionary<string, int> Roles = new Dictionary<string, int>
    {
        { "window", 9 }, { "client", 10 }, { "table", 24 }, { "columnheader", 25 }, { "row", 28 }, { "cell", 29 },
        { "list", 33 }, { "listitem", 34 }, { "statictext", 41 }, { "text", 42 }, { "editable", 42 }, { "button", 43 },
        { "pushbutton", 43 }, { "checkbox", 44 }, { "combobox", 46 },
    };

    public AccNode(Kinds kind, ModelWindow w, ModelElement e)
    {
        Kind = kind;
        W = e != null ? e.Window : w;
        E = e;
    }

    private bool HasItems => Kind == Kinds.Client && W != null && (W.Class == "ListBox" || W.Class == "ComboBox");

    /// <summary>The full children (AccNode) and simple children (child ids) of this object.</summary>
    internal List<object> Kids()
    {
        var kids = new List<object>();
        lock (DesktopModel.Lock)
        {
            if (Kind == Kinds.Window)
                kids.Add(Oleacc.Node(Kinds.Client, W, null));
            else if (Kind == Kinds.Element)
                kids.AddRange(E.Children.Select(c => Oleacc.Node(Kinds.Element, null, c)));
            else if (W == null)
                kids.AddRange(DesktopModel.ZOrder().Where(DesktopModel.IsVisible).Reverse().Select(t => Oleacc.Node(Kinds.Window, t, null)));
            else
            {
                kids.AddRange(W.Children.Select(c => Oleacc.Node(Kinds.Window, c, null)));
                kids.AddRange(W.Elements.Select(c => Oleacc.Node(Kinds.Element, null, c)));
                if (HasItems)
                    kids.AddRange(Enumerable.Range(1, W.Items.Count).Cast<object>());
            }
        }
        return kids;
    }

    /// <summary>The node and item (-1: none) a child id names: 0 this object, 1..n an item of a list window or the nth child.</summary>
    private AccNode Resolve(object childId, out int item)
    {
        int id = childId == null ? 0 : Convert.ToInt32(childId);
        item = -1;
        if (id == 0) return this;
        if (HasItems)
        {
            item = id - 1;
            return this;
        }
        List<object> kids = Kids();
        if (id < 1 || id > kids.Count || !(kids[id - 1] is AccNode)) throw new ArgumentException("no child " + id);
        return (AccNode)kids[id - 1];
    }

    private Rectangle Rect(int item)
    {
        if (item >= 0) return DesktopModel.ItemRect(W, item);
        if (E != null) return E.Rect;
        if (W == null) return new Rectangle(0, 0, User32.GetSystemMetrics(0), User32.GetSystemMetrics(1));
        return Kind == Kinds.Client ? DesktopModel.ClientRect(W) : W.Rect;
    }

    private string RoleName
    {
        get
        {
            if (E != null) return E.Role;
            if (Kind == Kinds.Window) return "window";
            switch (W?.Class)
            {
                case "Edit": return "text";
                case "Button": return DesktopModel.IsCheckBox(W) ? "checkbox" : "pushbutton";
                case "ComboBox": return "combobox";
                case "ListBox": return "list";
            }
            return "client";
        }
    }

    public object get_accRole(object childId)
    {
        int item;
        AccNode n = Resolve(childId, out item);
        if (item >= 0) return 34;
        int role;
        return Roles.TryGetValue(n.RoleName ?? "", out role) ? role : (object)n.RoleName;
    }

    public string get_accName(object childId)
    {
        int item;
        AccNode n = Resolve(childId, out item);
        if (item >= 0) return W.Items[item];
        if (n.E != null) return n.E.Name;
        return n.W == null ? "Desktop" : n.W.Title;
    }

    public void set_accName(object childId, string newName) => throw new NotSupportedException();

    public string get_accValue(object childId)
    {
        int item;
        AccNode n = Resolve(childId, out item);
        if (item >= 0) return null;
        if (n.E != null) return n.E.Value;
        if (n.Kind != Kinds.Client || n.W == null) return null;
        if (n.W.Class == "Edit") return n.W.Text;
        if (n.W.Class == "ComboBox") return n.W.SelectedIndex >= 0 && n.W.SelectedIndex < n.W.Items.Count ? n.W.Items[n.W.SelectedIndex] : "";
        return null;
    }

    public void set_accValue(object childId, string newValue) => throw new NotSupportedException();

    public object get_accState(object childId)
    {
        int item;
        AccNode n = Resolve(childId, out item);
        ModelWindow w = n.W;
        int s = 0;
        if (item >= 0)
        {
            s = STATE_SELECTABLE | STATE_FOCUSABLE;
            if (item == W.SelectedIndex) s |= STATE_SELECTED | (DesktopModel.FocusWindow == W ? STATE_FOCUSED : 0);
            return s;
        }
        if (w != null && !DesktopModel.IsVisible(w)) s |= STATE_INVISIBLE;
        if (w != null && (w.Style & 0x08000000) != 0) s |= STATE_UNAVAILABLE;   // WS_DISABLED
        if (n.E != null)
        {
            ModelElement e = n.E;
            if (e.Checked) s |= STATE_CHECKED;
            if (e.Selected) s |= STATE_SELECTED;
            if (e.Focused) s |= STATE_FOCUSED;
            if (e.Disabled) s |= STATE_UNAVAILABLE;
            if (e.Invisible) s |= STATE_INVISIBLE;
            if (e.Role == "listitem" || e.Role == "row") s |= STATE_SELECTABLE;
            if (e.Role != "row" && e.Role != "cell" && e.Role != "columnheader" && e.Role != "statictext") s |= STATE_FOCUSABLE;
            return s;
        }
        if (w == null) return s;
        s |= STATE_FOCUSABLE;
        if (DesktopModel.FocusWindow == w && DesktopModel.FocusElement == null) s |= STATE_FOCUSED;
        if (n.Kind == Kinds.Client && DesktopModel.IsCheckBox(w) && w.Checked) s |= STATE_CHECKED;
        return s;
    }

    public void accLocation(out int pxLeft, out int pyTop, out int pcxWidth, out int pcyHeight, object childId)
    {
        int item;
        Rectangle r = Resolve(childId, out item).Rect(item);
        pxLeft = r.X; pyTop = r.Y; pcxWidth = r.Width; pcyHeight = r.Height;
    }

    public object accParent
    {
        get
        {
            if (E != null) return E.Parent != null ? Oleacc.Node(Kinds.Element, null, E.Parent) : Oleacc.Node(Kinds.Client, E.Window, null);
            if (Kind == Kinds.Client) return Oleacc.Node(Kinds.Window, W, null);
            if (W == null) return null;
            return Oleacc.Node(Kinds.Client, W.Parent, null);   // a top-level window's parent: the desktop's client object
        }
    }

    public int accChildCount => Kids().Count;

    public object get_accChild(object childId)
    {
        int id = Convert.ToInt32(childId);
        List<object> kids = Kids();
        return id >= 1 && id <= kids.Count ? kids[id - 1] as AccNode : null;
    }

    /// <summary>The child at a screen point (an object, or a simple child's id), 0 for this object itself, null outside it.</summary>
    public object accHitTest(int xLeft, int yTop)
    {
        Point p = new Point(xLeft, yTop);
        if (!Rect(-1).Contains(p) && W != null) return null;
        foreach (object k in Kids())
        {
            AccNode n = k as AccNode;
            if (n != null && n.E != null && n.E.Invisible) continue;
            if (n != null && n.E == null && !DesktopModel.IsVisible(n.W)) continue;
            if (n != null ? n.Rect(-1).Contains(p) : DesktopModel.ItemRect(W, (int)k - 1).Contains(p))
                return k;
        }
        return 0;
    }

    public string get_accDefaultAction(object childId)
    {
        int item;
        AccNode n = Resolve(childId, out item);
        if (item >= 0) return "Select";
        switch (n.Kind == Kinds.Window ? "" : n.RoleName)
        {
            case "button":
            case "pushbutton": return "Press";
            case "checkbox": return (n.E != null ? n.E.Checked : n.W.Checked) ? "Uncheck" : "Check";
            case "listitem": return "Select";
        }
        return null;
    }

    public void accDoDefaultAction(object childId)
    {
        int item;
        AccNode n = Resolve(childId, out item);
        if (item >= 0)
            Select(item, SELFLAG_TAKESELECTION);
        else if (n.get_accDefaultAction(0) != null)
            DesktopModel.Press(n.W, n.E, null);
        else
            return;
        DesktopModel.RaiseChanged();
    }

    public void accSelect(int flagsSelect, object childId)
    {
        int item;
        AccNode n = Resolve(childId, out item);
        if (item >= 0)
            Select(item, flagsSelect);
        else
        {
            if ((flagsSelect & SELFLAG_TAKEFOCUS) != 0) DesktopModel.SetFocus(n.W, n.E);
            if (n.E != null)
            {
                if ((flagsSelect & SELFLAG_TAKESELECTION) != 0) DesktopModel.Select(n.E, true);
                if ((flagsSelect & (SELFLAG_ADDSELECTION | SELFLAG_EXTENDSELECTION)) != 0) DesktopModel.Select(n.E, false);
                if ((flagsSelect & SELFLAG_REMOVESELECTION) != 0) n.E.Selected = false;
            }
            DesktopModel.Log($"select 0x{flagsSelect:X} {DesktopModel.Describe(n.W, n.E)}");
        }
        DesktopModel.RaiseChanged();
    }

    /// <summary>Item selection of a ListBox or ComboBox (one selected item at most).</summary>
    private void Select(int item, int flags)
    {
        lock (DesktopModel.Lock)
        {
            if ((flags & (SELFLAG_TAKESELECTION | SELFLAG_ADDSELECTION | SELFLAG_EXTENDSELECTION)) != 0) W.SelectedIndex = item;
            if ((flags & SELFLAG_REMOVESELECTION) != 0 && W.SelectedIndex == item) W.SelectedIndex = -1;
        }
        if ((flags & SELFLAG_TAKEFOCUS) != 0) DesktopModel.SetFocus(W, null);
        DesktopModel.Log($"select 0x{flags:X} item {item} of {DesktopModel.Describe(W, null)}");
    }

    /// <summary>Nothing (null), the one selected child, or an array of them.</summary>
    public object accSelection
    {
        get
        {
            List<object> sel = HasItems
                ? (W.SelectedIndex >= 0 ? new List<object> { W.SelectedIndex + 1 } : new List<object>())
                : Kids().Where(k => (k as AccNode)?.E?.Selected == true).ToList();
            return sel.Count == 0 ? null : sel.Count == 1 ? sel[0] : sel.ToArray();
        }
    }

    // Members no caller uses: nothing to tell.
    public object accFocus => null;

    public string get_accDescription(object childId) => null;

    public string get_accHelp(object childId) => null;

    public int get_accHelpTopic(out string pszHelpFile, object childId)
    {
        pszHelpFile = null;
        return -1;
    }

    public string get_accKeyboardShortcut(object childId) => null;

    public object accNavigate(int navDir, object childId) => null;
}
