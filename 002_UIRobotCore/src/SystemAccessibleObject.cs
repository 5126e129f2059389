using System;
using System.Drawing;
using Accessibility;

public enum AccessibleObjectID : uint
{
    OBJID_WINDOW = 0x00000000,
    OBJID_CLIENT = 0xFFFFFFFC,
}

/// <summary>
/// An MSAA object: an IAccessible plus the child id that picks one of its simple children (0 for itself).
/// </summary>
public class SystemAccessibleObject : IDisposable
{
    public SystemAccessibleObject(IAccessible iacc, int childID) => throw new NotImplementedException();
    public static SystemAccessibleObject FromPoint(int x, int y) => throw new NotImplementedException();
    public static SystemAccessibleObject FromWindow(IntPtr window, AccessibleObjectID objectID) => throw new NotImplementedException();
    public IAccessible IAccessible => throw new NotImplementedException();
    public int ChildID => throw new NotImplementedException();
    public IntPtr Window => throw new NotImplementedException();
    public Rectangle Location => throw new NotImplementedException();
    public SystemAccessibleObject Parent => throw new NotImplementedException();
    public SystemAccessibleObject[] Children => throw new NotImplementedException();
    public SystemAccessibleObject[] SelectedObjects => throw new NotImplementedException();
    public string Name => throw new NotImplementedException();
    public string Value => throw new NotImplementedException();
    public object Role => throw new NotImplementedException();
    public int RoleIndex => throw new NotImplementedException();
    public int State => throw new NotImplementedException();
    public string StateString => throw new NotImplementedException();
    public bool QuickEquals(SystemAccessibleObject obj) => throw new NotImplementedException();
    public void DoDefaultAction() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
