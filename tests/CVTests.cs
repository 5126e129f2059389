using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using ServerPlugins;
using WpfGui;
using Xunit;

// The CV pick through the deputy's Recorder service, on the stand-in desktop's Inventory window (440, 20):
// its "Submit" button (460, 340, 100x28) is picked and its "Gift wrap" check box (460, 300, 180x24) bound
// as the anchor. WPF does not run here, so CVTips' handlers are followed by calling what they call.
[Collection("Deputy")]
public class CVTests
{
    static readonly DeputyServer Deputy = DeputyTests.Deputy;
    static readonly JObject Inventory = new JObject { ["wnd"] = new JArray(new JObject { ["cls"] = "InventoryWindow", ["title"] = "Inventory" }) };

    static JObject Request(string method, int reqId, params JToken[] param) =>
        new JObject { ["Method"] = method, ["ReqId"] = reqId, ["Param"] = new JArray(param) };

    static JObject Rect(int x, int y, int w, int h) => new JObject { ["x"] = x, ["y"] = y, ["width"] = w, ["height"] = h };

    static void BeginPick(DeputyTests.Client c)
    {
        // The last pick's overlay stays on the screen until the window beneath it is painted again.
        int[] marks = { Color.Red.ToArgb(), Color.Blue.ToArgb(), Color.Lime.ToArgb() };
        DeputyTests.WaitFor(() => !marks.Contains(PluginTests.ScreenPixel(460, 340)) && !marks.Contains(PluginTests.ScreenPixel(460, 300)));
        c.Send(Request("CVRecordObject", 41, "default", Inventory, new JObject()));
        DeputyTests.WaitFor(() => Deputy.RecordStatus == 2);
        Assert.Equal(CV_STATUS.TIPS, CVPorts.Status);
    }

    // CVTips' OK and Cancel.
    static void Ok()
    {
        if (CVPorts.Status != CV_STATUS.TIPS)
            Deputy.OnClick(0, 0, 0, 0);
        else
            Deputy.QuitDirectly(1, null);
    }

    static void Cancel()
    {
        CVGUI.clearSelected();
        Deputy.QuitDirectly(1, null);
    }

    static JObject PickSubmitBoundToGiftWrap(DeputyTests.Client c)
    {
        BeginPick(c);
        Deputy.OnClick(510, 354, 510, 354);
        Assert.Equal(CV_STATUS.SELECTED, CVPorts.Status);
        Deputy.OnClick(470, 312, 470, 312);
        Assert.Equal(CV_STATUS.BOUND, CVPorts.Status);
        Ok();
        return c.Receive();
    }

    static string CapturePng(Rectangle r)
    {
        string path = Path.Combine(Path.GetTempPath(), "cv-test-" + Guid.NewGuid() + ".png");
        using (var b = new Bitmap(r.Width, r.Height))
        {
            using (Graphics g = Graphics.FromImage(b))
                g.CopyFromScreen(r.Location, Point.Empty, r.Size);
            b.Save(path, ImageFormat.Png);
        }
        return path;
    }

    [Fact]
    public void CVPickAnswersTheWindowTheElementAndItsAnchor()
    {
        using (var c = new DeputyTests.Client("Recorder"))
        {
            JObject a = PickSubmitBoundToGiftWrap(c);
            Assert.Equal("CVRecordObject", (string)a["Method"]);
            Assert.Equal(0, (int)a["Status"]);
            var expected = new JObject
            {
                ["wnd"] = Inventory["wnd"],
                ["cv"] = new JObject
                {
                    ["type"] = "button",
                    ["rect"] = Rect(20, 320, 100, 28),
                    ["anchor"] = new JObject { ["type"] = "checkbox", ["rect"] = Rect(20, 280, 180, 24) },
                },
                ["cv_engine_version"] = CVPorts.EngineVersion,
            };
            Assert.Equal(expected, a["Selector"]);
            Assert.Equal(CV_STATUS.NONE, CVPorts.Status);
            Assert.Equal(0, Deputy.RecordStatus);
        }
    }

    [Fact]
    public void CVInitEnvGivesTheEngineItsCacheFolder()
    {
        // In the output folder, so one run's cache is all it holds and runs of other builds do not meet it.
        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cv-cache");
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        using (var c = new DeputyTests.Client("Recorder"))
        {
            Assert.Equal(new JObject { ["ReqId"] = 40, ["Method"] = "CVInitEnv", ["Status"] = 0 }, c.Ask(Request("CVInitEnv", 40, folder)));
            BeginPick(c);
            Deputy.QuitDirectly(1, null);
            Assert.Equal(1, (int)c.Receive()["Status"]);
        }
        // The window's detection is kept there: its elements with their types and places.
        Assert.Contains("button 20 320 100 28", File.ReadAllLines(Directory.GetFiles(folder).Single()));
    }

    [Fact]
    public void CVDetectFindsThePickedElementInAnImageAndReportsATargetItDoesNotHold()
    {
        using (var c = new DeputyTests.Client("Recorder"))
        {
            var selector = (JObject)PickSubmitBoundToGiftWrap(c)["Selector"];
            // The image holds the window 10 pixels in from its corner, so the element is found 10 pixels further.
            string window = CapturePng(new Rectangle(430, 10, 440, 460));
            JObject a = c.Ask(Request("CVDetect", 42, "default", selector, new JObject(), window));
            Assert.Equal(0, (int)a["Status"]);
            Assert.Equal(selector, a["Selector"]);
            Assert.Equal(Rect(30, 330, 100, 28), a["Ext"]["rect"]);

            string orderForm = CapturePng(new Rectangle(10, 10, 420, 320));
            JObject miss = c.Ask(Request("CVDetect", 43, "default", selector, new JObject(), orderForm));
            Assert.Equal(1, (int)miss["Status"]);
            Assert.Equal("cv,TargetNotFound", (string)miss["ErrorString"]);
            File.Delete(window);
            File.Delete(orderForm);
        }
    }

    [Fact]
    public void CVRecordObjectRefusesAnEmptySelectorAnUnknownWindowAndARequestWhileDetecting()
    {
        using (var c = new DeputyTests.Client("Recorder"))
        {
            Assert.Equal("cv,SelectorEmpty", (string)c.Ask(Request("CVRecordObject", 44, "", new JObject(), new JObject()))["ErrorString"]);
            var nowhere = new JObject { ["wnd"] = new JArray(new JObject { ["cls"] = "NoSuchWindow" }) };
            Assert.Equal("cv,WindowNotFound", (string)c.Ask(Request("CVRecordObject", 45, "default", nowhere, new JObject()))["ErrorString"]);

            // A large image never seen before keeps the engine detecting for a while.
            string big = Path.Combine(Path.GetTempPath(), "cv-test-" + Guid.NewGuid() + ".png");
            var random = new Random();
            using (var b = new Bitmap(3000, 3000))
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(Color.White);
                    for (int i = 0; i < 400; i++)
                        g.FillRectangle(Brushes.SteelBlue, random.Next(2900), random.Next(2900), 10 + random.Next(90), 10 + random.Next(90));
                }
                b.Save(big, ImageFormat.Png);
            }
            c.Send(Request("CVDetect", 46, "default", PickSelector(), new JObject(), big));
            Assert.True(SpinWait.SpinUntil(() => CVPorts.Detecting, 15000));
            c.Send(Request("CVRecordObject", 47, "default", Inventory, new JObject()));
            var answers = new[] { c.Receive(), c.Receive() };
            Assert.Equal("cv,DeputyBusy", (string)answers.Single(x => (int)x["ReqId"] == 47)["ErrorString"]);
            Assert.Equal(0, Deputy.RecordStatus);
            File.Delete(big);
        }
    }

    static JObject PickSelector() => new JObject { ["cv"] = new JObject { ["type"] = "button", ["rect"] = Rect(0, 0, 50, 50) } };

    [Fact]
    public void CVTipsLinksChangeTheOverlayAndItsButtonsEndThePick()
    {
        using (var c = new DeputyTests.Client("Recorder"))
        {
            BeginPick(c);
            // F4 shows every detected box: the Notes area's frame is drawn.
            CVGUI.showAll();
            DeputyTests.WaitFor(() => PluginTests.ScreenPixel(460, 180) == Color.Lime.ToArgb());
            Deputy.OnClick(510, 354, 510, 354);
            Deputy.OnClick(470, 312, 470, 312);
            DeputyTests.WaitFor(() => PluginTests.ScreenPixel(460, 340) == Color.Red.ToArgb() && PluginTests.ScreenPixel(460, 300) == Color.Blue.ToArgb());
            // F5 unbinds the anchor, F3 clears the selection.
            CVGUI.clearBind();
            Assert.Equal(CV_STATUS.SELECTED, CVPorts.Status);
            DeputyTests.WaitFor(() => PluginTests.ScreenPixel(460, 300) == Color.Lime.ToArgb());
            CVGUI.clearSelected();
            Assert.Equal(CV_STATUS.TIPS, CVPorts.Status);
            DeputyTests.WaitFor(() => PluginTests.ScreenPixel(460, 340) == Color.Lime.ToArgb());
            // OK with nothing selected quits the pick.
            Ok();
            Assert.Equal(1, (int)c.Receive()["Status"]);
            Assert.Equal(CV_STATUS.NONE, CVPorts.Status);

            // F3 drops the anchor with the selection: the next pick has none.
            BeginPick(c);
            Deputy.OnClick(510, 354, 510, 354);
            Deputy.OnClick(470, 312, 470, 312);
            CVGUI.clearSelected();
            Deputy.OnClick(470, 312, 470, 312);
            Ok();
            JObject a = c.Receive();
            Assert.Equal(new JObject { ["type"] = "checkbox", ["rect"] = Rect(20, 280, 180, 24) }, a["Selector"]["cv"]);

            // Cancel drops the selection and quits.
            BeginPick(c);
            Deputy.OnClick(510, 354, 510, 354);
            Cancel();
            Assert.Equal(1, (int)c.Receive()["Status"]);
            Assert.Equal(-1, CVGUI.Selected);
            Assert.Equal(0, Deputy.RecordStatus);
        }
    }
}
