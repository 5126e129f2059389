// Stand-in for .NET's UI Automation (UIAutomationClient): the conditions of FindFirst / FindAll and the
// tree walkers over the desktop model (every element of the model is a control and content element,
// so the three views are the same tree).
namespace System.Windows.Automation
{
    public abstract class Condition
    {
        public static readonly Condition TrueCondition = new AlwaysTrue();

        internal Condition() { }

        internal abstract bool Matches(AutomationElement element);

        private sealed class AlwaysTrue : Condition
        {
            internal override bool Matches(AutomationElement element) => true;
        }
    }

    /// <summary>Matches when the element's current value of the property equals Value.</summary>
    public class PropertyCondition : Condition
    {
        private readonly AutomationProperty _property;
        private readonly object _value;

        public PropertyCondition(AutomationProperty property, object value)
        {
            _property = property;
            _value = value;
        }

        internal override bool Matches(AutomationElement element) => Equals(element.GetCurrentPropertyValue(_property), _value);
    }

    public sealed class TreeWalker
    {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();
        public static readonly TreeWalker ContentViewWalker = new TreeWalker();

        private TreeWalker() { }

        public AutomationElement GetParent(AutomationElement element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));
            return element.Parent();
        }
    }
}
