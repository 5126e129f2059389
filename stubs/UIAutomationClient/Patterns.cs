// Stand-in for .NET's UI Automation (UIAutomationClient): the control patterns, acting on the desktop
// model (stubs/Win32/DesktopModel.cs). Each action changes the model, raises DesktopModel.Changed
// and writes one line to the stand-in's log on stderr.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Automation.Text;

namespace System.Windows.Automation
{
    public class InvokePattern
    {
        public static readonly AutomationPattern Pattern = InvokePatternIdentifiers.Pattern;
        private readonly AutomationElement _el;

        internal InvokePattern(AutomationElement el) { _el = el; }

        /// <summary>
        /// There is no enabled check: a disabled element is pressed here, where UI Automation
        /// throws ElementNotEnabledException.
        /// </summary>
        public void Invoke()
        {
            DesktopModel.Press(_el.Window, _el.Element, null);
            DesktopModel.RaiseChanged();
        }
    }

    public class ValuePattern
    {
        public static readonly AutomationPattern Pattern = ValuePatternIdentifiers.Pattern;
        private readonly AutomationElement _el;

        internal ValuePattern(AutomationElement el) { _el = el; }

        public ValuePatternInformation Current => new ValuePatternInformation(_el);

        public struct ValuePatternInformation
        {
            private readonly AutomationElement _el;

            internal ValuePatternInformation(AutomationElement el) { _el = el; }

            public string Value => (_el.Element != null ? _el.Element.Value : _el.Window.Text) ?? "";
        }

        /// <summary>
        /// Neither the enabled nor the read-only check is made; UI Automation throws
        /// ElementNotEnabledException or InvalidOperationException instead of setting the value.
        /// </summary>
        public void SetValue(string value)
        {
            lock (DesktopModel.Lock)
            {
                if (_el.Element != null) _el.Element.Value = value;
                else _el.Window.Text = value;
            }
            DesktopModel.Log("uia set value " + _el.Describe + ": \"" + value + "\"");
            DesktopModel.RaiseChanged();
        }
    }

    public class TogglePattern
    {
        public static readonly AutomationPattern Pattern = TogglePatternIdentifiers.Pattern;
        private readonly AutomationElement _el;

        internal TogglePattern(AutomationElement el) { _el = el; }

        public TogglePatternInformation Current => new TogglePatternInformation(_el);

        public struct TogglePatternInformation
        {
            private readonly AutomationElement _el;

            internal TogglePatternInformation(AutomationElement el) { _el = el; }

            public ToggleState ToggleState =>
                (_el.Element != null ? _el.Element.Checked : _el.Window.Checked) ? ToggleState.On : ToggleState.Off;
        }

        public void Toggle()
        {
            bool on;
            lock (DesktopModel.Lock)
            {
                if (_el.Element != null) on = _el.Element.Checked = !_el.Element.Checked;
                else on = _el.Window.Checked = !_el.Window.Checked;
            }
            DesktopModel.Log("uia toggle " + _el.Describe + ": " + (on ? "on" : "off"));
            DesktopModel.RaiseChanged();
        }
    }

    public class SelectionItemPattern
    {
        public static readonly AutomationPattern Pattern = SelectionItemPatternIdentifiers.Pattern;
        private readonly AutomationElement _el;

        internal SelectionItemPattern(AutomationElement el) { _el = el; }

        public SelectionItemPatternInformation Current => new SelectionItemPatternInformation(_el);

        public struct SelectionItemPatternInformation
        {
            private readonly AutomationElement _el;

            internal SelectionItemPatternInformation(AutomationElement el) { _el = el; }

            public bool IsSelected => _el.Element != null ? _el.Element.Selected : _el.Window.SelectedIndex == _el.Item;
        }

        /// <summary>Selects this item alone: the other items of its list are unselected.</summary>
        public void Select()
        {
            if (_el.Element != null)
                DesktopModel.Select(_el.Element, true);
            else
                lock (DesktopModel.Lock) _el.Window.SelectedIndex = _el.Item;
            DesktopModel.Log("uia select " + _el.Describe);
            DesktopModel.RaiseChanged();
        }

        public void RemoveFromSelection()
        {
            lock (DesktopModel.Lock)
            {
                if (_el.Element != null) _el.Element.Selected = false;
                else if (_el.Window.SelectedIndex == _el.Item) _el.Window.SelectedIndex = -1;
            }
            DesktopModel.Log("uia unselect " + _el.Describe);
            DesktopModel.RaiseChanged();
        }
    }

    public class ExpandCollapsePattern
    {
        public static readonly AutomationPattern Pattern = ExpandCollapsePatternIdentifiers.Pattern;
        private static readonly HashSet<object> Expanded = new HashSet<object>();   // the windows or elements shown expanded
        private readonly AutomationElement _el;

        internal ExpandCollapsePattern(AutomationElement el) { _el = el; }

        private object Node => (object)_el.Element ?? _el.Window;

        internal static bool IsExpanded(object node)
        {
            lock (Expanded) return Expanded.Contains(node);
        }

        public ExpandCollapsePatternInformation Current => new ExpandCollapsePatternInformation(this);

        public struct ExpandCollapsePatternInformation
        {
            private readonly ExpandCollapsePattern _p;

            internal ExpandCollapsePatternInformation(ExpandCollapsePattern p) { _p = p; }

            public ExpandCollapseState ExpandCollapseState
            {
                get { return IsExpanded(_p.Node) ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed; }
            }
        }

        public void Expand() => Set(true);

        public void Collapse() => Set(false);

        private void Set(bool expand)
        {
            lock (Expanded)
            {
                if (expand) Expanded.Add(Node);
                else Expanded.Remove(Node);
            }
            DesktopModel.Log("uia " + (expand ? "expand " : "collapse ") + _el.Describe);
            DesktopModel.RaiseChanged();
        }
    }

    public class TextPattern
    {
        public static readonly AutomationPattern Pattern = TextPatternIdentifiers.Pattern;
        internal readonly AutomationElement Element;

        internal TextPattern(AutomationElement el) { Element = el; }

        internal string Text => Element.Element.Value ?? "";

        public TextPatternRange DocumentRange => new TextPatternRange(this, 0, Text.Length);
    }
}

namespace System.Windows.Automation.Text
{
    /// <summary>A span [start, end) of a text element's value; its lines are laid out as the desktop draws them.</summary>
    public class TextPatternRange
    {
        private readonly TextPattern _pattern;
        private int _start, _end;

        internal TextPatternRange(TextPattern pattern, int start, int end)
        {
            _pattern = pattern;
            _start = start;
            _end = end;
        }

        public TextPatternRange Clone() => new TextPatternRange(_pattern, _start, _end);

        /// <summary>
        /// Any negative maxLength means no limit here; UI Automation takes -1 for that and throws
        /// ArgumentOutOfRangeException below it.
        /// </summary>
        public string GetText(int maxLength)
        {
            string text = _pattern.Text;
            int end = Math.Min(_end, text.Length), start = Math.Min(_start, end);
            string s = text.Substring(start, end - start);
            return maxLength >= 0 && s.Length > maxLength ? s.Substring(0, maxLength) : s;
        }

        /// <summary>Moves one endpoint by count characters; the other one follows if they would cross.</summary>
        public int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count)
        {
            // The unit is ignored and count always counts characters, unlike UI Automation, which
            // moves by words, lines or other units.
            int length = _pattern.Text.Length;
            int from = endpoint == TextPatternRangeEndpoint.Start ? _start : _end;
            int to = Math.Max(0, Math.Min(length, from + count));
            if (endpoint == TextPatternRangeEndpoint.Start)
            {
                _start = to;
                if (_end < to) _end = to;
            }
            else
            {
                _end = to;
                if (_start > to) _start = to;
            }
            return to - from;
        }

        /// <summary>One rectangle per line the range covers, in screen coordinates.</summary>
        public Rect[] GetBoundingRectangles()
        {
            var rects = new List<Rect>();
            string text = _pattern.Text;
            int lineStart = 0;
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                int lineEnd = lineStart + lines[i].Length;
                int s = Math.Max(_start, lineStart), e = Math.Min(_end, lineEnd);
                if (s < e)
                {
                    Rectangle r = DesktopView.TextRect(_pattern.Element.Element.Rect, i, lines[i], s - lineStart, e - lineStart);
                    rects.Add(new Rect(r.X, r.Y, r.Width, r.Height));
                }
                lineStart = lineEnd + 1;
            }
            return rects.ToArray();
        }
    }
}
