// Stand-in for .NET's UI Automation (UIAutomationTypes): the control types that the stand-in's
// elements take, with Microsoft's ids.
namespace System.Windows.Automation
{
    /// <summary>
    /// Only some control types are defined; UI Automation defines many more.
    /// </summary>
    public class ControlType : AutomationIdentifier
    {
        public static readonly ControlType Button = new ControlType(50000);
        public static readonly ControlType CheckBox = new ControlType(50002);
        public static readonly ControlType ComboBox = new ControlType(50003);
        public static readonly ControlType Edit = new ControlType(50004);
        public static readonly ControlType ListItem = new ControlType(50007);
        public static readonly ControlType List = new ControlType(50008);
        public static readonly ControlType Text = new ControlType(50020);
        public static readonly ControlType Custom = new ControlType(50025);
        public static readonly ControlType DataItem = new ControlType(50029);
        public static readonly ControlType Document = new ControlType(50030);
        public static readonly ControlType Window = new ControlType(50032);
        public static readonly ControlType Pane = new ControlType(50033);
        public static readonly ControlType HeaderItem = new ControlType(50035);
        public static readonly ControlType Table = new ControlType(50036);

        private ControlType(int id) : base(id) { }
    }
}
