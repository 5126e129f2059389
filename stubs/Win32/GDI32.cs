// Stand-in for gdi32.dll: device contexts and bitmaps that copy real screen pixels.
// A window DC and a memory DC are handles of this table; a bitmap handle is the native (libgdiplus) image of a
// managed Bitmap kept here, so Image.FromHbitmap copies its pixels. A DC this table does not know is a
// System.Drawing HDC (Graphics.GetHdc): as a source it is the screen, as a target Graphics.FromHdc draws on it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;

public static class GDI32
{
    private class DC
    {
        public Point Origin;     // screen point of the DC's (0,0) for a window DC
        public IntPtr Bitmap;    // selected bitmap of a memory DC (Zero: a window DC, or none selected yet)
    }

    private static readonly Dictionary<IntPtr, DC> _dcs = new Dictionary<IntPtr, DC>();
    private static readonly Dictionary<IntPtr, Bitmap> _bitmaps = new Dictionary<IntPtr, Bitmap>();
    private static int _next = 0x7000010;

    private static IntPtr NewDC(Point origin)
    {
        lock (_dcs)
        {
            IntPtr h = new IntPtr(_next += 0x10);
            _dcs[h] = new DC { Origin = origin };
            return h;
        }
    }

    internal static IntPtr WindowDC(IntPtr hWnd) => NewDC(DesktopModel.FromHandle(hWnd)?.Rect.Location ?? Point.Empty);

    public static IntPtr CreateCompatibleDC(IntPtr hdc) => NewDC(Point.Empty);

    private static readonly FieldInfo NativeImage = typeof(Image).GetField("nativeObject", BindingFlags.NonPublic | BindingFlags.Instance);

    public static IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height)
    {
        Bitmap b = new Bitmap(width, height);
        IntPtr h = (IntPtr)NativeImage.GetValue(b);
        lock (_dcs) _bitmaps[h] = b;
        return h;
    }

    public static IntPtr SelectObject(IntPtr hdc, IntPtr hObject)
    {
        lock (_dcs)
        {
            DC dc;
            if (!_dcs.TryGetValue(hdc, out dc) || !_bitmaps.ContainsKey(hObject)) return IntPtr.Zero;
            IntPtr old = dc.Bitmap;
            dc.Bitmap = hObject;
            return old;
        }
    }

    public static bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int width, int height, IntPtr hdcSrc, int xSrc, int ySrc, int rop)
    {
        DC src, dest;
        Bitmap srcBmp = null, destBmp = null;
        lock (_dcs)
        {
            _dcs.TryGetValue(hdcSrc, out src);
            _dcs.TryGetValue(hdcDest, out dest);
            if (src != null && src.Bitmap != IntPtr.Zero) srcBmp = _bitmaps[src.Bitmap];
            if (dest != null && dest.Bitmap != IntPtr.Zero) destBmp = _bitmaps[dest.Bitmap];
            if (dest != null && destBmp == null) return false;   // drawing on a window is not done
        }
        using (Graphics g = destBmp != null ? Graphics.FromImage(destBmp) : Graphics.FromHdc(hdcDest))
        {
            if (srcBmp != null)
                g.DrawImage(srcBmp, new Rectangle(xDest, yDest, width, height), new Rectangle(xSrc, ySrc, width, height), GraphicsUnit.Pixel);
            else
            {
                Point o = src?.Origin ?? Point.Empty;
                DesktopView.WaitShown();
                g.CopyFromScreen(o.X + xSrc, o.Y + ySrc, xDest, yDest, new Size(width, height));
            }
        }
        return true;
    }

    public static bool DeleteDC(IntPtr hdc)
    {
        lock (_dcs) return _dcs.Remove(hdc);
    }

    public static bool DeleteObject(IntPtr hObject)
    {
        Bitmap b;
        lock (_dcs)
        {
            if (!_bitmaps.TryGetValue(hObject, out b)) return false;
            _bitmaps.Remove(hObject);
        }
        b.Dispose();
        return true;
    }
}
