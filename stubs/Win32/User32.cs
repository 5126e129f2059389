// Stand-in for user32.dll: the members the project calls, working on the desktop model (DesktopModel.cs).
using System;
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
        public bool Contains(int x, int y) => throw new NotImplementedException();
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

    public static IntPtr WindowFromPhysicalPoint(int x, int y) => throw new NotImplementedException();
    public static IntPtr GetAncestor(IntPtr hWnd, int flags) => throw new NotImplementedException();
    public static IntPtr GetParent(IntPtr hWnd) => throw new NotImplementedException();
    public static IntPtr GetDesktopWindow() => throw new NotImplementedException();
    public static IntPtr GetForegroundWindow() => throw new NotImplementedException();
    public static bool SetForegroundWindow(IntPtr hWnd) => throw new NotImplementedException();
    public static bool GetWindowRect(IntPtr hWnd, ref RECT rect) => throw new NotImplementedException();
    public static int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount) => throw new NotImplementedException();
    public static int GetWindowThreadProcessId(IntPtr hWnd, out int processId) => throw new NotImplementedException();
    public static bool GetGUIThreadInfo(int threadId, ref GUITHREADINFO info) => throw new NotImplementedException();
    public static bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc callback, IntPtr lParam) => throw new NotImplementedException();
    public static bool EnumDesktopWindows(IntPtr hDesktop, EnumWindowsProc callback, IntPtr lParam) => throw new NotImplementedException();
    public static bool IsWindowVisible(IntPtr hWnd) => throw new NotImplementedException();
    public static int GetWindowLong(IntPtr hWnd, int index) => throw new NotImplementedException();
    public static int GetDlgCtrlID(IntPtr hWnd) => throw new NotImplementedException();
    public static uint MapVirtualKey(int uCode, int uMapType) => throw new NotImplementedException();
    public static bool PostMessage(IntPtr hWnd, int msg, int wParam, int lParam) => throw new NotImplementedException();
    public static bool SetCursorPos(int x, int y) => throw new NotImplementedException();
    public static bool GetCursorPos(out POINT pt) => throw new NotImplementedException();
    public static uint SendInput(uint nInputs, INPUT[] inputs, int cbSize) => throw new NotImplementedException();
    public static int GetSystemMetrics(int index) => throw new NotImplementedException();
    public static void mouse_event(int dwFlags, int dx, int dy, int dwData, int dwExtraInfo) => throw new NotImplementedException();
    public static void keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo) => throw new NotImplementedException();
    public static short VkKeyScan(char ch) => throw new NotImplementedException();
    public static short GetKeyState(int nVirtKey) => throw new NotImplementedException();
    public static bool AttachThreadInput(IntPtr idAttach, IntPtr idAttachTo, int fAttach) => throw new NotImplementedException();
    public static IntPtr GetWindowDC(IntPtr hWnd) => throw new NotImplementedException();
    public static int ReleaseDC(IntPtr hWnd, IntPtr hDC) => throw new NotImplementedException();
}
