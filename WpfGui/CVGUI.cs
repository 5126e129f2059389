using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ServerPlugins;

namespace WpfGui
{
    /// <summary>
    /// The CV mode's overlay over the target window: the detected boxes, the selected one and a bound anchor.
    /// It shows the window's pixels as the engine saw them (a WinForms form, since WPF does not run under
    /// Mono) and takes the user's clicks for the deputy.
    /// </summary>
    public static class CVGUI
    {
        private static Form _overlay;
        internal static Rectangle Window;                                  // screen rect of the target window
        internal static List<CVElement> Boxes = new List<CVElement>();     // window coordinates
        internal static int Selected = -1, Bound = -1;                    // indexes in Boxes, -1 none
        internal static bool ShowingAll;

        /// <summary>Raised after each change (for the tips).</summary>
        internal static Action Changed;

        public static void showAll()
        {
            ShowingAll = true;
            Redraw();
        }

        public static void clearSelected()
        {
            Selected = Bound = -1;
            Redraw();
        }

        public static void clearBind()
        {
            Bound = -1;
            Redraw();
        }

        /// <summary>Shows the overlay over the window; to be called on the deputy's UI thread.</summary>
        internal static void Open(Rectangle window, Image capture, List<CVElement> boxes)
        {
            Window = window;
            Boxes = boxes;
            Selected = Bound = -1;
            ShowingAll = false;
            _overlay = new Overlay { Bounds = window, BackgroundImage = capture };
            _overlay.Show();
            Redraw();
        }

        /// <summary>
        /// A click at a screen point: the innermost box under it becomes the selected one or, once one is
        /// selected, the anchor bound to it.
        /// </summary>
        internal static void SelectAt(int x, int y)
        {
            var p = new Point(x - Window.X, y - Window.Y);
            int hit = -1;
            for (int i = 0; i < Boxes.Count; i++)
            {
                if (Boxes[i].Rect.Contains(p) && (hit < 0 || Boxes[hit].Rect.Contains(Boxes[i].Rect)))
                    hit = i;
            }
            if (hit < 0)
                return;
            if (Selected < 0)
                Selected = hit;
            else if (hit != Selected)
                Bound = hit;
            Redraw();
        }

        internal static void Close()
        {
            _overlay?.Close();
            _overlay = null;
            Boxes = new List<CVElement>();
            Selected = Bound = -1;
            Redraw();
        }

        private static void Redraw()
        {
            Form overlay = _overlay;
            CVPorts.Status = overlay == null ? CV_STATUS.NONE
                : Selected < 0 ? CV_STATUS.TIPS : Bound < 0 ? CV_STATUS.SELECTED : CV_STATUS.BOUND;
            overlay?.BeginInvoke((Action)overlay.Invalidate);
            Changed?.Invoke();
        }

        private class Overlay : Form
        {
            private Point _press;

            public Overlay()
            {
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                TopMost = true;
                DoubleBuffered = true;
                Cursor = Cursors.Cross;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                for (int i = 0; i < Boxes.Count; i++)
                {
                    bool marked = i == Selected || i == Bound;
                    if (ShowingAll || marked)
                    {
                        using (var pen = new Pen(i == Selected ? Color.Red : i == Bound ? Color.Blue : Color.Lime, marked ? 3 : 1))
                            e.Graphics.DrawRectangle(pen, Boxes[i].Rect);
                    }
                }
                if (Selected >= 0 && Bound >= 0)
                    e.Graphics.DrawLine(Pens.Blue, Center(Boxes[Selected].Rect), Center(Boxes[Bound].Rect));
            }

            private static Point Center(Rectangle r) => new Point(r.X + r.Width / 2, r.Y + r.Height / 2);

            protected override void OnMouseDown(MouseEventArgs e) => _press = PointToScreen(e.Location);

            protected override void OnMouseUp(MouseEventArgs e)
            {
                Point p = PointToScreen(e.Location);
                if (e.Button == MouseButtons.Left)
                    DeputyServer.Instance.OnClick(p.X, p.Y, _press.X, _press.Y);
            }

            // The keys the tips name (F3, F4, F5), and Enter and Esc for their OK and Cancel where they cannot show.
            protected override void OnKeyDown(KeyEventArgs e)
            {
                if (e.KeyCode == Keys.F3)
                    clearSelected();
                else if (e.KeyCode == Keys.F4)
                    showAll();
                else if (e.KeyCode == Keys.F5)
                    clearBind();
                else if (e.KeyCode == Keys.Enter && CVPorts.Status != CV_STATUS.TIPS)
                    DeputyServer.Instance.OnClick(0, 0, 0, 0);
                else if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
                    DeputyServer.Instance.QuitDirectly(1, null);
            }
        }
    }
}
