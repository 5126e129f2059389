using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    /// <summary>
    /// Data scraping on IE pages. A column pattern is {"item": {tagName, attrMap}, "path": [{tagName,
    /// attrMap, index}, ...]}: the repeated items are the Root's children that item matches, and a
    /// column's value in an item is the text of the element that path leads to, each step taking the
    /// index-th child that its tagName and attrMap match.
    /// </summary>
    static partial class PluginManager
    {
        /// <summary>The page element a sample selector names; throws with the ErrorString when it is not on an IE page.</summary>
        private static BrowserIEObject PageElement(JObject selector)
        {
            IntPtr hWnd = MatchWindow(selector);
            if (WindowClass(hWnd) != "Internet Explorer_Server")
                throw new Exception("scrap,NotIEPage");
            return new BrowserIEObject(hWnd, selector);
        }

        private static JObject RootSelector(BrowserIEObject sample, HtmlNode root) => new BrowserIEObject(sample.NodeHandle, root.XPath).Selector;

        /// <summary>The attributes that both elements have with the same value.</summary>
        private static JObject SharedAttrs(HtmlNode a, HtmlNode b)
        {
            JObject shared = new JObject();
            foreach (JProperty p in BrowserIEObject.AttrMap(a).Properties().Where(p => b.GetAttributeValue(p.Name, null) == (string)p.Value))
                shared[p.Name] = p.Value;
            return shared;
        }

        private static int IndexAmongSiblings(HtmlNode node, JObject step) =>
            BrowserIEObject.IndexAmong(BrowserIEObject.ChildElements(node.ParentNode), step, node);

        private static List<HtmlNode> PathFromRoot(HtmlNode node) => node.AncestorsAndSelf().Where(n => n.NodeType == HtmlNodeType.Element).Reverse().ToList();

        /// <summary>The table's rows in page order, leaving out those of nested tables.</summary>
        private static List<HtmlNode> TableRows(HtmlNode table) => table.Descendants("tr").Where(tr => tr.Ancestors("table").First() == table).ToList();

        private static List<HtmlNode> Cells(HtmlNode row) => BrowserIEObject.ChildElements(row).Where(c => c.Name == "td" || c.Name == "th").ToList();

        private static bool IsHeaderRow(HtmlNode row) => Cells(row).All(c => c.Name == "th");

        /// <summary>Answers Root, the closest common ancestor of the two samples, and Column, the pattern that leads from each repeated item under Root to its sample.</summary>
        public static void OnFindExtractPattern(ref RecordMessage msg, JObject sample1, JObject sample2)
        {
            try
            {
                BrowserIEObject s1 = PageElement(sample1), s2 = PageElement(sample2);
                List<HtmlNode> p1 = PathFromRoot(s1.Element), p2 = PathFromRoot(s2.Element);
                int k = 0;
                while (k < p1.Count && k < p2.Count && p1[k] == p2[k])
                    k++;
                if (k == 0 || k == p1.Count || p1.Count != p2.Count || p1[k].Name != p2[k].Name)
                    throw new Exception("scrap,NoPattern");

                JArray path = new JArray();
                for (int i = k + 1; i < p1.Count; i++)
                {
                    JObject step = new JObject { ["tagName"] = p1[i].Name, ["attrMap"] = SharedAttrs(p1[i], p2[i]) };
                    step["index"] = IndexAmongSiblings(p1[i], step);
                    if (p1[i].Name != p2[i].Name || IndexAmongSiblings(p2[i], step) != (int)step["index"])
                        throw new Exception("scrap,NoPattern");
                    path.Add(step);
                }

                msg.result["Root"] = RootSelector(s1, p1[k - 1]);
                msg.result["Column"] = new JObject
                {
                    ["item"] = new JObject { ["tagName"] = p1[k].Name, ["attrMap"] = SharedAttrs(p1[k], p2[k]) },
                    ["path"] = path,
                };
            }
            catch (Exception e)
            {
                msg.result["Status"] = 1;
                msg.result["ErrorString"] = e.Message;
            }
        }

        /// <summary>Answers the table around the sample: Root, RowCount (rows below the header), ColumnCount and Headers (the header row's texts).</summary>
        public static void OnGetTableInfo(ref RecordMessage msg, JObject sample)
        {
            try
            {
                BrowserIEObject s = PageElement(sample);
                HtmlNode table = s.Element.AncestorsAndSelf("table").FirstOrDefault();
                if (table == null)
                    throw new Exception("scrap,NoTable");

                List<HtmlNode> rows = TableRows(table);
                HtmlNode header = rows.FirstOrDefault(IsHeaderRow);
                msg.result["Root"] = RootSelector(s, table);
                msg.result["RowCount"] = rows.Count(r => !IsHeaderRow(r));
                msg.result["ColumnCount"] = rows.Count == 0 ? 0 : rows.Max(r => Cells(r).Count);
                msg.result["Headers"] = new JArray(header == null ? Enumerable.Empty<string>() : Cells(header).Select(BrowserIEObject.TextOf));
            }
            catch (Exception e)
            {
                msg.result["Status"] = 1;
                msg.result["ErrorString"] = e.Message;
            }
        }

        /// <summary>
        /// Answers Rows: with extractTable 1 the cell texts of each row of the Root table below its
        /// header, else for each repeated item under Root one value per column pattern.
        /// </summary>
        public static void OnExtractDataByPattern(ref RecordMessage msg, JObject root, int extractTable, JArray columns)
        {
            try
            {
                HtmlNode rootElement = PageElement(root).Element;
                JArray rows = new JArray();
                if (extractTable == 1)
                {
                    foreach (HtmlNode row in TableRows(rootElement).Where(r => !IsHeaderRow(r)))
                        rows.Add(new JArray(Cells(row).Select(BrowserIEObject.TextOf)));
                }
                else if (columns.Count > 0)
                {
                    foreach (HtmlNode item in BrowserIEObject.Find(BrowserIEObject.ChildElements(rootElement), columns[0]["item"]))
                    {
                        JArray values = new JArray();
                        bool found = false;   // an item in which no column finds its element is no row
                        foreach (JToken column in columns)
                        {
                            HtmlNode node = item;
                            foreach (JToken step in column["path"])
                                node = node == null ? null : BrowserIEObject.Find(BrowserIEObject.ChildElements(node), step).ElementAtOrDefault((int)step["index"]);
                            found |= node != null;
                            values.Add(node == null ? "" : BrowserIEObject.TextOf(node));
                        }
                        if (found)
                            rows.Add(values);
                    }
                }
                msg.result["Rows"] = rows;
            }
            catch (Exception e)
            {
                msg.result["Status"] = 1;
                msg.result["ErrorString"] = e.Message;
            }
        }
    }
}
