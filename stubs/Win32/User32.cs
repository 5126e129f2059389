// Stand-in for user32.dll: the members the project calls, working on the desktop model (DesktopModel.cs).
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;

public static class User32
{
    public const int GWL_STYLE = -16;
    public const int GWL_EXSTYLE = -20;
    public const int INPUT_MOUSE = 0;
    public const int INPUT_KEYBOARD = 1;
    public const int KEYEVENTF_KEYUP = 0x0002;
    public const int KEYEVENTF_UNICODE = 0x0004;
    public const int VK_SHIFT = 0x10;
    public const int VK_CONTROL = 0x11;
    public const int VK_MENU = 0x12;
    public const int VK_CAPITAL = 0x14;
    public const int MOUSEEVENTF_MOVE = 0x0001;
    public const int MOUSEEVENTF_LEFTDOWN = 0x0002;
    public const int MOUSEEVENTF_LEFTUP = 0x0004;
    public const int MOUSEEVENTF_RIGHTDOWN = 0x0008;
    public const int MOUSEEVENTF_RIGHTUP = 0x0010;
    public const int MOUSEEVENTF_MIDDLEDOWN = 0x0020;
    public const int MOUSEEVENTF_MIDDLEUP = 0x0040;
    public const int MOUSEEVENTF_ABSOLUTE = 0x8000;
    public const int WM_KEYDOWN = 0x0100;
    public const int WM_KEYUP = 0x0101;
    public const int WM_MOUSEMOVE = 0x0200;
    public const int WM_LBUTTONDOWN = 0x0201;
    public const int WM_LBUTTONUP = 0x0202;
    public const int WM_RBUTTONDOWN = 0x0204;
    public const int WM_RBUTTONUP = 0x0205;
    public const int WM_MBUTTONDOWN = 0x0207;
    public const int WM_MBUTTONUP = 0x0208;

    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
        public int Width => right - left;
        public int Height => bottom - top;
        public bool Contains(int x, int y) => left <= x && x < right && top <= y && y < bottom;
    }

    public struct POINT
    {
        public int x;
        public int y;
        public POINT(int x, int y) { this.x = x; this.y = y; }
    }

    public struct GUITHREADINFO
    {
        public int cbSize;
        public IntPtr hwndFocus;
    }

    public struct KEYBDINPUT
    {
        public short wVk;
        public short wScan;
        public int dwFlags;
        public int time;
        public IntPtr dwExtraInfo;
    }

    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public int mouseData;
        public int dwFlags;
        public int time;
        public IntPtr dwExtraInfo;
    }

    public struct INPUT
    {
        public int type;
        public MOUSEINPUT mi;
        public KEYBDINPUT ki;
    }

    public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    private static ModelWindow W(IntPtr h) => DesktopModel.FromHandle(h);
    private static IntPtr H(ModelWindow w) => w == null ? IntPtr.Zero : w.Handle;

    public static IntPtr WindowFromPhysicalPoint(int x, int y) => H(DesktopModel.WindowAt(new Point(x, y)));

    /// <summary>1 GA_PARENT, 2 GA_ROOT, 3 GA_ROOTOWNER (no owned windows in the model: the root).</summary>
    public static IntPtr GetAncestor(IntPtr hWnd, int flags)
    {
        ModelWindow w = W(hWnd);
        if (w == null) return IntPtr.Zero;
        if (flags == 1) return w.Parent != null ? w.Parent.Handle : DesktopModel.DesktopHandle;
        return H(DesktopModel.Root(w));
    }

    public static IntPtr GetParent(IntPtr hWnd) => H(W(hWnd)?.Parent);
    public static IntPtr GetDesktopWindow() => DesktopModel.DesktopHandle;

    /// <summary>The top of the z-order (ZOrder puts the foreground window there).</summary>
    public static IntPtr GetForegroundWindow() => H(DesktopModel.ZOrder().LastOrDefault(DesktopModel.IsVisible));

    /// <summary>
    /// Only the desktop model's foreground changes here, and the call never refuses, unlike user32,
    /// which can deny a process the foreground.
    /// </summary>
    public static bool SetForegroundWindow(IntPtr hWnd)
    {
        ModelWindow w = DesktopModel.Root(W(hWnd));
        if (w == null) return false;
        lock (DesktopModel.Lock)
        {
            DesktopModel.Foreground = w;
            if (DesktopModel.Root(DesktopModel.FocusWindow) != w)
                DesktopModel.SetFocus(w, null);
        }
        DesktopModel.Log("foreground " + DesktopModel.Describe(w, null));
        DesktopModel.RaiseChanged();
        return true;
    }

    public static bool GetWindowRect(IntPtr hWnd, ref RECT rect)
    {
        Rectangle r;
        if (hWnd == DesktopModel.DesktopHandle) r = new Rectangle(0, 0, GetSystemMetrics(0), GetSystemMetrics(1));
        else if (W(hWnd) != null) r = W(hWnd).Rect;
        else return false;
        rect.left = r.Left; rect.top = r.Top; rect.right = r.Right; rect.bottom = r.Bottom;
        return true;
    }

    public static int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount)
    {
        string c = hWnd == DesktopModel.DesktopHandle ? "#32769" : W(hWnd)?.Class;
        if (c == null) return 0;
        if (c.Length >= maxCount) c = c.Substring(0, maxCount - 1);
        className.Clear().Append(c);
        return c.Length;
    }

    /// <summary>The thread id: a stable one per top-level window; the process id: the process the window's App names
    /// (0 while none runs), else this process.</summary>
    public static int GetWindowThreadProcessId(IntPtr hWnd, out int processId)
    {
        processId = Process.GetCurrentProcess().Id;
        ModelWindow root = DesktopModel.Root(W(hWnd));
        if (root == null) return hWnd == DesktopModel.DesktopHandle ? 0x900 : 0;
        if (root.App != null) processId = DesktopModel.AppProcessId(root);
        return ThreadOf(root);
    }

    private static int ThreadOf(ModelWindow root) => 0x1000 + 4 * DesktopModel.TopLevel.IndexOf(root);

    /// <summary>
    /// cbSize is not checked here, unlike user32, which fails when it is not the size of the
    /// structure.
    /// </summary>
    public static bool GetGUIThreadInfo(int threadId, ref GUITHREADINFO info)
    {
        ModelWindow f = DesktopModel.FocusWindow;
        info.hwndFocus = f != null && (threadId == 0 || ThreadOf(DesktopModel.Root(f)) == threadId) ? f.Handle : IntPtr.Zero;
        return true;
    }

    /// <summary>All descendants, depth first (each window before its children), as Win32 does.</summary>
    public static bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc callback, IntPtr lParam)
    {
        ModelWindow w = W(hWndParent);
        if (w == null) return false;
        Walk(w, callback, lParam);
        return true;
    }

    private static bool Walk(ModelWindow w, EnumWindowsProc callback, IntPtr lParam)
    {
        foreach (ModelWindow c in w.Children.ToList())
            if (!callback(c.Handle, lParam) || !Walk(c, callback, lParam)) return false;
        return true;
    }

    /// <summary>Top-level windows, top of the z-order first.</summary>
    public static bool EnumDesktopWindows(IntPtr hDesktop, EnumWindowsProc callback, IntPtr lParam)
    {
        var z = DesktopModel.ZOrder();
        for (int i = z.Count - 1; i >= 0; i--)
            if (!callback(z[i].Handle, lParam)) break;
        return true;
    }

    public static bool IsWindowVisible(IntPtr hWnd) => hWnd == DesktopModel.DesktopHandle || W(hWnd) != null && DesktopModel.IsVisible(W(hWnd));

    public static int GetWindowLong(IntPtr hWnd, int index)
    {
        ModelWindow w = W(hWnd);
        return w == null ? 0 : index == GWL_STYLE ? w.Style : index == GWL_EXSTYLE ? w.ExStyle : 0;
    }

    public static int GetDlgCtrlID(IntPtr hWnd) => W(hWnd)?.CtrlId ?? 0;

    // ---- US keyboard layout ----
    private const string Shifted = ")!@#$%^&*(";
    private const string Oem = ";=,-./`[\\]'", OemShifted = ":+<_>?~{|}\"";
    private static readonly int[] OemVk = { 0xBA, 0xBB, 0xBC, 0xBD, 0xBE, 0xBF, 0xC0, 0xDB, 0xDC, 0xDD, 0xDE };

    /// <summary>Virtual key in the low byte, shift state (1 Shift) in the high byte, -1 when no key types it.</summary>
    public static short VkKeyScan(char ch)
    {
        if (ch >= 'a' && ch <= 'z') return (short)(ch - 32);
        if (ch >= 'A' && ch <= 'Z') return (short)(0x100 | ch);
        if (ch >= '0' && ch <= '9') return (short)ch;
        if (Shifted.IndexOf(ch) >= 0) return (short)(0x100 | ('0' + Shifted.IndexOf(ch)));
        if (Oem.IndexOf(ch) >= 0) return (short)OemVk[Oem.IndexOf(ch)];
        if (OemShifted.IndexOf(ch) >= 0) return (short)(0x100 | OemVk[OemShifted.IndexOf(ch)]);
        switch (ch)
        {
            case ' ': return 0x20;
            case '\r': case '\n': return 0x0D;
            case '\t': return 0x09;
            case '\b': return 0x08;
            case (char)27: return 0x1B;
        }
        return -1;
    }

    /// <summary>The character a virtual key types with the given shift state, or '\0'.</summary>
    private static char CharOf(int vk, bool shift)
    {
        if (vk >= 0x41 && vk <= 0x5A) return (char)(shift ^ _capsLock ? vk : vk + 32);
        if (vk >= 0x30 && vk <= 0x39) return shift ? Shifted[vk - 0x30] : (char)vk;
        int i = Array.IndexOf(OemVk, vk);
        if (i >= 0) return shift ? OemShifted[i] : Oem[i];
        switch (vk)
        {
            case 0x20: return ' ';
            case 0x0D: return '\r';
            case 0x09: return '\t';
            case 0x08: return '\b';
        }
        return '\0';
    }

    // Set 1 scan codes of the US layout: the keys of each row from its first code; then single keys as "vk:scan".
    private static readonly int[] ScanCodes = new int[256];

    static User32()
    {
        string[] rows = { "1234567890", "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM" };
        int[] first = { 0x02, 0x10, 0x1E, 0x2C };
        for (int i = 0; i < rows.Length; i++)
            for (int j = 0; j < rows[i].Length; j++)
                ScanCodes[rows[i][j]] = first[i] + j;
        foreach (string pair in ("08:0E 09:0F 0D:1C 10:2A 11:1D 12:38 14:3A 1B:01 20:39 25:4B 26:48 27:4D 28:50 2E:53 24:47 23:4F " +
                                 "5B:5B BA:27 BB:0D BC:33 BD:0C BE:34 BF:35 C0:29 DB:1A DC:2B DD:1B DE:28").Split(' '))
            ScanCodes[Convert.ToInt32(pair.Substring(0, 2), 16)] = Convert.ToInt32(pair.Substring(3), 16);
    }

    /// <summary>uMapType 0 (the only one called): virtual key to scan code.</summary>
    public static uint MapVirtualKey(int uCode, int uMapType) => uMapType == 0 && uCode >= 0 && uCode < 256 ? (uint)ScanCodes[uCode] : 0;

    // ---- input applied to the model ----
    private static readonly bool[] _keyDown = new bool[256];
    private static bool _capsLock;
    private static int _pressedButtons;   // MOUSEEVENTF_*DOWN bits of the buttons held
    private static bool ShiftDown => _keyDown[VK_SHIFT] || _keyDown[0xA0] || _keyDown[0xA1];   // either Shift

    /// <summary>High bit: the key is down; bit 0: toggled (Caps Lock on).</summary>
    public static short GetKeyState(int nVirtKey)
    {
        int s = nVirtKey >= 0 && nVirtKey < 256 && _keyDown[nVirtKey] ? 0x8000 : 0;
        if (nVirtKey == VK_CAPITAL && _capsLock) s |= 1;
        return (short)s;
    }

    /// <summary>
    /// Always returns true and links nothing, unlike user32, which joins the two threads' input
    /// state.
    /// </summary>
    public static bool AttachThreadInput(IntPtr idAttach, IntPtr idAttachTo, int fAttach) => true;

    public static bool SetCursorPos(int x, int y)
    {
        DesktopModel.Cursor = new Point(x, y);
        DesktopModel.Log($"cursor {x},{y}");
        return true;
    }

    public static bool GetCursorPos(out POINT pt)
    {
        pt = new POINT(DesktopModel.Cursor.X, DesktopModel.Cursor.Y);
        return true;
    }

    /// <summary>
    /// Every index other than 0 and 1 gives 0 here, unlike user32, which answers many more metrics.
    /// </summary>
    public static int GetSystemMetrics(int index)
    {
        if (index == 0) return Screen.Value.Width;
        if (index == 1) return Screen.Value.Height;
        return 0;
    }

    private static readonly Lazy<Size> Screen = new Lazy<Size>(() =>
        Environment.GetEnvironmentVariable("DISPLAY") != null ? System.Windows.Forms.Screen.PrimaryScreen.Bounds.Size : new Size(1280, 1024));

    /// <summary>
    /// cbSize is ignored here, unlike user32, which fails when it is not the size of INPUT.
    /// </summary>
    public static uint SendInput(uint nInputs, INPUT[] inputs, int cbSize)
    {
        for (int i = 0; i < nInputs; i++)
        {
            if (inputs[i].type == INPUT_MOUSE)
                Mouse(inputs[i].mi.dwFlags, inputs[i].mi.dx, inputs[i].mi.dy, "SendInput");
            else if (inputs[i].type == INPUT_KEYBOARD)
                Key(inputs[i].ki.wVk & 0xFFFF, inputs[i].ki.wScan & 0xFFFF, inputs[i].ki.dwFlags, "SendInput");
        }
        return nInputs;
    }

    /// <summary>
    /// dwData is ignored, so wheel input has no effect here, unlike user32.
    /// </summary>
    public static void mouse_event(int dwFlags, int dx, int dy, int dwData, int dwExtraInfo) => Mouse(dwFlags, dx, dy, "mouse_event");

    public static void keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo) => Key(bVk, bScan, dwFlags, "keybd_event");

    private static void Mouse(int flags, int dx, int dy, string via)
    {
        Point p = DesktopModel.Cursor;
        if ((flags & MOUSEEVENTF_MOVE) != 0)
        {
            if ((flags & MOUSEEVENTF_ABSOLUTE) != 0)
                p = new Point((int)(dx * (GetSystemMetrics(0) - 1) / 65535.0 + 0.5), (int)(dy * (GetSystemMetrics(1) - 1) / 65535.0 + 0.5));
            else
                p.Offset(dx, dy);
            DesktopModel.Cursor = p;
            DesktopModel.Log($"{via} mouse move {p.X},{p.Y}");
        }
        string[] names = { "left", "right", "middle" };
        for (int b = 0; b < 3; b++)
        {
            int down = MOUSEEVENTF_LEFTDOWN << (2 * b), up = down << 1;
            if ((flags & down) != 0)
            {
                _pressedButtons |= down;
                DesktopModel.Log($"{via} mouse {names[b]} down {p.X},{p.Y}");
            }
            if ((flags & up) != 0)
            {
                DesktopModel.Log($"{via} mouse {names[b]} up {p.X},{p.Y}");
                if ((_pressedButtons & down) != 0)
                    Click(DesktopModel.WindowAt(p), p, b == 0);
                _pressedButtons &= ~down;
            }
        }
    }

    /// <summary>A click at screen point p on window w: focuses the window (and the element under p) and, for the
    /// left button, presses it.</summary>
    private static void Click(ModelWindow w, Point p, bool press)
    {
        if (w == null) return;
        ModelElement e = DesktopModel.ElementAt(w, p);
        DesktopModel.SetFocus(w, e);
        if (press) DesktopModel.Press(w, e, p);
        DesktopModel.RaiseChanged();
    }

    private static void Key(int vk, int scan, int flags, string via)
    {
        bool up = (flags & KEYEVENTF_KEYUP) != 0;
        if ((flags & KEYEVENTF_UNICODE) != 0)
        {
            DesktopModel.Log($"{via} unicode U+{scan:X4} {(up ? "up" : "down")}");
            if (!up) TypeFocused((char)scan);
            return;
        }
        vk &= 0xFF;
        DesktopModel.Log($"{via} key 0x{vk:X2} {(up ? "up" : "down")}");
        if (!up && vk == VK_CAPITAL && !_keyDown[vk]) _capsLock = !_capsLock;
        bool wasDown = _keyDown[vk];
        _keyDown[vk] = !up;
        if (up) return;
        if (vk >= 0x23 && vk <= 0x2E)
        {
            DesktopModel.EditKey(vk, ShiftDown);
            DesktopModel.RaiseChanged();
            return;
        }
        char c = CharOf(vk, ShiftDown);
        if (c != '\0' && !_keyDown[VK_CONTROL] && !_keyDown[VK_MENU])
            TypeFocused(c);
    }

    private static void TypeFocused(char c)
    {
        if (DesktopModel.FocusWindow == null) return;
        DesktopModel.Type(DesktopModel.FocusWindow, DesktopModel.FocusElement, c);
        DesktopModel.RaiseChanged();
    }

    /// <summary>Mouse messages (lParam: x | y &lt;&lt; 16, client coordinates of hWnd: DesktopModel.ClientRect), WM_KEYDOWN/UP (wParam: virtual key), WM_CHAR and WM_IME_CHAR (wParam: the character), applied to hWnd.</summary>
    public static bool PostMessage(IntPtr hWnd, int msg, int wParam, int lParam)
    {
        ModelWindow w = W(hWnd);
        if (w == null) return false;
        Rectangle client = DesktopModel.ClientRect(w);
        Point p = new Point(client.X + (short)(lParam & 0xFFFF), client.Y + (short)(lParam >> 16));
        DesktopModel.Log($"PostMessage 0x{msg:X4} wParam 0x{wParam:X} lParam 0x{lParam:X} to {DesktopModel.Describe(w, null)}");
        ModelElement focus = DesktopModel.FocusElement != null && DesktopModel.FocusElement.Window == w ? DesktopModel.FocusElement : null;
        switch (msg)
        {
            case WM_LBUTTONUP:
            case WM_RBUTTONUP:
            case WM_MBUTTONUP:
                Click(w, p, msg == WM_LBUTTONUP);
                break;
            case WM_KEYDOWN:
                char c = CharOf(wParam & 0xFF, ShiftDown);
                if (c != '\0') DesktopModel.Type(w, focus, c);
                else if (w == DesktopModel.FocusWindow) DesktopModel.EditKey(wParam & 0xFF, ShiftDown);
                DesktopModel.RaiseChanged();
                break;
            case 0x0102:   // WM_CHAR
            case 0x0286:   // WM_IME_CHAR
                DesktopModel.Type(w, focus, (char)wParam);
                DesktopModel.RaiseChanged();
                break;
        }
        return true;
    }

    /// <summary>Makes a screen point relative to hWnd's client area (DesktopModel.ClientRect).</summary>
    public static bool ScreenToClient(IntPtr hWnd, ref POINT pt)
    {
        ModelWindow w = W(hWnd);
        if (w == null) return false;
        Rectangle client = DesktopModel.ClientRect(w);
        pt.x -= client.X;
        pt.y -= client.Y;
        return true;
    }

    public static IntPtr GetWindowDC(IntPtr hWnd) => GDI32.WindowDC(hWnd);
    public static int ReleaseDC(IntPtr hWnd, IntPtr hDC) => GDI32.DeleteDC(hDC) ? 1 : 0;
}
