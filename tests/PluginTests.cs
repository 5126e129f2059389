using System.Drawing;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static DeputyTests;

// Elements of the Java frame ("SunAwtFrame") served by the stand-in plug-in in plugins/, through the deputy's services.
[Collection("Deputy")]
public class PluginTests
{
    /// <summary>
    /// Sends one request for a node. The request gets its own copy of the selector, so the caller
    /// can edit the original afterwards, as the test below does.
    /// </summary>
    internal static JObject Node(Client c, string method, int nodeId, JToken selector = null)
    {
        var m = new JObject { ["Method"] = method, ["ReqId"] = 40, ["NodeId"] = nodeId };
        if (selector != null)
            m["Selector"] = selector.DeepClone();
        return c.Ask(m);
    }

    /// <summary>
    /// Matches by name prefix and takes the first match in child order. First throws if no child
    /// matches.
    /// </summary>
    internal static int Child(JObject answer, string name) => (int)answer["Children"].First(n => ((string)n["NodeName"]).StartsWith(name))["NodeId"];

    /// <summary>
    /// Reads one screen pixel as ARGB by copying a 1x1 area of the screen into a bitmap.
    /// </summary>
    internal static int ScreenPixel(int x, int y)
    {
        using (var b = new Bitmap(1, 1))
        {
            using (Graphics g = Graphics.FromImage(b))
                g.CopyFromScreen(x, y, 0, 0, b.Size);
            return b.GetPixel(0, 0).ToArgb();
        }
    }

    [Fact]
    public void ExplorerWalksThePluginElementsAndTheirSelectors()
    {
        using (var c = new Client("Explorer"))
        {
            // Node 0 is the desktop root. The Java window is picked out by the end of its title.
            int window = (int)Node(c, "NodeGetChildren", 0)["Children"].First(n => ((string)n["NodeName"]).EndsWith("Java App"))["NodeId"];
            JObject root = Node(c, "NodeGetChildren", window);
            Assert.Equal(new[] { "panel Form" }, root["Children"].Select(n => (string)n["NodeName"]));
            int form = Child(root, "panel Form");
            JObject kids = Node(c, "NodeGetChildren", form);
            Assert.Equal(new[] { "label City", "text CityField", "combobox Country", "pushbutton Save", "pushbutton Cancel" },
                kids["Children"].Select(n => (string)n["NodeName"]));
            int save = Child(kids, "pushbutton Save"), cancel = Child(kids, "pushbutton Cancel");

            var ancestors = (JArray)Node(c, "NodeGetAncestors", save)["Ancestors"];
            // The list starts with the node itself. Only the first three entries are compared, so
            // anything past the window goes unchecked.
            Assert.Equal(new[] { save, form, window }, ancestors.Take(3).Select(n => (int)n["NodeId"]));
            // The rect reads x,y,width,height, so Save spans x 130–220 and y 480–508.
            Assert.Equal(new JObject { ["role"] = "pushbutton", ["name"] = "Save", ["rect"] = "130,480,90,28" }, Node(c, "NodeGetAttributeMap", save)["AttributeMap"]);

            var selector = (JObject)Node(c, "NodeGetSelector", save)["Selector"];
            Assert.Equal("SunAwtFrame", (string)selector["wnd"][0]["cls"]);
            Assert.Equal(JArray.Parse("[{'role':'frame','name':'Java App'},{'role':'panel','name':'Form'},{'role':'pushbutton','name':'Save'}]"), selector["java"]);
            // Resolving from root 0 must return the very node the selector was made from.
            Assert.Equal(save, (int)Node(c, "NodeFromSelector", 0, selector)["NodeId"]);
            JObject absent = Node(c, "NodeFromSelector", 0, JObject.Parse("{'wnd':[{'cls':'SunAwtFrame','title':'Java App'}],'java':[{'role':'frame','name':'Nothing'}]}"));
            // A selector that matches nothing answers Status 1 with a message.
            Assert.Equal(1, (int)absent["Status"]);
            Assert.False(string.IsNullOrEmpty((string)absent["ErrorString"]));
            Assert.Equal(0, (int)Node(c, "NodeValidateSelector", save, selector)["Status"]);
            Assert.Equal(1, (int)Node(c, "NodeValidateSelector", cancel, selector)["Status"]);

            // Without the name, Cancel is the second push button of the form.
            ((JObject)selector["java"].Last).Remove("name");
            JObject rebuilt = Node(c, "NodeRebuildSelector", cancel, selector);
            // idx counts from 0, so Save is 0 and Cancel is 1.
            Assert.Equal(1, (int)rebuilt["Selector"]["java"].Last["idx"]);
            Assert.Equal(0, (int)Node(c, "NodeValidateSelector", cancel, rebuilt["Selector"])["Status"]);

            Assert.Equal(0, (int)c.Ask(new JObject { ["Method"] = "NodeHighLight", ["ReqId"] = 41, ["NodeId"] = save, ["HighLight"] = true })["Status"]);
            // Point 170,478 lies two pixels above Save's top edge at 480, so the highlight is
            // drawn outside the element.
            WaitFor(() => ScreenPixel(170, 478) == Color.Red.ToArgb());
            // No NodeId is sent when switching the highlight off.
            c.Ask(new JObject { ["Method"] = "NodeHighLight", ["ReqId"] = 42, ["HighLight"] = false });
            WaitFor(() => ScreenPixel(170, 478) != Color.Red.ToArgb());
        }
    }

    [Fact]
    public void RecordClickOnAPluginElementAnswersItsSelectorPointRectContentAndItems()
    {
        using (var c = new Client("Recorder"))
        {
            // GetAllItems asks for the combo box's item list as well.
            JObject a = c.Record(new JObject { ["ReqId"] = 43, ["GetAllItems"] = true }, 200, 440, 200, 440);
            Assert.Equal(0, (int)a["Status"]);
            Assert.Equal(new JObject { ["role"] = "combobox", ["name"] = "Country" }, a["Selector"]["java"].Last);
            // Point is the offset inside the element, which Rect below gives from 0,0.
            Assert.Equal(new JObject { ["x"] = 70, ["y"] = 10 }, a["Point"]);
            Assert.Equal(new JObject { ["x"] = 0, ["y"] = 0, ["width"] = 200, ["height"] = 24 }, a["Rect"]);
            Assert.Equal("France", (string)a["Content"]);
            Assert.Equal(new JArray("France", "Italy", "Spain"), a["Items"]);
        }
    }
}
