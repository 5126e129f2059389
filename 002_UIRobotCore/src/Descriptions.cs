using System;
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

    public WindowDescription(IntPtr hWnd, bool full) => throw new NotImplementedException();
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

    public OldControlDescription(AutomationElement element) => throw new NotImplementedException();
}
