using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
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
    // oleacc's state text of each STATE_SYSTEM_* bit, lowest bit first.
    private static readonly string[] StateNames =
    {
        "unavailable", "selected", "focused", "pressed", "checked", "mixed", "read only", "hot tracked",
        "default", "expanded", "collapsed", "busy", "floating", "marqueed", "animated", "invisible",
        "offscreen", "sizeable", "moveable", "self voicing", "focusable", "selectable", "linked", "traversed",
        "multiple selectable", "extended selectable", "alert low", "alert medium", "alert high", "protected", "has popup",
    };

    private readonly IAccessible _iacc;
    private readonly int _childID;

    public SystemAccessibleObject(IAccessible iacc, int childID)
    {
        _iacc = iacc;
        _childID = childID;
    }

    /// <summary>The object at a screen point, or null when there is none.</summary>
    public static SystemAccessibleObject FromPoint(int x, int y)
    {
        IAccessible acc;
        object child;
        Oleacc.AccessibleObjectFromPoint(x, y, out acc, out child);
        return acc == null ? null : new SystemAccessibleObject(acc, (int)(child ?? 0));
    }

    public static SystemAccessibleObject FromWindow(IntPtr window, AccessibleObjectID objectID)
    {
        IAccessible acc;
        Oleacc.AccessibleObjectFromWindow(window, (uint)objectID, out acc);
        return acc == null ? null : new SystemAccessibleObject(acc, 0);
    }

    public IAccessible IAccessible => _iacc;

    public int ChildID => _childID;

    public IntPtr Window => Oleacc.WindowFromAccessibleObject(_iacc);

    public Rectangle Location
    {
        get
        {
            int left, top, width, height;
            _iacc.accLocation(out left, out top, out width, out height, _childID);
            return new Rectangle(left, top, width, height);
        }
    }

    /// <summary>A simple child's parent is the object that holds it; otherwise accParent, null at the top.</summary>
    public SystemAccessibleObject Parent
    {
        get
        {
            if (_childID != 0)
                return new SystemAccessibleObject(_iacc, 0);
            IAccessible parent = _iacc.accParent as IAccessible;
            return parent == null ? null : new SystemAccessibleObject(parent, 0);
        }
    }

    public SystemAccessibleObject[] Children
    {
        get
        {
            if (_childID != 0)
                return new SystemAccessibleObject[0];
            object[] children = new object[_iacc.accChildCount];
            int obtained;
            Oleacc.AccessibleChildren(_iacc, 0, children.Length, children, out obtained);
            return children.Take(obtained).Select(Wrap).ToArray();
        }
    }

    /// <summary>accSelection as the oleacc stand-in gives it: nothing, one child (an id or an object), or an array of them.</summary>
    public SystemAccessibleObject[] SelectedObjects
    {
        get
        {
            object sel = _iacc.accSelection;
            if (sel == null)
                return new SystemAccessibleObject[0];
            return (sel as object[] ?? new[] { sel }).Select(Wrap).ToArray();
        }
    }

    public string Name => _iacc.get_accName(_childID);

    public string Value => _iacc.get_accValue(_childID);

    /// <summary>The ROLE_SYSTEM_* number, or a string for a custom role.</summary>
    public object Role => _iacc.get_accRole(_childID);

    public int RoleIndex
    {
        get
        {
            object role = Role;
            return role is int ? (int)role : -1;
        }
    }

    public int State => Convert.ToInt32(_iacc.get_accState(_childID));

    public string StateString
    {
        get
        {
            int state = State;
            List<string> names = new List<string>();
            for (int i = 0; i < StateNames.Length; i++)
            {
                if ((state & (1 << i)) != 0)
                    names.Add(StateNames[i]);
            }
            return string.Join(", ", names);
        }
    }

    /// <summary>The same object and child, or an object with the same role, name and location.</summary>
    public bool QuickEquals(SystemAccessibleObject obj)
    {
        if (obj == null)
            return false;
        if (ReferenceEquals(_iacc, obj._iacc) && _childID == obj._childID)
            return true;
        return RoleIndex == obj.RoleIndex && Name == obj.Name && Location == obj.Location;
    }

    /// <summary>Equal for objects that QuickEquals matches, as DesktopObject's hash needs.</summary>
    public override int GetHashCode() => RoleIndex ^ Location.GetHashCode();

    public void DoDefaultAction()
    {
        _iacc.accDoDefaultAction(_childID);
    }

    /// <summary>
    /// Nothing to free here: the IAccessible is shared with the wrappers of its simple children and
    /// with the callers that handed it in, so its runtime wrapper is left to the runtime.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>A child as AccessibleChildren or accSelection gives it: an object or a child id of this one.</summary>
    private SystemAccessibleObject Wrap(object child)
    {
        IAccessible acc = child as IAccessible;
        return acc != null ? new SystemAccessibleObject(acc, 0) : new SystemAccessibleObject(_iacc, Convert.ToInt32(child));
    }
}
