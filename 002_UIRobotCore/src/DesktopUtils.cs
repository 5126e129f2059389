using System;
using System.Collections.Generic;
using System.Windows.Automation;
using Accessibility;

/// <summary>
/// Window and accessibility helpers that build and replay selectors.
/// </summary>
public static class DesktopUtils
{
    public static List<IntPtr> FindChildren(IntPtr hWndParent, string className = "*", string title = null) => throw new NotImplementedException();
    public static List<IntPtr> FindDescendants(IntPtr hWndParent, string className, string title) => throw new NotImplementedException();
    public static bool IsUniqueAAName(List<IntPtr> wnds, string aaname) => throw new NotImplementedException();
    public static List<WindowDescription> GetWindowAttrList(IntPtr hMainWnd, IntPtr hWnd) => throw new NotImplementedException();
    public static List<ControlDescription> GetControlAttrList(IntPtr hWnd, SystemAccessibleObject acc) => throw new NotImplementedException();
    public static List<OldControlDescription> GetOldControlAttrList(AutomationElement element, out IntPtr hWnd) => throw new NotImplementedException();
    public static List<AutomationElement> UIAControlFindChildren(AutomationElement parent, int cid, string name, string autoId) => throw new NotImplementedException();
    public static string Role2String(object role) => throw new NotImplementedException();
    public static object String2Role(string role) => throw new NotImplementedException();
    public static void AAElementFromPointWapper(IntPtr hWnd, int x, int y, int flags,
        out IAccessible acc, out object child, out int accX, out int accY, out int accWidth, out int accHeight) => throw new NotImplementedException();
    public static void AAElementFindByIdWapper(IntPtr hWnd, IAccessible parent, object role, string autoId, string name, string text, int index,
        out IAccessible acc, out object child, out int accX, out int accY, out int accWidth, out int accHeight) => throw new NotImplementedException();
    public static void AAElementGetIdWapper(IntPtr hWnd, IAccessible parent, IAccessible acc, int childId, int flags,
        out object role, out string autoId, out string name, out string text, out int index) => throw new NotImplementedException();
    public static void AAElementGetIndexWapper(IntPtr hWnd, IAccessible parent, IAccessible acc, int childId,
        object role, string autoId, string name, string text, out int index) => throw new NotImplementedException();
    public static void AAElementGetAllItemsWapper(IntPtr hWnd, IAccessible acc, int childId, out string json) => throw new NotImplementedException();
    public static void AAElementSelectItemsWapper(IntPtr hWnd, IAccessible acc, int childId, string items, int mode) => throw new NotImplementedException();
    public static void AAElementGetText2Wapper(IntPtr hWnd, IAccessible acc, int childId, out string text) => throw new NotImplementedException();
}
