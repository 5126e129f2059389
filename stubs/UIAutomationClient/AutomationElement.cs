namespace System.Windows.Automation { }
