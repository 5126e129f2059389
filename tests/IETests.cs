using System.Drawing;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static DeputyTests;
using static PluginTests;

// The IE window's page (stubs/IE/shop.html) and data scraping on it, through the deputy's services.
[Collection("Deputy")]
public class IETests
{
    /// <summary>
    /// The three fields the tests compare; answered selectors carry more, such as css.
    /// </summary>
    static JObject Html(string tagName, JObject attrMap, int index) => new JObject { ["tagName"] = tagName, ["attrMap"] = attrMap, ["index"] = index };

    /// <summary>
    /// Every scrap request carries ReqId 50.
    /// </summary>
    static JObject Scrap(Client c, string method, JObject args) => c.Ask(new JObject { ["Method"] = method, ["ReqId"] = 50, ["ScrapArgs"] = args });

    /// <summary>The selector a record click at (x, y) answers.</summary>
    static JObject RecordedSelector(int x, int y)
    {
        // No Method, so an element record; the Recorder client is closed before the selector is
        // used.
        using (var c = new Client("Recorder"))
            return (JObject)c.Record(new JObject { ["ReqId"] = 51 }, x, y, x, y)["Selector"];
    }

    [Fact]
    public void ExplorerWalksThePageDomAndItsSelectors()
    {
        using (var c = new Client("Explorer"))
        {
            // Matched on the end of the name, the part that holds the window title.
            int frame = (int)Node(c, "NodeGetChildren", 0)["Children"].First(n => ((string)n["NodeName"]).EndsWith("Shop - Internet Explorer"))["NodeId"];
            int server = Child(Node(c, "NodeGetChildren", frame), "Internet Explorer_Server");
            JObject page = Node(c, "NodeGetChildren", server);
            // The first word of a page node's name is its tag.
            Assert.Equal(new[] { "head", "body" }, page["Children"].Select(n => ((string)n["NodeName"]).Split(' ')[0]));
            JObject list = Node(c, "NodeGetChildren", Child(Node(c, "NodeGetChildren", Child(page, "body")), "ul #products"));
            Assert.Equal(3, list["Children"].Count());
            // The second li, Banana's.
            JObject spans = Node(c, "NodeGetChildren", (int)list["Children"][1]["NodeId"]);
            int name = Child(spans, "span Banana"), price = Child(spans, "span 0.50");

            JObject selector = (JObject)Node(c, "NodeGetSelector", name)["Selector"];
            Assert.Equal("Internet Explorer_Server", (string)selector["wnd"].Last["cls"]);
            // Only the first three properties are compared; css and any later ones are checked
            // apart or not at all.
            Assert.Equal(Html("span", new JObject { ["class"] = "name" }, 1), new JObject(((JObject)selector["html"]).Properties().Take(3)));
            Assert.Equal("html > body:nth-child(2) > ul:nth-child(2) > li:nth-child(2) > span:nth-child(1)", (string)selector["html"]["css"]);
            Assert.Equal(new JObject { ["tagName"] = "span", ["class"] = "name", ["innerText"] = "Banana" }, Node(c, "NodeGetAttributeMap", name)["AttributeMap"]);
            Assert.Equal(name, (int)Node(c, "NodeFromSelector", 0, selector)["NodeId"]);
            Assert.Equal(0, (int)Node(c, "NodeValidateSelector", name, selector)["Status"]);
            Assert.Equal(1, (int)Node(c, "NodeValidateSelector", price, selector)["Status"]);

            Assert.Equal(0, (int)c.Ask(new JObject { ["Method"] = "NodeHighLight", ["ReqId"] = 52, ["NodeId"] = name, ["HighLight"] = true })["Status"]);
            // A screen pixel on the frame around the highlighted span.
            WaitFor(() => ScreenPixel(935, 145) == Color.Red.ToArgb());
            c.Ask(new JObject { ["Method"] = "NodeHighLight", ["ReqId"] = 53, ["HighLight"] = false });
            WaitFor(() => ScreenPixel(935, 145) != Color.Red.ToArgb());
        }
    }

    [Fact]
    public void RecordClickOnAPageElementAnswersItsHtmlSelectorRectAndText()
    {
        using (var c = new Client("Recorder"))
        {
            JObject a = c.Record(new JObject { ["ReqId"] = 54 }, 1000, 157, 1000, 157);
            Assert.Equal(0, (int)a["Status"]);
            Assert.Equal("Internet Explorer_Server", (string)a["Selector"]["wnd"].Last["cls"]);
            Assert.Equal("span", (string)a["Selector"]["html"]["tagName"]);
            Assert.Equal(1, (int)a["Selector"]["html"]["index"]);
            Assert.Equal(new JObject { ["x"] = 0, ["y"] = 0, ["width"] = 200, ["height"] = 20 }, a["Rect"]);
            Assert.Equal("Banana", (string)a["Content"]);
        }
    }

    [Fact]
    public void TwoListItemsGiveTheListAndAColumnThatExtractsEveryItem()
    {
        JObject apple = RecordedSelector(900, 120);
        JObject banana = (JObject)apple.DeepClone();
        // Index 1 turns the Apple sample into the second item's.
        banana["html"]["index"] = 1;
        using (var c = new Client("Recorder"))
        {
            JObject a = Scrap(c, "FindExtractPattern", new JObject { ["Sample1"] = apple, ["Sample2"] = banana });
            Assert.Equal(0, (int)a["Status"]);
            Assert.Equal(Html("ul", new JObject { ["id"] = "products" }, 0), new JObject(((JObject)a["Root"]["html"]).Properties().Take(3)));
            Assert.Equal(new JObject
            {
                ["item"] = new JObject { ["tagName"] = "li", ["attrMap"] = new JObject { ["class"] = "product" } },
                ["path"] = new JArray(Html("span", new JObject { ["class"] = "name" }, 0)),
            }, a["Column"]);

            JObject rows = Scrap(c, "ExtractDataByPattern", new JObject { ["Root"] = a["Root"], ["ExtractTable"] = 0, ["Columns"] = new JArray(a["Column"]) });
            // The column extracts every li in the list, not only the two samples.
            Assert.Equal(JArray.Parse("[['Apple'],['Banana'],['Cherry']]"), rows["Rows"]);
        }
    }

    [Fact]
    public void ACellGivesItsTableAndExtractTableGivesTheRowsBelowTheHeader()
    {
        JObject cell = RecordedSelector(900, 290);
        using (var c = new Client("Recorder"))
        {
            JObject a = Scrap(c, "GetHtmlTableInfo", new JObject { ["Sample"] = cell });
            Assert.Equal(0, (int)a["Status"]);
            Assert.Equal(Html("table", new JObject { ["id"] = "stock" }, 0), new JObject(((JObject)a["Root"]["html"]).Properties().Take(3)));
            // The header row is not counted: two data rows, with the headers given apart.
            Assert.Equal(2, (int)a["RowCount"]);
            Assert.Equal(2, (int)a["ColumnCount"]);
            Assert.Equal(new JArray("Name", "Qty"), a["Headers"]);

            // ExtractTable 1 takes the table's own rows, with no Columns.
            JObject rows = Scrap(c, "ExtractDataByPattern", new JObject { ["Root"] = a["Root"], ["ExtractTable"] = 1 });
            Assert.Equal(JArray.Parse("[['Apple','5'],['Banana','12']]"), rows["Rows"]);

            // A pattern from two cells: the header row, which holds no td, is no row.
            JObject apple = (JObject)cell.DeepClone();
            apple["html"]["index"] = 0;
            JObject name = (JObject)Scrap(c, "FindExtractPattern", new JObject { ["Sample1"] = apple, ["Sample2"] = cell })["Column"];
            JObject qty = (JObject)name.DeepClone();
            // Index 1 moves the path to the row's second td.
            qty["path"][0]["index"] = 1;
            rows = Scrap(c, "ExtractDataByPattern", new JObject { ["Root"] = a["Root"], ["ExtractTable"] = 0, ["Columns"] = new JArray(name, qty) });
            Assert.Equal(JArray.Parse("[['Apple','5'],['Banana','12']]"), rows["Rows"]);
        }
    }

    [Fact]
    public void ScrapingOutsideAnIEPageFails()
    {
        // Its window part names a dialog, not an IE page, so every scrap method must fail.
        var sample = new JObject { ["wnd"] = JArray.Parse("[{'cls':'#32770','title':'Order Form'}]"), ["html"] = Html("span", new JObject(), 0) };
        using (var c = new Client("Recorder"))
        {
            foreach (JObject a in new[]
            {
                Scrap(c, "FindExtractPattern", new JObject { ["Sample1"] = sample, ["Sample2"] = sample }),
                Scrap(c, "GetHtmlTableInfo", new JObject { ["Sample"] = sample }),
                Scrap(c, "ExtractDataByPattern", new JObject { ["Root"] = sample, ["ExtractTable"] = 1 }),
            })
            {
                Assert.Equal(1, (int)a["Status"]);
                Assert.Equal("scrap,NotIEPage", (string)a["ErrorString"]);
            }
            // A request without its arguments is answered too, as failed.
            JObject missing = c.Ask(new JObject { ["Method"] = "GetHtmlTableInfo", ["ReqId"] = 52 });
            // Even a failed request echoes the sender's ReqId.
            Assert.Equal(52, (int)missing["ReqId"]);
            Assert.Equal(1, (int)missing["Status"]);
        }
    }
}
