// Stand-in for .NET's UI Automation (UIAutomationClient): AutomationElement over the desktop model
// (stubs/Win32/DesktopModel.cs). The tree: the desktop root, its listed top-level windows, their
// visible child windows and UI elements; a ListBox holds its items, a ComboBox a List of its items.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Windows.Automation
{
    public sealed class AutomationElement
    {
        public static readonly object NotSupported = new object();
        public static readonly AutomationProperty ControlTypeProperty = AutomationElementIdentifiers.ControlTypeProperty;
        public static readonly AutomationProperty BoundingRectangleProperty = AutomationElementIdentifiers.BoundingRectangleProperty;

        private enum Kind { Root, Window, Element, ComboList, Item }

        private readonly Kind _kind;
        internal readonly ModelWindow Window;    // the window itself, or the one holding the element, list or item
        internal readonly ModelElement Element;
        internal readonly int Item;              // index in Window.Items

        private AutomationElement(Kind kind, ModelWindow w, ModelElement e = null, int item = -1)
        {
            _kind = kind;
            Window = w;
            Element = e;
            Item = item;
        }

        public static AutomationElement RootElement => new AutomationElement(Kind.Root, null);

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
                throw new ArgumentException("hwnd cannot be IntPtr.Zero");
            if (hwnd == DesktopModel.DesktopHandle)
                return RootElement;
            ModelWindow w = DesktopModel.FromHandle(hwnd);
            if (w == null || !DesktopModel.IsListed(DesktopModel.Root(w)))
                throw new ElementNotAvailableException("No window 0x" + hwnd.ToString("X"));
            return new AutomationElement(Kind.Window, w);
        }

        /// <summary>The deepest element on screen at the point: the window hit-test, then its items or elements.</summary>
        public static AutomationElement FromPoint(Point pt)
        {
            var p = new System.Drawing.Point((int)pt.X, (int)pt.Y);
            ModelWindow w = DesktopModel.WindowAt(p);
            if (w == null)
                return RootElement;
            AutomationElement found = new AutomationElement(Kind.Window, w);
            for (AutomationElement next = found; next != null;)
            {
                found = next;
                next = found.Children().FirstOrDefault(c => !c.IsOffscreen && c.Rect.Contains(pt));
            }
            return found;
        }

        public AutomationElementInformation Current => new AutomationElementInformation(this);

        public struct AutomationElementInformation
        {
            private readonly AutomationElement _el;

            internal AutomationElementInformation(AutomationElement el) { _el = el; }

            public ControlType ControlType => _el.ControlType;
            public string Name => _el.Name;
            public string ClassName => _el.ClassName;
            public string AutomationId => _el.AutomationId;
            public int NativeWindowHandle => _el.NativeWindowHandle;
            public Rect BoundingRectangle => _el.Rect;
        }

        /// <summary>
        /// Only BoundingRectangle and ControlType are answered; any other property gives
        /// NotSupported here, while UI Automation returns the value of each property the element
        /// has, such as its name.
        /// </summary>
        public object GetCurrentPropertyValue(AutomationProperty property)
        {
            switch (property.Id)
            {
                case 30001: return Rect;
                case 30003: return ControlType;
                default: return NotSupported;
            }
        }

        public AutomationPattern[] GetSupportedPatterns()
        {
            var list = new List<AutomationPattern>();
            string role = Element?.Role;
            if (_kind == Kind.Item || role == "listitem")
                list.Add(SelectionItemPattern.Pattern);
            else if (_kind == Kind.Window && DesktopModel.IsCheckBox(Window) || role == "checkbox")
                list.Add(TogglePattern.Pattern);
            else if (_kind == Kind.Window && Window.Class == "Button" || role == "button" || role == "pushbutton")
                list.Add(InvokePattern.Pattern);
            else if (_kind == Kind.Window && Window.Class == "ComboBox" || role == "combobox")
                list.Add(ExpandCollapsePattern.Pattern);
            else if (_kind == Kind.Window && Window.Class == "Edit" || role == "cell")
                list.Add(ValuePattern.Pattern);
            else if (role == "text")
                list.AddRange(new[] { ValuePattern.Pattern, TextPattern.Pattern });
            return list.ToArray();
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = null;
            if (!GetSupportedPatterns().Contains(pattern))
                return false;
            if (pattern == InvokePattern.Pattern) patternObject = new InvokePattern(this);
            else if (pattern == ValuePattern.Pattern) patternObject = new ValuePattern(this);
            else if (pattern == TextPattern.Pattern) patternObject = new TextPattern(this);
            else if (pattern == TogglePattern.Pattern) patternObject = new TogglePattern(this);
            else if (pattern == SelectionItemPattern.Pattern) patternObject = new SelectionItemPattern(this);
            else patternObject = new ExpandCollapsePattern(this);
            return true;
        }

        public object GetCurrentPattern(AutomationPattern pattern)
        {
            object patternObject;
            if (!TryGetCurrentPattern(pattern, out patternObject))
                throw new InvalidOperationException("Unsupported pattern " + pattern.Id);
            return patternObject;
        }

        /// <summary>Gives the keyboard focus to the element's window and, for a UI element, to the element.</summary>
        public void SetFocus()
        {
            if (_kind == Kind.Root)
                return;
            DesktopModel.SetFocus(Window, Element);
            DesktopModel.RaiseChanged();
        }

        public AutomationElement FindFirst(TreeScope scope, Condition condition)
        {
            var found = new List<AutomationElement>();
            Find(scope, condition, found, true);
            return found.FirstOrDefault();
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            var found = new List<AutomationElement>();
            Find(scope, condition, found, false);
            return new AutomationElementCollection(found);
        }

        private void Find(TreeScope scope, Condition condition, List<AutomationElement> found, bool first)
        {
            if ((scope & TreeScope.Element) != 0 && condition.Matches(this))
                found.Add(this);
            if ((scope & (TreeScope.Children | TreeScope.Descendants)) == 0)
                return;
            TreeScope childScope = (scope & TreeScope.Descendants) != 0 ? TreeScope.Subtree : TreeScope.Element;
            foreach (AutomationElement child in Children())
            {
                if (first && found.Count > 0)
                    return;
                child.Find(childScope, condition, found, first);
            }
        }

        public override bool Equals(object obj) =>
            obj is AutomationElement o && o._kind == _kind && o.Window == Window && o.Element == Element && o.Item == Item;

        public override int GetHashCode() => (int)_kind ^ (Window?.GetHashCode() ?? 0) ^ (Element?.GetHashCode() ?? 0) ^ Item;

        public static bool operator ==(AutomationElement left, AutomationElement right) =>
            left is null ? right is null : left.Equals(right);

        public static bool operator !=(AutomationElement left, AutomationElement right) => !(left == right);

        // ---- the tree over the model ----

        internal List<AutomationElement> Children()
        {
            var list = new List<AutomationElement>();
            switch (_kind)
            {
                case Kind.Root:
                    foreach (ModelWindow w in DesktopModel.TopLevel)
                        if (DesktopModel.IsListed(w) && DesktopModel.IsVisible(w))
                            list.Add(new AutomationElement(Kind.Window, w));
                    break;
                case Kind.Window when Window.Class == "ComboBox":
                    list.Add(new AutomationElement(Kind.ComboList, Window));
                    break;
                case Kind.Window when Window.Class == "ListBox":
                case Kind.ComboList:
                    for (int i = 0; i < Window.Items.Count; i++)
                        list.Add(new AutomationElement(Kind.Item, Window, null, i));
                    break;
                case Kind.Window:
                    foreach (ModelWindow c in Window.Children)
                        if (DesktopModel.IsVisible(c))
                            list.Add(new AutomationElement(Kind.Window, c));
                    foreach (ModelElement e in Window.Elements)
                        list.Add(new AutomationElement(Kind.Element, Window, e));
                    break;
                case Kind.Element:
                    foreach (ModelElement e in Element.Children)
                        list.Add(new AutomationElement(Kind.Element, Window, e));
                    break;
            }
            return list;
        }

        internal AutomationElement Parent()
        {
            switch (_kind)
            {
                case Kind.Root: return null;
                case Kind.Window: return Window.Parent == null ? RootElement : new AutomationElement(Kind.Window, Window.Parent);
                case Kind.Element: return Element.Parent != null ? new AutomationElement(Kind.Element, Window, Element.Parent) : new AutomationElement(Kind.Window, Window);
                case Kind.Item when Window.Class == "ComboBox": return new AutomationElement(Kind.ComboList, Window);
                default: return new AutomationElement(Kind.Window, Window);
            }
        }

        // ---- properties ----

        private ControlType ControlType
        {
            get
            {
                switch (_kind)
                {
                    case Kind.Root: return ControlType.Pane;
                    case Kind.ComboList: return ControlType.List;
                    case Kind.Item: return ControlType.ListItem;
                    case Kind.Window:
                        if (Window.Parent == null) return ControlType.Window;
                        switch (Window.Class)
                        {
                            case "Edit": return ControlType.Edit;
                            case "Button": return DesktopModel.IsCheckBox(Window) ? ControlType.CheckBox : ControlType.Button;
                            case "ComboBox": return ControlType.ComboBox;
                            case "ListBox": return ControlType.List;
                            default: return ControlType.Pane;
                        }
                }
                switch (Element.Role)
                {
                    case "list": return ControlType.List;
                    case "listitem": return ControlType.ListItem;
                    case "table": return ControlType.Table;
                    case "row": return ControlType.DataItem;
                    case "cell": return ControlType.Text;
                    case "columnheader": return ControlType.HeaderItem;
                    case "text": return Element.Value != null && Element.Value.Contains("\n") ? ControlType.Document : ControlType.Edit;
                    case "checkbox": return ControlType.CheckBox;
                    case "button":
                    case "pushbutton": return ControlType.Button;
                    case "combobox": return ControlType.ComboBox;
                    default: return ControlType.Custom;
                }
            }
        }

        private string Name
        {
            get
            {
                switch (_kind)
                {
                    case Kind.Root: return "Desktop";
                    case Kind.Window: return Window.Title ?? "";
                    case Kind.Element: return Element.Name ?? "";
                    case Kind.Item: return Window.Items[Item];
                    default: return "";
                }
            }
        }

        private string ClassName =>
            _kind == Kind.Root ? "#32769" : _kind == Kind.Window ? Window.Class : "";

        private string AutomationId =>
            _kind == Kind.Element ? Element.AutomationId ?? ""
            : _kind == Kind.Window && Window.Parent != null && Window.CtrlId != 0 ? Window.CtrlId.ToString() : "";

        private int NativeWindowHandle =>
            _kind == Kind.Root ? DesktopModel.DesktopHandle.ToInt32() : _kind == Kind.Window ? Window.Handle.ToInt32() : 0;

        private Rect Rect
        {
            get
            {
                System.Drawing.Rectangle r;
                switch (_kind)
                {
                    case Kind.Root: r = new System.Drawing.Rectangle(0, 0, User32.GetSystemMetrics(0), User32.GetSystemMetrics(1)); break;
                    case Kind.Element: r = Element.Rect; break;
                    case Kind.Item: r = DesktopModel.ItemRect(Window, Item); break;
                    default: r = Window.Rect; break;
                }
                return r.IsEmpty ? Rect.Empty : new Rect(r.X, r.Y, r.Width, r.Height);
            }
        }

        private bool IsOffscreen
        {
            get
            {
                if (_kind == Kind.Item)
                    return DesktopModel.ItemRect(Window, Item).IsEmpty;
                if (_kind == Kind.ComboList)
                    return !ExpandCollapsePattern.IsExpanded(Window);   // a combo box's list shows only while dropped down
                for (ModelElement e = Element; e != null; e = e.Parent)
                    if (e.Invisible) return true;
                return false;
            }
        }

        internal string Describe => _kind == Kind.Item ? DesktopModel.Describe(Window, null) + " item \"" + Window.Items[Item] + "\""
            : DesktopModel.Describe(Window, Element);
    }

    /// <summary>
    /// Only Count, the indexer and enumeration are offered; UI Automation's collection also
    /// implements ICollection, with CopyTo and SyncRoot.
    /// </summary>
    public class AutomationElementCollection : IEnumerable
    {
        private readonly List<AutomationElement> _list;

        internal AutomationElementCollection(List<AutomationElement> list) { _list = list; }

        public int Count => _list.Count;
        public AutomationElement this[int index] => _list[index];
        public IEnumerator GetEnumerator() => _list.GetEnumerator();
    }
}
