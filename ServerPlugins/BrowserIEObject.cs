using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using HtmlAgilityPack;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    /// <summary>
    /// A record object over an Internet Explorer page's DOM: one element of the page that the
    /// "Internet Explorer_Server" window _currentHandle shows. Its selector is the window path ("wnd",
    /// as DesktopObject writes it) and the element's "html" part: tagName, attrMap (its attributes),
    /// index (its rank among the page's elements with that tag and those attributes), url, frames, css.
    /// </summary>
    class BrowserIEObject : RecordObject
    {
        private readonly IntPtr _currentHandle;
        private readonly IntPtr _mainWindowHandle;
        private readonly HtmlDocument _document;
        private readonly HtmlNode _element;
        private readonly int _X;
        private readonly int _Y;
        private readonly Rect _regionRect = System.Windows.Rect.Empty;

        /// <summary>
        /// The element under screen point (x, y), or the nearest ancestor holding the press point
        /// (iStartX, iStartY) of a drag; a drag of more than 3 pixels is kept as the selected region.
        /// </summary>
        public BrowserIEObject(int x, int y, int iStartX = 0, int iStartY = 0) : this(User32.WindowFromPhysicalPoint(x, y), "")
        {
            _X = x;
            _Y = y;
            _element = IEDocument.ElementFromPoint(_currentHandle, x, y) ?? _element;
            if (iStartX != 0 || iStartY != 0)
            {
                while (_element.ParentNode.NodeType == HtmlNodeType.Element && !IEDocument.GetRect(_element).Contains(iStartX, iStartY))
                    _element = _element.ParentNode;
                if (Math.Abs(x - iStartX) > 3 || Math.Abs(y - iStartY) > 3)
                    _regionRect = new Rect(new System.Windows.Point(Math.Min(x, iStartX), Math.Min(y, iStartY)), new System.Windows.Point(Math.Max(x, iStartX), Math.Max(y, iStartY)));
            }
        }

        /// <summary>The element at XPath custId in the window's page; "" gives the page's root element.</summary>
        public BrowserIEObject(IntPtr hWnd, string custId)
        {
            _currentHandle = hWnd;
            _mainWindowHandle = User32.GetAncestor(hWnd, 2);
            _document = IEDocument.FromWindow(hWnd);
            _element = string.IsNullOrEmpty(custId) ? _document.DocumentNode.Element("html") : _document.DocumentNode.SelectSingleNode(custId);
        }

        /// <summary>The element the selector's "html" part names; throws when there is none.</summary>
        public BrowserIEObject(IntPtr hWnd, JObject jSelector) : this(hWnd, "")
        {
            _element = FindElement(jSelector["html"]);
            if (_element == null)
                throw new Exception("Not found");
        }

        internal HtmlNode Element => _element;

        internal static IEnumerable<HtmlNode> ChildElements(HtmlNode node) => node.ChildNodes.Where(n => n.NodeType == HtmlNodeType.Element);

        /// <summary>The element's attributes but the stand-in page's rect.</summary>
        internal static JObject AttrMap(HtmlNode node)
        {
            JObject attrMap = new JObject();
            foreach (HtmlAttribute attr in node.Attributes.Where(a => a.Name != IEDocument.RectAttribute))
                attrMap[attr.Name] = attr.Value;
            return attrMap;
        }

        /// <summary>The nodes with the step's tagName and every attribute of its attrMap.</summary>
        internal static IEnumerable<HtmlNode> Find(IEnumerable<HtmlNode> nodes, JToken step)
        {
            string tagName = ((string)step["tagName"]).ToLowerInvariant();
            JObject attrMap = (JObject)step["attrMap"] ?? new JObject();
            return nodes.Where(n => n.Name == tagName && attrMap.Properties().All(p => n.GetAttributeValue(p.Name, null) == (string)p.Value));
        }

        /// <summary>The node's rank among the nodes that the step matches; -1 when it does not match it.</summary>
        internal static int IndexAmong(IEnumerable<HtmlNode> nodes, JToken step, HtmlNode node) => Find(nodes, step).ToList().IndexOf(node);

        /// <summary>The index-th element of the page that the "html" part's tagName and attrMap match.</summary>
        private HtmlNode FindElement(JToken html) => Find(_document.DocumentNode.Descendants(), html).ElementAtOrDefault((int)(html["index"] ?? 0));

        internal static string TextOf(HtmlNode node) => Regex.Replace(HtmlEntity.DeEntitize(node.InnerText), @"\s+", " ").Trim();

        public override bool Equals(object obj)
        {
            BrowserIEObject other = obj as BrowserIEObject;
            return other != null && other._currentHandle == _currentHandle && other._element == _element;
        }

        public override int GetHashCode() => _currentHandle.ToInt32() ^ _element.GetHashCode();

        public override JObject Selector
        {
            get
            {
                JObject html = new JObject();
                html["tagName"] = _element.Name;
                html["attrMap"] = AttrMap(_element);
                html["index"] = IndexAmong(_document.DocumentNode.Descendants(), html, _element);
                html["url"] = IEDocument.Url(_currentHandle);
                html["frames"] = new JArray();
                html["css"] = string.Join(" > ", _element.AncestorsAndSelf().Where(n => n.NodeType == HtmlNodeType.Element).Reverse()
                    .Select(n => n.ParentNode.NodeType == HtmlNodeType.Element ? n.Name + ":nth-child(" + (ChildElements(n.ParentNode).ToList().IndexOf(n) + 1) + ")" : n.Name));

                JObject jSelector = new DesktopObject(_currentHandle).Selector;
                jSelector["html"] = html;
                return jSelector;
            }
        }

        protected override JObject WindowSelector => new DesktopObject(_mainWindowHandle).Selector;

        /// <summary>The options of a select element.</summary>
        protected override JArray Items => new JArray(_element.Name == "select" ? _element.Descendants("option").Select(TextOf) : Enumerable.Empty<string>());

        protected override JObject Point
        {
            get
            {
                Rect rc = BoundingRectangleOfScreen;
                return new JObject { ["x"] = _X - (int)rc.Left, ["y"] = _Y - (int)rc.Top };
            }
        }

        /// <summary>The element at (0, 0), or a dragged region relative to the element.</summary>
        protected override JObject Rect
        {
            get
            {
                Rect rc = BoundingRectangleOfScreen;
                if (_regionRect != System.Windows.Rect.Empty)
                    return new JObject { ["x"] = (int)(_regionRect.Left - rc.Left), ["y"] = (int)(_regionRect.Top - rc.Top), ["width"] = (int)_regionRect.Width, ["height"] = (int)_regionRect.Height };
                return new JObject { ["x"] = 0, ["y"] = 0, ["width"] = (int)rc.Width, ["height"] = (int)rc.Height };
            }
        }

        protected override string Content => TextOf(_element);

        public override Rect BoundingRectangleOfScreen
        {
            get
            {
                System.Drawing.Rectangle r = IEDocument.GetRect(_element);
                return new Rect(r.X, r.Y, r.Width, r.Height);
            }
        }

        public override int X => _X;
        public override int Y => _Y;
        public override Rect SelectedRegion => _regionRect;

        public override string ApplicationPath
        {
            get
            {
                int pid;
                User32.GetWindowThreadProcessId(_mainWindowHandle, out pid);
                StringBuilder path = new StringBuilder();
                using (Process process = Process.GetProcessById(pid))
                    GetProcessFilePath(process.Handle, path);
                return path.ToString();
            }
        }

        public override Rect WindowRegion
        {
            get
            {
                User32.RECT r = new User32.RECT();
                User32.GetWindowRect(_mainWindowHandle, ref r);
                return new Rect(r.left, r.top, r.Width, r.Height);
            }
        }

        public override IntPtr WindowHandle => _mainWindowHandle;

        public override string NodeName => _element.Name + " " + ShortString(_element.Id != "" ? "#" + _element.Id : Content);

        public override string NodeType => "html";

        public override IntPtr NodeHandle => _currentHandle;

        public override List<RecordObject> Children =>
            ChildElements(_element).Select(n => (RecordObject)new BrowserIEObject(_currentHandle, n.XPath)).ToList();

        /// <summary>This element and its ancestors up to the page's root, then the windows from the page's up to the main window.</summary>
        public override List<RecordObject> Ancestors
        {
            get
            {
                List<RecordObject> ancestors = _element.AncestorsAndSelf().Where(n => n.NodeType == HtmlNodeType.Element)
                    .Select(n => (RecordObject)new BrowserIEObject(_currentHandle, n.XPath)).ToList();
                for (IntPtr hWnd = _currentHandle; hWnd != IntPtr.Zero && hWnd != User32.GetDesktopWindow(); hWnd = User32.GetParent(hWnd))
                {
                    ancestors.Add(new DesktopObject(hWnd));
                    if (hWnd == _mainWindowHandle)
                        break;
                }
                return ancestors;
            }
        }

        /// <summary>The tag name and attributes; with bGetAll also the element's text.</summary>
        public override JObject GetAttributeMap(bool bGetAll)
        {
            JObject attrs = new JObject { ["tagName"] = _element.Name };
            attrs.Merge(AttrMap(_element));
            if (bGetAll)
                attrs["innerText"] = Content;
            return attrs;
        }

        /// <summary>Writes into the "html" part the index that names this element among the elements its tagName and attrMap match; null when they don't match it.</summary>
        public override JObject RebuildSelector(JObject jSelector)
        {
            int index = IndexAmong(_document.DocumentNode.Descendants(), jSelector["html"], _element);
            if (index < 0)
                return null;
            jSelector["html"]["index"] = index;
            return jSelector;
        }

        public override bool Validate(JObject jSelector)
        {
            if (PluginManager.MatchWindow(jSelector) != _currentHandle)
                return false;
            return FindElement(jSelector["html"]) == _element;
        }
    }
}
