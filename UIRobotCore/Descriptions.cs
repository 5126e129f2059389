using System;
using System.Text;
using System.Windows.Automation;

/// <summary>One level of a window path: what a selector's "wnd" node holds.</summary>
public class WindowDescription
{
    public string cls;
    public string title;
    public string ctrlname;
    public int ctrlid;
    public string aaname;
    public int index;

    /// <summary>
    /// Reads the window's attributes; full also ranks it among its siblings of the same class and
    /// title (as selectors are replayed), the fast form leaves index 0 for the caller to fill.
    /// </summary>
    public WindowDescription(IntPtr hWnd, bool full)
    {
        StringBuilder sb = new StringBuilder(256);
        User32.GetClassName(hWnd, sb, sb.Capacity);
        cls = sb.ToString();
        AutomationElement element = AutomationElement.FromHandle(hWnd);
        title = element.Current.Name;
        ctrlname = element.Current.AutomationId ?? "";
        ctrlid = User32.GetDlgCtrlID(hWnd);
        using (SystemAccessibleObject acc = SystemAccessibleObject.FromWindow(hWnd, AccessibleObjectID.OBJID_CLIENT))
            aaname = acc?.Name ?? "";

        if (full)
            index = DesktopUtils.FindChildren(User32.GetParent(hWnd), cls, title).IndexOf(hWnd);
    }
}

/// <summary>One level of an MSAA path inside a window: what a selector's "ctrl" node holds.</summary>
public class ControlDescription
{
    public object role;
    public string autoId;
    public string name;
    public int index;
}

/// <summary>One level of a UI Automation path inside a window.</summary>
public class OldControlDescription
{
    public int cid;
    public string autoId;
    public string name;
    public int index;

    public OldControlDescription(AutomationElement element)
    {
        cid = element.Current.ControlType.Id;
        autoId = element.Current.AutomationId;
        name = element.Current.Name;
    }
}
