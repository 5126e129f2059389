// Stand-in for .NET's UI Automation (UIAutomationTypes): the identifiers of properties and patterns,
// the enums and the exception that the project's UI Automation calls use, with Microsoft's ids.
namespace System.Windows.Automation
{
    public class AutomationIdentifier
    {
        internal AutomationIdentifier(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }

    public class AutomationProperty : AutomationIdentifier
    {
        internal AutomationProperty(int id) : base(id) { }
    }

    public class AutomationPattern : AutomationIdentifier
    {
        internal AutomationPattern(int id) : base(id) { }
    }

    public static class AutomationElementIdentifiers
    {
        public static readonly AutomationProperty BoundingRectangleProperty = new AutomationProperty(30001);
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty(30003);
    }

    public static class InvokePatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10000);
    }

    public static class ValuePatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10002);
    }

    public static class ExpandCollapsePatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10005);
    }

    public static class SelectionItemPatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10010);
    }

    public static class TextPatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10014);
    }

    public static class TogglePatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10015);
    }

    /// <summary>
    /// UI Automation also has Parent (8) and Ancestors (16).
    /// </summary>
    public enum TreeScope
    {
        Element = 1,
        Children = 2,
        Descendants = 4,
        Subtree = Element | Children | Descendants,
    }

    public enum ToggleState
    {
        Off = 0,
        On = 1,
        Indeterminate = 2,
    }

    /// <summary>
    /// UI Automation also has PartiallyExpanded (2) and LeafNode (3).
    /// </summary>
    public enum ExpandCollapseState
    {
        Collapsed = 0,
        Expanded = 1,
    }

    public class ElementNotAvailableException : SystemException
    {
        public ElementNotAvailableException(string message) : base(message) { }
    }
}

namespace System.Windows.Automation.Text
{
    public enum TextPatternRangeEndpoint
    {
        Start = 0,
        End = 1,
    }

    public enum TextUnit
    {
        Character = 0,
    }
}
