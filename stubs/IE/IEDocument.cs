// Stand-in for Internet Explorer's document object (mshtml's IHTMLDocument2, reached from an
// "Internet Explorer_Server" window): the page that the model window names under its "page" key (a
// path under stubs/ beside the program), parsed with HtmlAgilityPack. No renderer is rebuilt, so an
// element's screen rect (getBoundingClientRect plus the window's place) is read from its
// data-rect="left,top,width,height" attribute, and elementFromPoint works on those rects.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using HtmlAgilityPack;

public static class IEDocument
{
    /// <summary>The attribute of the stand-in page that holds an element's screen rect.</summary>
    public const string RectAttribute = "data-rect";

    static readonly Dictionary<IntPtr, HtmlDocument> _docs = new Dictionary<IntPtr, HtmlDocument>();

    static IEDocument()
    {
        // By default HtmlAgilityPack takes <option> for an empty element and leaves its text beside it.
        HtmlNode.ElementsFlags.Remove("option");
    }

    static string PagePath(IntPtr hWnd) =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", (string)DesktopModel.FromHandle(hWnd).Source["page"]);

    /// <summary>The document shown in the window, or null when the window shows no page.</summary>
    public static HtmlDocument FromWindow(IntPtr hWnd)
    {
        lock (_docs)
        {
            HtmlDocument doc;
            if (!_docs.TryGetValue(hWnd, out doc) && DesktopModel.FromHandle(hWnd)?.Source?["page"] != null)
            {
                doc = new HtmlDocument();
                doc.Load(PagePath(hWnd));
                _docs[hWnd] = doc;
            }
            return doc;
        }
    }

    /// <summary>The document's location.</summary>
    public static string Url(IntPtr hWnd) => new Uri(PagePath(hWnd)).AbsoluteUri;

    /// <summary>The element's screen rect; empty for an element that is not laid out.</summary>
    public static Rectangle GetRect(HtmlNode element)
    {
        string[] v = element.GetAttributeValue(RectAttribute, "").Split(',');
        return v.Length == 4 ? new Rectangle(int.Parse(v[0]), int.Parse(v[1]), int.Parse(v[2]), int.Parse(v[3])) : Rectangle.Empty;
    }

    /// <summary>The deepest element at screen point (x, y); a later sibling lies over an earlier one.</summary>
    public static HtmlNode ElementFromPoint(IntPtr hWnd, int x, int y)
    {
        HtmlNode hit = FromWindow(hWnd)?.DocumentNode.Element("html");
        if (hit == null || !GetRect(hit).Contains(x, y))
            return null;
        HtmlNode child;
        while ((child = hit.ChildNodes.LastOrDefault(c => c.NodeType == HtmlNodeType.Element && GetRect(c).Contains(x, y))) != null)
            hit = child;
        return hit;
    }
}
