using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace UIRobotCore
{
    /// <summary>A piece of text a window draws, with its screen rect.</summary>
    class StringWithLocation
    {
        public string str;
        public Rectangle loc;
    }

    /// <summary>Reads the text a window draws inside a rect, line by line.</summary>
    class GetWordObject
    {
        private static readonly GetWordObject _instance = new GetWordObject();

        public static GetWordObject Instance => _instance;

        /// <summary>
        /// x and y are relative to the window hWnd; the answer holds one array of pieces per line,
        /// each piece with its screen rect.
        /// </summary>
        public List<StringWithLocation[]> GetRectStringLocationRemote(IntPtr hWnd, int x, int y, int w, int h)
        {
            User32.RECT wr = new User32.RECT();
            User32.GetWindowRect(hWnd, ref wr);
            return DesktopText.LinesInRect(hWnd, new Rectangle(wr.left + x, wr.top + y, w, h))
                .Select(line => line.Select(p => new StringWithLocation { str = p.text, loc = p.rect }).ToArray())
                .ToList();
        }
    }
}
