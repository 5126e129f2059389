// Stand-in for .NET's UI Automation (UIAutomationTypes): the control types that the stand-in's
// elements take, with the ids and programmatic names of Microsoft's.
namespace System.Windows.Automation
{
    public class ControlType : AutomationIdentifier
    {
        public static readonly ControlType Button = new ControlType(50000, "Button");
        public static readonly ControlType CheckBox = new ControlType(50002, "CheckBox");
        public static readonly ControlType ComboBox = new ControlType(50003, "ComboBox");
        public static readonly ControlType Edit = new ControlType(50004, "Edit");
        public static readonly ControlType ListItem = new ControlType(50007, "ListItem");
        public static readonly ControlType List = new ControlType(50008, "List");
        public static readonly ControlType Text = new ControlType(50020, "Text");
        public static readonly ControlType Custom = new ControlType(50025, "Custom");
        public static readonly ControlType DataItem = new ControlType(50029, "DataItem");
        public static readonly ControlType Document = new ControlType(50030, "Document");
        public static readonly ControlType Window = new ControlType(50032, "Window");
        public static readonly ControlType Pane = new ControlType(50033, "Pane");
        public static readonly ControlType HeaderItem = new ControlType(50035, "HeaderItem");
        public static readonly ControlType Table = new ControlType(50036, "Table");

        private ControlType(int id, string name) : base(id, "ControlType." + name) { }
    }
}
