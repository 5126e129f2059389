/*
 * A borderless-style tips window whose title bar can be dragged, and whose buttons and F3, F4 and
 * F5 text labels hand off to static CVGUI and DeputyServer calls. OK's action depends on
 * CVPorts.Status, while Cancel always clears the selection and then quits.
 */
using System.Windows;
using System.Windows.Input;
using ServerPlugins;

namespace WpfGui
{
    /// <summary>
    /// CVTips.xaml 的交互逻辑
    /// </summary>
    public partial class CVTips : Window
    {
        public CVTips()
        {
            InitializeComponent();
        }

        private void _buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // Outside the TIPS status, OK forwards an all-zero click. In TIPS, it quits directly
            // instead.
            if (CVPorts.Status != CV_STATUS.TIPS)
            {
                DeputyServer.Instance.OnClick(0, 0, 0, 0);
            }
            else
            {
                DeputyServer.Instance.QuitDirectly(1, null);
            }
        }

        private void _buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            CVGUI.clearSelected();
            DeputyServer.Instance.QuitDirectly(1, null);
        }

        private void textF4_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CVGUI.showAll();
        }

        private void textF5_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CVGUI.clearBind();
        }

        private void textF3_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CVGUI.clearSelected();
        }

        private void _titleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException unless the left button is down, so the
            // state is checked first.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
    }
}
