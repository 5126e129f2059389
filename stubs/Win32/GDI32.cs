// Stand-in for gdi32.dll: device contexts and bitmaps that copy real screen pixels.
using System;

public static class GDI32
{
    public static bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int width, int height, IntPtr hdcSrc, int xSrc, int ySrc, int rop) => throw new NotImplementedException();
    public static IntPtr CreateCompatibleDC(IntPtr hdc) => throw new NotImplementedException();
    public static IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height) => throw new NotImplementedException();
    public static IntPtr SelectObject(IntPtr hdc, IntPtr hObject) => throw new NotImplementedException();
    public static bool DeleteDC(IntPtr hdc) => throw new NotImplementedException();
    public static bool DeleteObject(IntPtr hObject) => throw new NotImplementedException();
}
