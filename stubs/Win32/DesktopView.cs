// Stand-in for the screen of the Windows desktop: each visible top-level window of this process (no App of its
// own) is drawn as a borderless WinForms form at its rect, with its title strip, child windows and elements as
// framed boxes of the window's own colour with their text and state, redrawn when the model changes. The forms run
// on a background thread of their own, so this works with or without a WinForms loop in the process.
// DesktopText answers the text pieces so drawn (GetWordObject's remote capture).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

public static class DesktopView
{
    internal static readonly Font TextFont = new Font("DejaVu Sans", 12f, FontStyle.Regular, GraphicsUnit.Pixel);
    private static readonly Color[] Palette =
    {
        Color.FromArgb(168, 200, 240), Color.FromArgb(184, 224, 168), Color.FromArgb(240, 216, 144),
        Color.FromArgb(232, 176, 200), Color.FromArgb(200, 184, 240),
    };
    private static readonly Color Back = Color.FromArgb(244, 244, 244), Title = Color.FromArgb(60, 90, 130),
        Border = Color.FromArgb(64, 64, 64), Highlight = Color.FromArgb(40, 80, 160);

    private static int _started;
    private static readonly ManualResetEvent _ready = new ManualResetEvent(false);
    private static readonly List<WindowForm> _forms = new List<WindowForm>();

    /// <summary>Starts the forms' thread once, when an X display is set.</summary>
    public static void Show()
    {
        if (Environment.GetEnvironmentVariable("DISPLAY") == null || Interlocked.Exchange(ref _started, 1) == 1)
            return;
        var t = new Thread(Run) { IsBackground = true, Name = "desktop view" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    /// <summary>Waits (up to 5 s) until the forms are shown and painted; false when there are none.</summary>
    public static bool WaitShown()
    {
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(DesktopModel).TypeHandle);
        return _started == 1 && _ready.WaitOne(5000);
    }

    private static void Run()
    {
        try
        {
            lock (Measure)   // a Form measures text as it is made
                foreach (ModelWindow w in DesktopModel.TopLevel.Where(w => w.App == null))
                    _forms.Add(new WindowForm(w));
            DesktopModel.Changed += OnChanged;
            Sync();
            Application.DoEvents();
            _ready.Set();
            Application.Run();
        }
        catch (ThreadAbortException)
        {
        }
        catch (Exception ex)
        {
            DesktopModel.Log("desktop view: " + ex.Message);
            _ready.Set();
        }
    }

    /// <summary>Shows, hides and repaints the forms; on the forms' thread.</summary>
    private static void Sync()
    {
        foreach (WindowForm f in _forms)
        {
            bool show = DesktopModel.IsVisible(f.W) && DesktopModel.IsListed(f.W);
            if (show && f.Bounds != f.W.Rect) f.Bounds = f.W.Rect;
            if (show != f.Visible) f.Visible = show;
            // Painted straight away rather than invalidated: under Mono another thread's message pump (SendKeys,
            // DoEvents) may be adding to the forms' invalid areas at the same time. Drawn off screen first, so that a
            // screen copy never meets a half-drawn window.
            if (show)
                using (Graphics g = f.CreateGraphics())
                using (BufferedGraphics b = BufferedGraphicsManager.Current.Allocate(g, f.ClientRectangle))
                {
                    f.Draw(b.Graphics);
                    b.Render();
                }
        }
        // The X input focus follows the model's focus onto its window's form, so that keys sent to the focused
        // X window (SendKeys) reach the model through the form.
        ModelWindow root = DesktopModel.Root(DesktopModel.FocusWindow);
        WindowForm focus = _forms.FirstOrDefault(f => f.W == root && f.Visible);
        if (focus != null && focus != _xFocus)
        {
            _xFocus = focus;
            Type x11 = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11");
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            object display = x11?.GetField("DisplayHandle", flags)?.GetValue(null), xlib = x11?.GetField("XlibLock", flags)?.GetValue(null);
            if (display is IntPtr d && d != IntPtr.Zero && xlib != null)
                lock (xlib)
                {
                    XSetInputFocus(d, focus.Handle, 1 /*RevertToPointerRoot*/, IntPtr.Zero);
                    XFlush(d);
                }
        }
    }

    private static WindowForm _xFocus;

    [System.Runtime.InteropServices.DllImport("libX11")]
    private static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);

    [System.Runtime.InteropServices.DllImport("libX11")]
    private static extern int XFlush(IntPtr display);

    /// <summary>Repaints on the forms' thread and waits (up to 1 s) for it, so a capture right after a change sees it.</summary>
    private static void OnChanged()
    {
        if (_forms.Count == 0 || !_ready.WaitOne(0)) return;
        Control c = _forms[0];
        if (!c.InvokeRequired) { Sync(); return; }
        IAsyncResult r = c.BeginInvoke((MethodInvoker)Sync);
        r.AsyncWaitHandle.WaitOne(1000);
    }

    private class WindowForm : Form
    {
        public readonly ModelWindow W;

        public WindowForm(ModelWindow w)
        {
            W = w;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            Text = w.Title;
            Bounds = w.Rect;
            DoubleBuffered = true;
        }

        protected override bool ShowWithoutActivation => true;

        /// <summary>Keys that reach the form (SendKeys, a person typing) go to the model's focused text.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            DesktopModel.Log($"form key {e.KeyData} down");
            DesktopModel.EditKey((int)e.KeyCode, e.Shift);
            DesktopModel.RaiseChanged();
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            char c = e.KeyChar;
            if (DesktopModel.FocusWindow == null || c < ' ' && c != '\b' && c != '\r' && c != '\t') return;
            DesktopModel.Type(DesktopModel.FocusWindow, DesktopModel.FocusElement, c);
            DesktopModel.RaiseChanged();
        }

        protected override void OnPaint(PaintEventArgs e) => Draw(e.Graphics);

        public void Draw(Graphics g)
        {
            g.TranslateTransform(-W.Rect.X, -W.Rect.Y);
            foreach (Piece p in Scene(W))
            {
                if (p.Fill != Color.Empty)
                    using (var b = new SolidBrush(p.Fill)) g.FillRectangle(b, p.Box);
                if (p.Frame)
                    using (var pen = new Pen(Border)) g.DrawRectangle(pen, p.Box.X, p.Box.Y, p.Box.Width - 1, p.Box.Height - 1);
                if (p.Check)
                    using (var pen = new Pen(Color.Black, 2)) g.DrawLines(pen, new[] { new Point(p.Box.X + 3, p.Box.Y + 7), new Point(p.Box.X + 6, p.Box.Y + 10), new Point(p.Box.X + 11, p.Box.Y + 3) });
                if (p.Text != null)
                    using (var b = new SolidBrush(p.Ink))
                    lock (Measure)
                        foreach (var line in Words(p))
                            foreach (var word in line)
                                g.DrawString(word.text, TextFont, b, word.rect.X, word.rect.Y, Format);
            }
        }
    }

    // ---- the scene: what a window draws, in paint order, in screen coordinates ----
    internal class Piece
    {
        public Rectangle Box;
        public Color Fill = Color.Empty;
        public bool Frame, Check;
        public string Text;      // drawn from TextAt, lines split on '\n'
        public Point TextAt;
        public Color Ink = Color.Black;
    }

    internal static List<Piece> Scene(ModelWindow top)
    {
        var s = new List<Piece>();
        Color fill = Palette[DesktopModel.TopLevel.IndexOf(top) % Palette.Length];
        lock (DesktopModel.Lock)
        {
            Rectangle r = top.Rect;
            s.Add(new Piece { Box = r, Fill = Back, Frame = true });
            s.Add(new Piece { Box = new Rectangle(r.X, r.Y, r.Width, DesktopModel.TitleHeight), Fill = Title, Text = top.Title, TextAt = new Point(r.X + 6, r.Y + 5), Ink = Color.White });
            foreach (ModelWindow c in top.Children) AddWindow(s, c, fill);
            foreach (ModelElement e in top.Elements) AddElement(s, e, fill);
            if (top.Source?["plugin"] is JObject plugin) AddPluginElement(s, plugin, fill);
        }
        return s;
    }

    private static int LineHeight => (int)Math.Ceiling(TextFont.GetHeight());
    private static Point TextIn(Rectangle r, int dx) => new Point(r.X + dx, r.Y + Math.Max(2, (r.Height - LineHeight) / 2));

    private static void AddBox(List<Piece> s, Rectangle r, Color fill, string text, int dx = 6)
    {
        s.Add(new Piece { Box = r, Fill = fill, Frame = true, Text = text, TextAt = TextIn(r, dx) });
    }

    /// <summary>A text area: its lines drawn from 4,4 inside the box, as TextRect lays them out.</summary>
    private static void AddText(List<Piece> s, Rectangle r, Color fill, string text)
    {
        s.Add(new Piece { Box = r, Fill = fill, Frame = true, Text = text, TextAt = new Point(r.X + 4, r.Y + 4) });
    }

    private static void AddCombo(List<Piece> s, Rectangle r, Color fill, string text)
    {
        AddBox(s, r, fill, text, 4);
        s.Add(new Piece { Box = new Rectangle(r.Right - 20, r.Y, 20, r.Height), Fill = ControlPaint.Dark(fill), Frame = true });
    }

    private static void AddCheck(List<Piece> s, Rectangle r, Color fill, bool on, string text)
    {
        s.Add(new Piece { Box = r, Fill = fill, Frame = true });
        var box = new Rectangle(r.X + 5, r.Y + (r.Height - 14) / 2, 14, 14);
        s.Add(new Piece { Box = box, Fill = Color.White, Frame = true, Check = on });
        s.Add(new Piece { Box = r, Text = text, TextAt = TextIn(r, 26) });
    }

    private static void AddWindow(List<Piece> s, ModelWindow w, Color fill)
    {
        if (!DesktopModel.IsVisible(w)) return;
        Rectangle r = w.Rect;
        switch (w.Class)
        {
            case "Edit":
                if ((w.Style & 4) != 0) AddText(s, r, fill, w.Text);   // ES_MULTILINE
                else AddBox(s, r, fill, w.Text, 4);
                break;
            case "Button":
                if (DesktopModel.IsCheckBox(w)) AddCheck(s, r, fill, w.Checked, w.Title);
                else AddBox(s, r, fill, w.Title, 10);
                break;
            case "ComboBox":
                AddCombo(s, r, fill, w.SelectedIndex >= 0 && w.SelectedIndex < w.Items.Count ? w.Items[w.SelectedIndex] : "");
                break;
            case "ListBox":
                s.Add(new Piece { Box = r, Fill = fill, Frame = true });
                for (int i = 0; i < w.Items.Count; i++)
                {
                    Rectangle ir = DesktopModel.ItemRect(w, i);
                    if (ir.Bottom > r.Bottom) break;
                    bool sel = i == w.SelectedIndex;
                    s.Add(new Piece { Box = ir, Fill = sel ? Highlight : Color.Empty, Text = w.Items[i], TextAt = TextIn(ir, 4), Ink = sel ? Color.White : Color.Black });
                }
                break;
            default:
                AddBox(s, r, fill, w.Title);
                break;
        }
        foreach (ModelWindow c in w.Children) AddWindow(s, c, fill);
        foreach (ModelElement e in w.Elements) AddElement(s, e, fill);
    }

    private static void AddElement(List<Piece> s, ModelElement e, Color fill)
    {
        if (e.Invisible) return;
        Rectangle r = e.Rect;
        switch (e.Role)
        {
            case "list":
            case "table":
                s.Add(new Piece { Box = r, Fill = fill, Frame = true });
                break;
            case "row":
                break;
            case "listitem":
                s.Add(new Piece { Box = r, Fill = e.Selected ? Highlight : fill, Frame = true, Text = e.Name, TextAt = TextIn(r, 6), Ink = e.Selected ? Color.White : Color.Black });
                break;
            case "columnheader":
                AddBox(s, r, ControlPaint.Dark(fill, 0.05f), e.Name);
                break;
            case "cell":
                AddBox(s, r, fill, e.Value ?? e.Name);
                break;
            case "text":
            case "editable":
                AddText(s, r, fill, e.Value);
                break;
            case "checkbox":
                AddCheck(s, r, fill, e.Checked, e.Name);
                break;
            case "statictext":
                s.Add(new Piece { Box = r, Text = e.Name, TextAt = TextIn(r, 0) });
                break;
            default:
                AddBox(s, r, fill, e.Name, e.Role == "button" || e.Role == "pushbutton" ? 10 : 6);
                break;
        }
        foreach (ModelElement c in e.Children) AddElement(s, c, fill);
    }

    /// <summary>The elements a plug-in serves for its window (the window's "plugin" key), drawn the same way.</summary>
    private static void AddPluginElement(List<Piece> s, JObject j, Color fill)
    {
        Rectangle r = DesktopModel.ParseRect(j["rect"]);
        string role = (string)j["role"], name = (string)j["name"], value = (string)j["value"];
        if (role == "label") s.Add(new Piece { Box = r, Text = name, TextAt = TextIn(r, 0) });
        else if (role == "text") AddBox(s, r, fill, value, 4);
        else if (role == "combobox") AddCombo(s, r, fill, value);
        else if (role != "frame") AddBox(s, r, fill, role == "panel" ? null : name, role == "pushbutton" ? 10 : 6);
        if (j["children"] is JArray children)
            foreach (JObject c in children) AddPluginElement(s, c, fill);
    }

    // ---- text layout: one word at a time, so the pieces' rects are where their pixels are ----
    internal static readonly StringFormat Format = MakeFormat();
    // Also the lock of the stand-in's text work (measuring, drawing, making forms) on any thread: libgdiplus's text
    // (pango) is not thread-safe, and a capture's text layout on a test thread may meet the forms' thread.
    private static readonly Graphics Measure = Graphics.FromImage(new Bitmap(1, 1));

    private static StringFormat MakeFormat()
    {
        var f = (StringFormat)StringFormat.GenericTypographic.Clone();
        f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
        return f;
    }

    private static float Width(string s)
    {
        lock (Measure) return s.Length == 0 ? 0 : Measure.MeasureString(s, TextFont, PointF.Empty, Format).Width;
    }

    /// <summary>Screen rect of text[from..to) on line `line` of a text element drawn in box (from 4,4 inside it).</summary>
    public static Rectangle TextRect(Rectangle box, int line, string text, int from, int to)
    {
        float x0 = Width(text.Substring(0, from)), x1 = Width(text.Substring(0, to));
        return new Rectangle(box.X + 4 + (int)x0, box.Y + 4 + line * LineHeight, (int)Math.Ceiling(x1 - x0), LineHeight);
    }

    /// <summary>The words of a piece's text, line by line, each with its screen rect.</summary>
    internal static List<List<(string text, Rectangle rect)>> Words(Piece p)
    {
        var lines = new List<List<(string, Rectangle)>>();
        string[] texts = (p.Text ?? "").Split('\n');
        for (int i = 0; i < texts.Length; i++)
        {
            var words = new List<(string, Rectangle)>();
            int y = p.TextAt.Y + i * LineHeight, start = 0;
            string line = texts[i].TrimEnd('\r');
            foreach (string word in line.Split(' '))
            {
                if (word.Length > 0)
                {
                    float x = p.TextAt.X + Width(line.Substring(0, start));
                    words.Add((word, new Rectangle((int)x, y, (int)Math.Ceiling(Width(word)), LineHeight)));
                }
                start += word.Length + 1;
            }
            lines.Add(words);
        }
        return lines;
    }
}

/// <summary>The text a window draws (stand-in for reading it off the window, as GetWordObject does).</summary>
public static class DesktopText
{
    /// <summary>The strings the model draws for window hWnd inside screenRect, line by line from the top, each line left
    /// to right: one piece per drawn line of a text, of its words whose centres are inside both, with the spaces between
    /// them and the screen rect spanning them.</summary>
    public static List<(string text, Rectangle rect)[]> LinesInRect(IntPtr hWnd, Rectangle screenRect)
    {
        ModelWindow w = DesktopModel.FromHandle(hWnd);
        if (w == null) return new List<(string, Rectangle)[]>();
        var pieces = new List<(string text, Rectangle rect)>();
        foreach (DesktopView.Piece p in DesktopView.Scene(DesktopModel.Root(w)).Where(p => p.Text != null))
            foreach (var line in DesktopView.Words(p))
            {
                var inside = line.Where(word =>
                {
                    Point c = new Point(word.rect.X + word.rect.Width / 2, word.rect.Y + word.rect.Height / 2);
                    return screenRect.Contains(c) && w.Rect.Contains(c);
                }).ToList();
                if (inside.Count > 0)
                    pieces.Add((string.Join(" ", inside.Select(x => x.text)), inside.Select(x => x.rect).Aggregate(Rectangle.Union)));
            }
        return pieces.GroupBy(x => x.rect.Y).OrderBy(g => g.Key).Select(g => g.OrderBy(x => x.rect.X).ToArray()).ToList();
    }
}
