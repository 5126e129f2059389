using System;
using System.Drawing;
using System.Windows.Forms;

namespace ServerPlugins
{
    /// <summary>
    /// The record mask: a full-screen window over the desktop that takes the user's next press and
    /// release. It shows the screen as it was when the record began (lightly tinted unless the record
    /// is transparent), a tip line in the current language and the rectangle being dragged.
    /// </summary>
    class RecordMask : Form
    {
        private readonly DeputyServer _deputy;
        private Bitmap _screen;
        private bool _transparent;
        /// <summary>
        /// Set only between a left press and its release, in screen coordinates; while it is null
        /// no drag rectangle is drawn and moves are ignored.
        /// </summary>
        private Point? _press;
        private Point _current;

        public RecordMask(DeputyServer deputy)
        {
            _deputy = deputy;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
        }

        /// <summary>
        /// The capture is taken before Show, so the picture under the mask is the desktop without
        /// the mask. Only the primary screen is covered.
        /// </summary>
        public void ShowOverScreen(bool transparent)
        {
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            // The mask is reused across records, so the previous capture is released first.
            _screen?.Dispose();
            _screen = new Bitmap(bounds.Width, bounds.Height);
            using (Graphics g = Graphics.FromImage(_screen))
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);

            _transparent = transparent;
            _press = null;
            Bounds = bounds;
            Show();
            Activate();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.DrawImageUnscaled(_screen, 0, 0);
            if (!_transparent)
            {
                using (var tint = new SolidBrush(Color.FromArgb(40, 0, 120, 215)))
                    g.FillRectangle(tint, ClientRectangle);
            }
            g.FillRectangle(Brushes.LightYellow, 0, 0, Width, 20);
            g.DrawLine(Pens.DarkOrange, 0, 20, Width, 20);
            g.DrawString(_deputy.GetString("RecordTip"), Font, Brushes.Black, 4, 3);
            if (_press != null)
            {
                Point p = _press.Value;
                // Screen and client coordinates coincide because the mask sits on the primary
                // screen at 0,0. Min and Abs let the drag go in any direction: press (300,200) and
                // current (100,50) draw 100,50,200,150.
                g.DrawRectangle(Pens.Red, Math.Min(p.X, _current.X), Math.Min(p.Y, _current.Y),
                    Math.Abs(p.X - _current.X), Math.Abs(p.Y - _current.Y));
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                _press = _current = PointToScreen(e.Location);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_press != null)
            {
                _current = PointToScreen(e.Location);
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // A right click reports only the release point and needs no earlier press.
            Point p = PointToScreen(e.Location);
            if (e.Button == MouseButtons.Left && _press != null)
            {
                Point start = _press.Value;
                // Cleared before the callback so the rectangle stops drawing and a later release
                // without a press does nothing.
                _press = null;
                _deputy.OnClick(p.X, p.Y, start.X, start.Y);
            }
            else if (e.Button == MouseButtons.Right)
            {
                _deputy.OnRightClick(p.X, p.Y);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
                _deputy.QuitDirectly(1, null);
        }
    }

    /// <summary>
    /// The highlight: a red frame around a screen rectangle, made of four thin borderless windows so
    /// that the framed element stays visible and clickable.
    /// </summary>
    class HighlightFrame
    {
        private const int Thickness = 3;
        private readonly Form[] _sides = new Form[4];

        public void ShowAround(Rectangle r)
        {
            // The bars lie wholly outside r, so r itself stays uncovered. For r = (100,100,50,20):
            // top (97,97,56,3), bottom (97,120,56,3), left (97,100,3,20), right (150,100,3,20).
            Rectangle[] bounds =
            {
                new Rectangle(r.Left - Thickness, r.Top - Thickness, r.Width + 2 * Thickness, Thickness),
                new Rectangle(r.Left - Thickness, r.Bottom, r.Width + 2 * Thickness, Thickness),
                new Rectangle(r.Left - Thickness, r.Top, Thickness, r.Height),
                new Rectangle(r.Right, r.Top, Thickness, r.Height),
            };
            for (int i = 0; i < 4; i++)
            {
                // Sides are created once and reused; Hide only hides them.
                if (_sides[i] == null)
                {
                    _sides[i] = new Form
                    {
                        FormBorderStyle = FormBorderStyle.None,
                        StartPosition = FormStartPosition.Manual,
                        ShowInTaskbar = false,
                        TopMost = true,
                        BackColor = Color.Red,
                        MinimumSize = new Size(1, 1),
                    };
                }
                _sides[i].Bounds = bounds[i];
                _sides[i].Show();
            }
        }

        public void Hide()
        {
            // A side stays null until ShowAround first runs.
            foreach (Form side in _sides)
                side?.Hide();
        }
    }
}
