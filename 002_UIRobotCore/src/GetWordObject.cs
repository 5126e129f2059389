using System;
using System.Collections.Generic;

namespace UIRobotCore
{
    /// <summary>A piece of text a window draws, with its screen rect.</summary>
    class StringWithLocation
    {
        public string str;
        public System.Drawing.Rectangle loc;
    }

    /// <summary>Reads the text a window draws inside a rect, line by line.</summary>
    class GetWordObject
    {
        public static GetWordObject Instance => throw new NotImplementedException();
        public List<StringWithLocation[]> GetRectStringLocationRemote(IntPtr hWnd, int x, int y, int w, int h) => throw new NotImplementedException();
    }
}
