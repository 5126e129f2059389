using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using ServerPlugins;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

// The deputy's jobs through its WebSocket services, on the stand-in desktop (stubs/Win32/desktop.json).
// A record test calls OnClick in place of the user's press and release on the mask.
[Collection("Deputy")]
public class DeputyTests
{
    static int _port;
    internal static readonly DeputyServer Deputy = StartDeputy();

    /// <summary>The deputy in this process, its message loop on a background STA thread as Program runs it.</summary>
    static DeputyServer StartDeputy()
    {
        // Relative paths, such as the lang folders read by the language test, resolve against the
        // test binaries.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        // The stand-in desktop's forms are made before the deputy makes its own: Mono's text drawing is not thread-safe.
        DesktopView.WaitShown();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = _port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // The thread reads only locals: a static of this class would wait for this initializer to end.
        DeputyServer deputy = null;
        var started = new ManualResetEvent(false);
        var thread = new Thread(() =>
        {
            // The deputy is made on the STA thread whose Application.Run then pumps its forms'
            // messages.
            deputy = DeputyServer.Start(port);
            started.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Returns only once Start has assigned deputy.
        started.WaitOne();
        return deputy;
    }

    internal sealed class Client : IDisposable
    {
        private readonly WebSocket _ws;
        private readonly string _service;
        private readonly BlockingCollection<JObject> _answers = new BlockingCollection<JObject>();

        public Client(string service)
        {
            _service = service;
            _ws = new WebSocket($"ws://127.0.0.1:{_port}/{service}");
            // Answers arrive on the socket's thread and are queued for Receive in order.
            _ws.OnMessage += (s, e) => _answers.Add(JObject.Parse(e.Data));
            _ws.Connect();
        }

        public void Send(JObject message) => _ws.Send(message.ToString());

        public JObject Receive()
        {
            // At most 15 s per answer, then the test fails with "no answer".
            Assert.True(_answers.TryTake(out JObject answer, 15000), "no answer");
            return answer;
        }

        public JObject Ask(JObject message)
        {
            Send(message);
            return Receive();
        }

        /// <summary>Sends a record request, waits for the mask, then presses at (sx, sy) and releases at (x, y).</summary>
        public JObject Record(JObject message, int x, int y, int sx, int sy)
        {
            Send(message);
            // OnClick comes only once RecordStatus is 2, the state this code waits for after a
            // record request.
            WaitFor(() => Deputy.RecordStatus == 2);
            Deputy.OnClick(x, y, sx, sy);
            return Receive();
        }

        // The server ends a session some time after the close handshake, and the last Explorer session that ends
        // clears the nodes: the next test waits for that.
        public void Dispose()
        {
            if (_service != "Explorer")
            {
                _ws.Close();
                return;
            }
            // Reads the private field "_server" by reflection: renaming it breaks every Explorer
            // test.
            var server = (WebSocketServer)typeof(DeputyServer).GetField("_server", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Deputy);
            WebSocketSessionManager sessions = server.WebSocketServices["/Explorer"].Sessions;
            // Counted before the close so the wait ends once this session is gone.
            int open = sessions.Count;
            _ws.Close();
            WaitFor(() => sessions.Count < open);
        }
    }

    internal static void WaitFor(Func<bool> condition)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            // Polls every 20 ms and fails after 15 s overall.
            Assert.True(sw.ElapsedMilliseconds < 15000, "timed out");
            Thread.Sleep(20);
        }
    }

    static JObject Rect(int x, int y, int w, int h) => new JObject { ["x"] = x, ["y"] = y, ["width"] = w, ["height"] = h };

    [Fact]
    public void ProcessIdAnswersThisProcess()
    {
        using (var c = new Client("Recorder"))
        {
            JObject a = c.Ask(new JObject { ["Method"] = "ProcessId", ["ReqId"] = 7 });
            // The whole answer is compared, so an extra or missing field fails.
            Assert.Equal(new JObject { ["ReqId"] = 7, ["Method"] = "ProcessId", ["Status"] = 0, ["PID"] = Process.GetCurrentProcess().Id }, a);
        }
    }

    [Fact]
    public void LanguageSwitchesTheMaskTipAndRefusesAnUnknownOne()
    {
        using (var c = new Client("Recorder"))
        {
            foreach (string lang in new[] { "zh-CN", "en-US" })
            {
                Assert.Equal(0, (int)c.Ask(new JObject { ["Method"] = "Language", ["ReqId"] = 1, ["Param"] = new JArray(lang) })["Status"]);
                string tip = (string)JObject.Parse(File.ReadAllText(Path.Combine("lang", lang, "strings.json")))["RecordTip"];
                // Polled rather than assumed done when the answer comes.
                WaitFor(() => Deputy.GetString("RecordTip") == tip);
            }
            // An unknown language is refused with Status 1.
            Assert.Equal(1, (int)c.Ask(new JObject { ["Method"] = "Language", ["ReqId"] = 2, ["Param"] = new JArray("xx-XX") })["Status"]);
        }
    }

    [Fact]
    public void StepRecordTextGivesTheEditsSelectorPointRectAndContent()
    {
        using (var c = new Client("Recorder"))
        {
            // Press and release at the same point make a click.
            JObject a = c.Record(new JObject { ["Method"] = "StepRecordText", ["ReqId"] = 3 }, 50, 70, 50, 70);
            Assert.Equal(0, (int)a["Status"]);
            Assert.Equal("StepRecordText", (string)a["Method"]);
            Assert.Equal("Hello", (string)a["Content"]);
            Assert.Equal(new JObject { ["x"] = 10, ["y"] = 10 }, a["Point"]);
            Assert.Equal(Rect(0, 0, 200, 24), a["Rect"]);
            var wnd = (JArray)a["Selector"]["wnd"];
            Assert.Equal(new[] { "#32770", "Edit" }, wnd.Select(n => (string)n["cls"]));
            Assert.Equal(1001, (int)wnd[1]["ctrlid"]);
            // Answering a record resets RecordStatus to 0, ready for the next one.
            Assert.Equal(0, Deputy.RecordStatus);
        }
    }

    [Theory]
    [InlineData("StepRecordWindow")]
    [InlineData("StepRecordOCR")]
    public void WindowAndOcrRecordsAddTheWindow(string method)
    {
        using (var c = new Client("Recorder"))
        {
            JObject a = c.Record(new JObject { ["Method"] = method, ["ReqId"] = 4 }, 300, 70, 300, 70);
            Assert.Equal(0, (int)a["Status"]);
            Assert.Equal("OK", (string)a["Content"]);
            Assert.Equal("Order Form", (string)a["WindowSelector"]["wnd"][0]["title"]);
            Assert.Equal(Rect(20, 20, 400, 300), a["WindowRegion"]);
        }
    }

    [Fact]
    public void StepRecordScreenRectGivesTheDraggedRegion()
    {
        using (var c = new Client("Recorder"))
        {
            // Press at (600, 200), release at (700, 250): region x 600, y 200, width 100, height
            // 50.
            JObject a = c.Record(new JObject { ["Method"] = "StepRecordScreenRect", ["ReqId"] = 5 }, 700, 250, 600, 200);
            Assert.Equal(0, (int)a["Status"]);
            Assert.Equal(Rect(600, 200, 100, 50), a["SelectedRegion"]);
        }
    }

    [Fact]
    public void StepRecordImageSavesThePixelsOfTheElement()
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "captures", "ok.png");
        // Removed first so a file from an earlier run cannot pass.
        File.Delete(path);
        using (var c = new Client("Recorder"))
        {
            JObject a = c.Record(new JObject { ["Method"] = "StepRecordImage", ["ReqId"] = 6, ["Cap"] = true, ["CapSavePath"] = path }, 300, 70, 300, 70);
            Assert.Equal(0, (int)a["Status"]);
        }
        using (var saved = new Bitmap(path))
        using (var screen = new Bitmap(80, 24))
        {
            using (Graphics g = Graphics.FromImage(screen))
                g.CopyFromScreen(260, 60, 0, 0, screen.Size);
            Assert.Equal(screen.Size, saved.Size);
            var pixels = Enumerable.Range(0, 80 * 24).Select(i => saved.GetPixel(i % 80, i / 80).ToArgb()).ToList();
            // A blank capture would equal a blank screen too.
            Assert.True(pixels.Distinct().Count() > 1, "the button is drawn, not blank");
            Assert.Equal(Enumerable.Range(0, 80 * 24).Select(i => screen.GetPixel(i % 80, i / 80).ToArgb()), pixels);
        }
    }

    [Fact]
    public void ElementRecordWithGetAllItemsAddsTheListsItems()
    {
        using (var c = new Client("Recorder"))
        {
            // With no Method the request is an element record.
            JObject a = c.Record(new JObject { ["ReqId"] = 8, ["GetAllItems"] = true, ["Transparent"] = true }, 550, 150, 550, 150);
            Assert.Equal(0, (int)a["Status"]);
            Assert.Equal("Fruits", (string)a["Selector"]["ctrl"].Last["name"]);
            Assert.Equal(new JArray("Apple", "Banana", "Cherry"), a["Items"]);
        }
    }

    [Fact]
    public void SecondRecordIsRefusedAndStopEndsThePendingOne()
    {
        using (var c = new Client("Recorder"))
        {
            c.Send(new JObject { ["Method"] = "StepRecordText", ["ReqId"] = 9 });
            WaitFor(() => Deputy.RecordStatus == 2);
            JObject busy = c.Ask(new JObject { ["Method"] = "StepRecordText", ["ReqId"] = 10 });
            // A refused request is answered with a fixed ReqId 65535 and Method "unknow", not the
            // sender's ReqId.
            Assert.Equal(new JObject { ["ReqId"] = 65535, ["Method"] = "unknow", ["Status"] = 1, ["Action"] = "error" }, busy);
            using (var explorer = new Client("Explorer"))
                Assert.Equal(busy, explorer.Ask(new JObject { ["Method"] = "Pick", ["ReqId"] = 13 }));
            c.Send(new JObject { ["Method"] = "Stop", ["ReqId"] = 11 });
            // Stop's answer is the pending record's, ReqId 9 with Status 1, not one for Stop's own
            // ReqId.
            JObject a = c.Receive();
            Assert.Equal(9, (int)a["ReqId"]);
            Assert.Equal(1, (int)a["Status"]);
            Assert.Equal(0, Deputy.RecordStatus);
        }
    }

    [Fact]
    public void RecordWhoseClientLeftIsFollowedByANormalRecord()
    {
        using (var gone = new Client("Recorder"))
        {
            gone.Send(new JObject { ["Method"] = "StepRecordText", ["ReqId"] = 12 });
            WaitFor(() => Deputy.RecordStatus == 2);
        }
        // The click ends the record whose client left; its answer has nowhere to go, and the next
        // record starts with RecordStatus back at 0.
        Deputy.OnClick(50, 70, 50, 70);
        using (var c = new Client("Recorder"))
        {
            JObject a = c.Record(new JObject { ["Method"] = "StepRecordText", ["ReqId"] = 13 }, 50, 70, 50, 70);
            Assert.Equal(0, (int)a["Status"]);
            Assert.Equal("Hello", (string)a["Content"]);
        }
    }

    static JObject Node(Client c, string method, int nodeId, JObject selector = null)
    {
        // Every node request carries ReqId 20; answers are matched by Method only.
        var m = new JObject { ["Method"] = method, ["ReqId"] = 20, ["NodeId"] = nodeId };
        if (selector != null)
            m["Selector"] = selector;
        JObject a = c.Ask(m);
        Assert.Equal(method, (string)a["Method"]);
        return a;
    }

    /// <summary>
    /// The first child whose NodeName contains the text; a later match is never returned.
    /// </summary>
    static int Child(JObject answer, string namePart) =>
        (int)answer["Children"].First(n => ((string)n["NodeName"]).Contains(namePart))["NodeId"];

    [Fact]
    public void ExplorerWalksWindowsAndSelectors()
    {
        using (var c = new Client("Explorer"))
        {
            // Node 0 is the root, whose children are the top-level windows.
            int form = Child(Node(c, "NodeGetChildren", 0), "Order Form");
            JObject kids = Node(c, "NodeGetChildren", form);
            Assert.Equal(5, kids["Children"].Count());
            int edit = Child(kids, "Edit"), ok = Child(kids, "OK");
            // Another client that comes and goes leaves this one's nodes as they are.
            using (var other = new Client("Explorer"))
                Node(other, "NodeGetChildren", 0);

            var ancestors = (JArray)Node(c, "NodeGetAncestors", edit)["Ancestors"];
            Assert.Equal(new[] { edit, form }, ancestors.Select(n => (int)n["NodeId"]));
            // Ancestors start with the node itself, so the first entry is edit with form as its
            // parent.
            Assert.Equal(form, (int)ancestors[0]["ParentId"]);

            JObject attrs = (JObject)Node(c, "NodeGetAttributeMap", edit)["AttributeMap"];
            Assert.Equal("Edit", (string)attrs["cls"]);
            Assert.Equal(1001, (int)attrs["ctrlid"]);

            JObject selector = (JObject)Node(c, "NodeGetSelector", edit)["Selector"];
            JObject okSelector = (JObject)Node(c, "NodeGetSelector", ok)["Selector"];
            Assert.Equal(edit, (int)Node(c, "NodeFromSelector", 0, selector)["NodeId"]);
            Assert.Equal(0, (int)Node(c, "NodeValidateSelector", edit, selector)["Status"]);
            Assert.Equal(1, (int)Node(c, "NodeValidateSelector", edit, okSelector)["Status"]);
            JObject rebuilt = Node(c, "NodeRebuildSelector", edit, (JObject)selector.DeepClone());
            Assert.Equal(0, (int)rebuilt["Status"]);
            // The rebuilt selector's last window part has idx 0.
            Assert.Equal(0, (int)rebuilt["Selector"]["wnd"].Last["idx"]);
        }
    }

    [Fact]
    public void ExplorerListsTheElementsOfAWindowWithoutChildWindows()
    {
        using (var c = new Client("Explorer"))
        {
            int inventory = Child(Node(c, "NodeGetChildren", 0), "Inventory");
            // The window's child whose name also holds "Inventory".
            int client = Child(Node(c, "NodeGetChildren", inventory), "Inventory");
            int fruits = Child(Node(c, "NodeGetChildren", client), "Fruits");
            JObject items = Node(c, "NodeGetChildren", fruits);
            Assert.Equal(3, items["Children"].Count());
            // The ancestors go from the list straight to the window, with no entry for the child
            // node passed on the way down.
            Assert.Equal(new[] { fruits, inventory }, Node(c, "NodeGetAncestors", fruits)["Ancestors"].Select(n => (int)n["NodeId"]));
        }
    }

    [Fact]
    public void NodeHighLightDrawsAFrameAndRemovesIt()
    {
        using (var c = new Client("Explorer"))
        {
            int edit = Child(Node(c, "NodeGetChildren", Child(Node(c, "NodeGetChildren", 0), "Order Form")), "Edit");
            Func<int> pixel = () =>
            {
                using (var b = new Bitmap(1, 1))
                {
                    using (Graphics g = Graphics.FromImage(b))
                        g.CopyFromScreen(100, 58, 0, 0, b.Size);
                    return b.GetPixel(0, 0).ToArgb();
                }
            };
            JObject on = c.Ask(new JObject { ["Method"] = "NodeHighLight", ["ReqId"] = 1, ["NodeId"] = edit, ["HighLight"] = true });
            Assert.Equal(0, (int)on["Status"]);
            WaitFor(() => pixel() == Color.Red.ToArgb());
            // Without a NodeId, HighLight false removes the frame.
            c.Ask(new JObject { ["Method"] = "NodeHighLight", ["ReqId"] = 2, ["HighLight"] = false });
            WaitFor(() => pixel() != Color.Red.ToArgb());
        }
    }

    [Fact]
    public void ExplorerRecordAnswersTheClickedNode()
    {
        using (var c = new Client("Explorer"))
        {
            JObject a = c.Record(new JObject { ["Method"] = "Pick", ["ReqId"] = 30 }, 480, 310, 480, 310);
            Assert.Equal(0, (int)a["Status"]);
            JObject attrs = (JObject)Node(c, "NodeGetAttributeMap", (int)a["NodeId"])["AttributeMap"];
            Assert.Equal("Gift wrap", (string)attrs["name"]);
        }
    }
}
