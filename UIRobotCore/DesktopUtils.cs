using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Automation;
using Accessibility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UIRobotCore;

/// <summary>
/// Window and accessibility helpers that build and replay selectors.
/// Paths are listed from the node itself up to the top, so callers read them from the end.
/// In every match an empty attribute matches any value, the way a selector leaves it out.
/// </summary>
public static class DesktopUtils
{
    private const int ROLE_SYSTEM_LISTITEM = 34;
    private const int SELFLAG_TAKEFOCUS = 0x1;
    private const int SELFLAG_TAKESELECTION = 0x2;
    private const int SELFLAG_ADDSELECTION = 0x8;

    // MSAA role names by ROLE_SYSTEM_* number (index 0 is unused).
    private static readonly string[] RoleNames =
    {
        null, "TITLEBAR", "MENUBAR", "SCROLLBAR", "GRIP", "SOUND", "CURSOR", "CARET", "ALERT", "WINDOW", "CLIENT",
        "MENUPOPUP", "MENUITEM", "TOOLTIP", "APPLICATION", "DOCUMENT", "PANE", "CHART", "DIALOG", "BORDER", "GROUPING",
        "SEPARATOR", "TOOLBAR", "STATUSBAR", "TABLE", "COLUMNHEADER", "ROWHEADER", "COLUMN", "ROW", "CELL", "LINK",
        "HELPBALLOON", "CHARACTER", "LIST", "LISTITEM", "OUTLINE", "OUTLINEITEM", "PAGETAB", "PROPERTYPAGE", "INDICATOR", "GRAPHIC",
        "STATICTEXT", "TEXT", "PUSHBUTTON", "CHECKBUTTON", "RADIOBUTTON", "COMBOBOX", "DROPLIST", "PROGRESSBAR", "DIAL", "HOTKEYFIELD",
        "SLIDER", "SPINBUTTON", "DIAGRAM", "ANIMATION", "EQUATION", "BUTTONDROPDOWN", "BUTTONMENU", "BUTTONDROPDOWNGRID", "WHITESPACE", "PAGETABLIST",
        "CLOCK", "SPLITBUTTON", "IPADDRESS", "OUTLINEBUTTON",
    };

    /// <summary>Direct child windows of a class ("*": any) and title; the desktop (or zero) gives the top-level windows.</summary>
    public static List<IntPtr> FindChildren(IntPtr hWndParent, string className = "*", string title = null)
    {
        List<IntPtr> found = new List<IntPtr>();
        if (hWndParent == IntPtr.Zero || hWndParent == User32.GetDesktopWindow())
        {
            User32.EnumDesktopWindows(IntPtr.Zero, (h, l) =>
            {
                if (WindowMatches(h, className, title))
                    found.Add(h);
                return true;
            }, IntPtr.Zero);
        }
        else
        {
            User32.EnumChildWindows(hWndParent, (h, l) =>
            {
                if (User32.GetParent(h) == hWndParent && WindowMatches(h, className, title))
                    found.Add(h);
                return true;
            }, IntPtr.Zero);
        }
        return found;
    }

    /// <summary>Child windows at any depth of a class and title.</summary>
    public static List<IntPtr> FindDescendants(IntPtr hWndParent, string className, string title)
    {
        List<IntPtr> found = new List<IntPtr>();
        User32.EnumChildWindows(hWndParent, (h, l) =>
        {
            if (WindowMatches(h, className, title))
                found.Add(h);
            return true;
        }, IntPtr.Zero);
        return found;
    }

    private static bool WindowMatches(IntPtr hWnd, string className, string title)
    {
        if (className != "*")
        {
            StringBuilder sb = new StringBuilder(256);
            User32.GetClassName(hWnd, sb, sb.Capacity);
            if (sb.ToString() != className)
                return false;
        }
        return Like(AutomationElement.FromHandle(hWnd).Current.Name, title);
    }

    /// <summary>True when no other of the windows has that MSAA name.</summary>
    public static bool IsUniqueAAName(List<IntPtr> wnds, string aaname)
    {
        return wnds.Count(h => new WindowDescription(h, false).aaname == aaname) <= 1;
    }

    /// <summary>hWnd first, then its parents up to hMainWnd.</summary>
    public static List<WindowDescription> GetWindowAttrList(IntPtr hMainWnd, IntPtr hWnd)
    {
        List<WindowDescription> list = new List<WindowDescription>();
        for (IntPtr h = hWnd; h != IntPtr.Zero; h = User32.GetParent(h))
        {
            list.Add(new WindowDescription(h, true));
            if (h == hMainWnd)
                break;
        }
        return list;
    }

    /// <summary>acc first, then its MSAA ancestors below the client object of hWnd.</summary>
    public static List<ControlDescription> GetControlAttrList(IntPtr hWnd, SystemAccessibleObject acc)
    {
        List<ControlDescription> list = new List<ControlDescription>();
        SystemAccessibleObject client = SystemAccessibleObject.FromWindow(hWnd, AccessibleObjectID.OBJID_CLIENT);
        SystemAccessibleObject cur = acc;
        while (cur != null && !cur.QuickEquals(client))
        {
            SystemAccessibleObject parent = cur.Parent;
            ControlDescription desc = new ControlDescription { role = cur.Role, autoId = "", name = cur.Name };
            if (parent != null)
                desc.index = IndexAmong(parent, cur, desc.role, desc.name, null);
            list.Add(desc);
            if (parent == null || parent.Window != hWnd)
                break;
            cur = parent;
        }
        return list;
    }

    /// <summary>element first, then its UIA ancestors below the nearest one with a window handle, which hWnd receives.</summary>
    public static List<OldControlDescription> GetOldControlAttrList(AutomationElement element, out IntPtr hWnd)
    {
        List<OldControlDescription> list = new List<OldControlDescription>();
        hWnd = IntPtr.Zero;
        for (AutomationElement cur = element; cur != null; )
        {
            if (cur.Current.NativeWindowHandle != 0)
            {
                hWnd = new IntPtr(cur.Current.NativeWindowHandle);
                break;
            }
            AutomationElement parent = TreeWalker.ControlViewWalker.GetParent(cur);
            OldControlDescription desc = new OldControlDescription(cur);
            if (parent != null)
                desc.index = UIAControlFindChildren(parent, desc.cid, desc.name, desc.autoId).IndexOf(cur);
            list.Add(desc);
            cur = parent;
        }
        return list;
    }

    /// <summary>Children of parent of a control type id, with the name and automation id given.</summary>
    public static List<AutomationElement> UIAControlFindChildren(AutomationElement parent, int cid, string name, string autoId)
    {
        List<AutomationElement> found = new List<AutomationElement>();
        foreach (AutomationElement kid in parent.FindAll(TreeScope.Children, Condition.TrueCondition))
        {
            if (kid.Current.ControlType.Id == cid && Like(kid.Current.Name, name) && Like(kid.Current.AutomationId, autoId))
                found.Add(kid);
        }
        return found;
    }

    /// <summary>"ROLE_SYSTEM_PUSHBUTTON" for 43; a custom (string) role is kept as it is.</summary>
    public static string Role2String(object role)
    {
        if (role is int)
        {
            int r = (int)role;
            return r > 0 && r < RoleNames.Length ? "ROLE_SYSTEM_" + RoleNames[r] : r.ToString();
        }
        return role?.ToString();
    }

    public static object String2Role(string role)
    {
        if (role == null)
            return null;
        int i = role.StartsWith("ROLE_SYSTEM_") ? Array.IndexOf(RoleNames, role.Substring(12)) : -1;
        if (i > 0)
            return i;
        int n;
        return int.TryParse(role, out n) ? (object)n : role;
    }

    /// <summary>The MSAA object at a screen point.</summary>
    public static void AAElementFromPointWrapper(IntPtr hWnd, int x, int y, int flags,
        out IAccessible acc, out object child, out int accX, out int accY, out int accWidth, out int accHeight)
    {
        Output(SystemAccessibleObject.FromPoint(x, y), out acc, out child, out accX, out accY, out accWidth, out accHeight);
    }

    /// <summary>The index-th child of parent (null: hWnd's client object) with that role, automation id, name and text.</summary>
    public static void AAElementFindByIdWrapper(IntPtr hWnd, IAccessible parent, object role, string autoId, string name, string text, int index,
        out IAccessible acc, out object child, out int accX, out int accY, out int accWidth, out int accHeight)
    {
        SystemAccessibleObject found = Matches(Container(hWnd, parent), role, name, text).ElementAtOrDefault(index);
        Output(found, out acc, out child, out accX, out accY, out accWidth, out accHeight);
    }

    /// <summary>Role, automation id (none in plain MSAA), name and value of an object, and its index among its parent's like children.</summary>
    public static void AAElementGetIdWrapper(IntPtr hWnd, IAccessible parent, IAccessible acc, int childId, int flags,
        out object role, out string autoId, out string name, out string text, out int index)
    {
        SystemAccessibleObject obj = new SystemAccessibleObject(acc, childId);
        role = obj.Role;
        autoId = "";
        name = obj.Name;
        text = obj.Value;
        SystemAccessibleObject container = parent != null ? new SystemAccessibleObject(parent, 0) : obj.Parent;
        index = container == null ? 0 : IndexAmong(container, obj, role, name, null);
    }

    /// <summary>Index of the object among parent's (null: hWnd's client object) children that match, or -1.</summary>
    public static void AAElementGetIndexWrapper(IntPtr hWnd, IAccessible parent, IAccessible acc, int childId,
        object role, string autoId, string name, string text, out int index)
    {
        index = IndexAmong(Container(hWnd, parent), new SystemAccessibleObject(acc, childId), role, name, text);
    }

    /// <summary>Names of the list items of a list or combo box, or of the list that holds an item, as a JSON array.</summary>
    public static void AAElementGetAllItemsWrapper(IntPtr hWnd, IAccessible acc, int childId, out string json)
    {
        json = JsonConvert.SerializeObject(ListItems(new SystemAccessibleObject(acc, childId)).Select(i => i.Name));
    }

    /// <summary>
    /// Selects list items by mode (Common.SelectionMode: text, value or index); items is one entry or
    /// a JSON array of them. The first match takes the selection, the others are added to it.
    /// </summary>
    public static void AAElementSelectItemsWrapper(IntPtr hWnd, IAccessible acc, int childId, string items, int mode)
    {
        List<string> wanted = items.StartsWith("[") ? JArray.Parse(items).Select(t => (string)t).ToList() : new List<string> { items };
        List<SystemAccessibleObject> all = ListItems(new SystemAccessibleObject(acc, childId));
        int flags = SELFLAG_TAKESELECTION | SELFLAG_TAKEFOCUS;
        for (int i = 0; i < all.Count; i++)
        {
            string key = mode == (int)Common.SelectionMode.index ? i.ToString()
                : mode == (int)Common.SelectionMode.value ? all[i].Value : all[i].Name;
            if (!wanted.Contains(key))
                continue;
            all[i].IAccessible.accSelect(flags, all[i].ChildID);
            flags = SELFLAG_ADDSELECTION;
        }
        if (flags != SELFLAG_ADDSELECTION)
            throw new Exception("Item not exist.");
    }

    /// <summary>The text the window draws inside the object's rect, line by line.</summary>
    public static void AAElementGetText2Wrapper(IntPtr hWnd, IAccessible acc, int childId, out string text)
    {
        System.Drawing.Rectangle r = new SystemAccessibleObject(acc, childId).Location;
        User32.RECT wr = new User32.RECT();
        User32.GetWindowRect(hWnd, ref wr);
        List<StringWithLocation[]> lines = GetWordObject.Instance.GetRectStringLocationRemote(hWnd, r.X - wr.left, r.Y - wr.top, r.Width, r.Height);
        // The capture's pieces are the strings drawn on a line, apart as the cells of a row.
        text = string.Join("\n", lines.Select(l => string.Join("\t", l.Select(p => p.str))));
    }

    private static bool Like(string value, string wanted) => string.IsNullOrEmpty(wanted) || value == wanted;

    private static SystemAccessibleObject Container(IntPtr hWnd, IAccessible parent)
    {
        return parent != null ? new SystemAccessibleObject(parent, 0) : SystemAccessibleObject.FromWindow(hWnd, AccessibleObjectID.OBJID_CLIENT);
    }

    // The automation id is not compared: plain MSAA has none.
    private static IEnumerable<SystemAccessibleObject> Matches(SystemAccessibleObject container, object role, string name, string text)
    {
        string roleName = Role2String(role);
        return container.Children.Where(c => (role == null || Role2String(c.Role) == roleName) && Like(c.Name, name) && Like(c.Value, text));
    }

    private static int IndexAmong(SystemAccessibleObject container, SystemAccessibleObject obj, object role, string name, string text)
    {
        return Matches(container, role, name, text).ToList().FindIndex(c => c.QuickEquals(obj));
    }

    private static List<SystemAccessibleObject> ListItems(SystemAccessibleObject obj)
    {
        if (obj.RoleIndex != (int)Common.ControlType.List && obj.RoleIndex != (int)Common.ControlType.ComboBox)
            obj = obj.Parent;
        List<SystemAccessibleObject> items = new List<SystemAccessibleObject>();
        CollectItems(obj, items);
        return items;
    }

    private static void CollectItems(SystemAccessibleObject obj, List<SystemAccessibleObject> items)
    {
        foreach (SystemAccessibleObject c in obj.Children)
        {
            if (c.RoleIndex == ROLE_SYSTEM_LISTITEM)
                items.Add(c);
            else
                CollectItems(c, items);
        }
    }

    private static void Output(SystemAccessibleObject obj, out IAccessible acc, out object child,
        out int accX, out int accY, out int accWidth, out int accHeight)
    {
        System.Drawing.Rectangle r = obj == null ? System.Drawing.Rectangle.Empty : obj.Location;
        acc = obj?.IAccessible;
        child = obj?.ChildID;
        accX = r.X;
        accY = r.Y;
        accWidth = r.Width;
        accHeight = r.Height;
    }
}
