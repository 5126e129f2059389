// Stand-in for the CV engine (the AI detector of UI elements in screen images) that CVPorts wraps:
// it finds the boxes of uniform colour in a BGRA image (connected regions that differ from their
// surroundings), guesses each one's type from its shape, keeps the elements it found in the cache
// folder it is given, and matches a recorded target to the detected box of its type nearest to the
// target's recorded place.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

public class CVElement
{
    public string Type;
    public Rectangle Rect;   // image coordinates
}

public static class CVEngine
{
    public const string Version = "cv-standin 1.0";
    public const int OK = 0, NoElement = 1, NotFound = 2, BadTarget = 3;

    private const int MinSide = 10;             // smaller regions are strokes of text, not elements
    private const int Edge = 2;                 // a region this near the image's edge is the window's own
    private const double MinSizeMatch = 0.8;    // a match has nearly the recorded size

    public static string CacheFolder { get; private set; }

    public static void InitCache(string folder)
    {
        Directory.CreateDirectory(folder);
        CacheFolder = folder;
    }

    public static string ErrorString(int code)
    {
        switch (code)
        {
            case OK: return "";
            case NoElement: return "cv,NoElementDetected";
            case NotFound: return "cv,TargetNotFound";
            case BadTarget: return "cv,TargetInvalid";
            default: return "cv,Error" + code;
        }
    }

    /// <summary>
    /// The elements in an image of width x height BGRA pixels (rows unpadded); taken from the cache
    /// when that image was seen before, unless refresh.
    /// </summary>
    public static List<CVElement> Detect(byte[] bgra, int width, int height, bool refresh)
    {
        string cacheFile = null;
        if (CacheFolder != null)
        {
            using (var sha = SHA1.Create())
                cacheFile = Path.Combine(CacheFolder, $"{width}x{height}-" +
                    BitConverter.ToString(sha.ComputeHash(bgra, 0, width * height * 4)).Replace("-", "") + ".elements");
            if (!refresh && File.Exists(cacheFile))
                return File.ReadAllLines(cacheFile).Select(line =>
                {
                    var f = line.Split(' ');
                    return new CVElement { Type = f[0], Rect = new Rectangle(int.Parse(f[1]), int.Parse(f[2]), int.Parse(f[3]), int.Parse(f[4])) };
                }).ToList();
        }
        var boxes = FindBoxes(bgra, width, height);
        var found = boxes.Select(r => new CVElement { Rect = r, Type = Guess(r, boxes.Where(o => o != r && r.Contains(o)).ToList()) })
                         .OrderBy(e => e.Rect.Top).ThenBy(e => e.Rect.Left).ToList();
        // The box of a check box and the button of a combo box are parts of those, not elements.
        found.RemoveAll(e => found.Any(o => o != e && (o.Type == "checkbox" || o.Type == "combobox") && o.Rect.Contains(e.Rect)));
        if (cacheFile != null)
            File.WriteAllLines(cacheFile, found.Select(e => $"{e.Type} {e.Rect.X} {e.Rect.Y} {e.Rect.Width} {e.Rect.Height}"));
        return found;
    }

    /// <summary>
    /// The detected box of the target's type nearest to its recorded place; with an anchor, that place
    /// moves as far as the anchor (found the same way) moved from its recorded place.
    /// </summary>
    public static int Locate(List<CVElement> found, string type, Rectangle place, string anchorType, Rectangle anchorPlace,
        out Rectangle rect, out double score)
    {
        rect = Rectangle.Empty;
        score = 0;
        if (string.IsNullOrEmpty(type))
            return BadTarget;
        if (found.Count == 0)
            return NoElement;
        if (anchorType != null)
        {
            var anchor = Nearest(found, anchorType, anchorPlace, out _);
            if (anchor == null)
                return NotFound;
            place.Offset(anchor.Rect.X - anchorPlace.X, anchor.Rect.Y - anchorPlace.Y);
        }
        var hit = Nearest(found, type, place, out score);
        if (hit == null)
            return NotFound;
        rect = hit.Rect;
        return OK;
    }

    private static CVElement Nearest(List<CVElement> found, string type, Rectangle place, out double score)
    {
        CVElement best = null;
        double bestDist = double.MaxValue;
        score = 0;
        foreach (var e in found.Where(e => e.Type == type))
        {
            double size = Ratio(e.Rect.Width, place.Width) * Ratio(e.Rect.Height, place.Height);
            double dist = Math.Sqrt(Math.Pow(e.Rect.X - place.X, 2) + Math.Pow(e.Rect.Y - place.Y, 2));
            if (size >= MinSizeMatch && dist < bestDist)
            {
                best = e;
                bestDist = dist;
                score = size / (1 + dist / 100);
            }
        }
        return best;
    }

    private static double Ratio(int a, int b) => a <= 0 || b <= 0 ? 0 : (double)Math.Min(a, b) / Math.Max(a, b);

    /// <summary>Bounding rects of the connected one-colour regions that are box-shaped and keep off the image's edge.</summary>
    private static List<Rectangle> FindBoxes(byte[] bgra, int width, int height)
    {
        int n = width * height, id = 0;
        var label = new int[n];
        var stack = new int[n];
        var boxes = new List<Rectangle>();
        for (int start = 0; start < n; start++)
        {
            if (label[start] != 0)
                continue;
            int colour = Colour(bgra, start), top = 0;
            int l = width, t = height, r = -1, b = -1;
            label[start] = ++id;
            stack[top++] = start;
            while (top > 0)
            {
                int p = stack[--top], x = p % width, y = p / width;
                l = Math.Min(l, x); r = Math.Max(r, x); t = Math.Min(t, y); b = Math.Max(b, y);
                if (x > 0) Visit(p - 1);
                if (x < width - 1) Visit(p + 1);
                if (y > 0) Visit(p - width);
                if (y < height - 1) Visit(p + width);
            }
            void Visit(int q)
            {
                if (label[q] == 0 && Colour(bgra, q) == colour)
                {
                    label[q] = id;
                    stack[top++] = q;
                }
            }
            int w = r - l + 1, h = b - t + 1;
            if (l <= Edge || t <= Edge || r >= width - 1 - Edge || b >= height - 1 - Edge || w < MinSide || h < MinSide)
                continue;
            // Box-shaped: the region runs along each side of its bounding rect (a frame or a fill).
            if (Covers(label, id, l, t, 1, width, w) && Covers(label, id, l, b, 1, width, w) &&
                Covers(label, id, l, t, width, width, h) && Covers(label, id, r, t, width, width, h))
                boxes.Add(new Rectangle(l, t, w, h));
        }
        // A frame and its fill are one element: keep the outer box of two that nearly coincide.
        var kept = new List<Rectangle>();
        foreach (var box in boxes.OrderByDescending(o => o.Width * o.Height))
        {
            if (!kept.Any(k => k.Contains(box) && box.Left - k.Left <= 3 && box.Top - k.Top <= 3 &&
                               k.Right - box.Right <= 3 && k.Bottom - box.Bottom <= 3))
                kept.Add(box);
        }
        return kept;
    }

    private static int Colour(byte[] bgra, int i) => bgra[i * 4] | bgra[i * 4 + 1] << 8 | bgra[i * 4 + 2] << 16;

    private static bool Covers(int[] label, int id, int x, int y, int step, int width, int length)
    {
        int count = 0;
        for (int i = 0, p = x + y * width; i < length; i++, p += step)
            if (label[p] == id)
                count++;
        return count >= length * 0.8;
    }

    /// <summary>The element type a box's shape suggests, from its size and the boxes inside it.</summary>
    private static string Guess(Rectangle r, List<Rectangle> inner)
    {
        if (r.Width <= 24 && Math.Abs(r.Width - r.Height) <= 4)
            return "checkbox";
        // A one-line box with a small square in it: a check box (square on the left) or a combo box (on the right).
        var mark = inner.FirstOrDefault(o => o.Width <= 24 && Math.Abs(o.Width - o.Height) <= 4);
        if (!mark.IsEmpty && r.Height <= 40)
            return mark.Left - r.Left < r.Right - mark.Right ? "checkbox" : "combobox";
        int columns = Spread(inner.Select(o => o.Left)), rows = Spread(inner.Select(o => o.Top));
        if (columns >= 2 && rows >= 2)
            return "table";
        if (rows >= 2)
            return "list";
        if (columns >= 2)
            return "row";
        if (r.Height > 40)
            return "text";
        return r.Width <= 4 * r.Height ? "button" : "edit";
    }

    /// <summary>How many groups the values form, values within 4 of each other being one group.</summary>
    private static int Spread(IEnumerable<int> values)
    {
        int groups = 0, last = 0;
        foreach (int v in values.OrderBy(v => v))
        {
            if (groups == 0 || v - last > 4)
                groups++;
            last = v;
        }
        return groups;
    }
}
