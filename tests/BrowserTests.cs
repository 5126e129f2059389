using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Browser = WebBrowserPlugin.InternalBrowserControl;
using Xunit;
using static Backend.Tests.BrowserFixture;

namespace Backend.Tests
{
    /// <summary>Serves the test pages on 127.0.0.1, checks the commands before Create, then starts one browser for the class.</summary>
    public class BrowserFixture : IDisposable
    {
        /// <summary>
        /// Site ends with "/" so page names are appended to it directly; Dir holds screenshots and
        /// downloads and is removed in Dispose.
        /// </summary>
        public readonly string Site, Dir;
        public readonly string[] BeforeCreate;
        public readonly int GreetingAfterCreate;
        /// <summary>
        /// Set by the server thread when /slow.html is asked for, so a test knows the navigation
        /// has reached the server before it acts.
        /// </summary>
        public readonly ManualResetEventSlim SlowRequested = new ManualResetEventSlim();
        public static readonly string Greeting = "[" + Spec("p", "{\"id\":\"greeting\"}") + "]";
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keyed by the path alone: a query such as "two.html?close" is served the same page as
        /// "two.html".
        /// </summary>
        static readonly Dictionary<string, string> pages = new Dictionary<string, string>
        {
            ["/one.html"] = "<!DOCTYPE html><title>Page One</title><body style='margin:0;background:#00ff00;height:3000px'><p id='greeting' class='big'>Hello</p><p class='big'>World</p>",
            ["/two.html"] = "<!DOCTYPE html><title>Page Two</title><div id='second'>Second page</div>",
            ["/slow.html"] = "<!DOCTYPE html><title>Slow</title>",
            ["/file.bin"] = new string('x', 300000),
        };

        public BrowserFixture()
        {
            // The DevTools port that the launcher and the client read: a free one, so runs do not clash.
            Environment.SetEnvironmentVariable("ELTAREN_BROWSER_PORT", FreePort().ToString());
            // A second free port for the pages, apart from the DevTools one; the probe has let it
            // go by the time HttpListener binds it.
            Site = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Site);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            Dir = Path.Combine(Path.GetTempPath(), "browser-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            // "Not active" means no process named eltarenBrowser on the machine: let a browser of another run end first.
            for (int i = 0; i < 240 && Process.GetProcessesByName("eltarenBrowser").Length > 0; i++)
                Thread.Sleep(500);
            // Each command is run before Create and its exception message kept, null where it did
            // not throw; the first test checks these.
            BeforeCreate = new Action[] { () => Browser.Bind(1000, null), () => Browser.GetURL(null),
                () => Browser.GoURL(Site, false, null, 1000, null), () => Browser.SwitchTab("url", Site, null) }
                .Select(Message).ToArray();
            try
            {
                Browser.Create(30000, Site + "one.html", null);
                // WaitPage answers how many leading specs were found, so 1 here means the greeting
                // of one.html was there.
                GreetingAfterCreate = Browser.WaitPage(Greeting, 10000, null);
            }
            catch (Exception)
            {
                Dispose();   // xunit does not dispose a fixture whose constructor throws
                throw;
            }
        }

        /// <summary>An element spec of GoURL/WaitPage: the html part's tagName, attrMap (JSON) and index.</summary>
        public static string Spec(string tag, string attrMap = "{}", int index = 0) => "{\"html\":{\"tagName\":\"" + tag + "\",\"attrMap\":" + attrMap + ",\"index\":" + index + "}}";

        /// <summary>
        /// Null when the call returns, else the exception's message; the tests compare that exact
        /// text.
        /// </summary>
        public static string Message(Action call)
        {
            try { call(); return null; }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Opens a tab as a user would (DevTools' /json/new) and waits for its page.</summary>
        public void OpenTab(string page)
        {
            // DevTools opens the tab itself on a PUT to /json/new, with the page url as the raw
            // query, as a user's new tab would be.
            new WebClient().UploadString("http://127.0.0.1:" + Environment.GetEnvironmentVariable("ELTAREN_BROWSER_PORT") + "/json/new?" + Site + page, "PUT", "");
            Browser.WaitPage("[" + Spec("body") + "]", 10000, null);
        }

        /// <summary>
        /// Waits up to 10 s for a body, so the next command runs against the loaded page.
        /// </summary>
        public void Go(string page) => Browser.GoURL(Site + page, true, "[" + Spec("body") + "]", 10000, null);

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // Holds the answer 4 s: long enough for Stop to cancel the navigation before
                    // any page arrives.
                    if (c.Request.Url.AbsolutePath == "/slow.html")
                    {
                        SlowRequested.Set();
                        Thread.Sleep(4000);
                    }
                    // An unknown path leaves body null and gets a 404 with "not found"; the
                    // download test relies on that.
                    pages.TryGetValue(c.Request.Url.AbsolutePath, out string body);
                    byte[] bytes = Encoding.UTF8.GetBytes(body ?? "not found");
                    c.Response.StatusCode = body == null ? 404 : 200;
                    c.Response.ContentType = "text/html";
                    // The client may be gone, as after Stop cancels the slow page; a failed write
                    // only drops that answer.
                    try { c.Response.OutputStream.Write(bytes, 0, bytes.Length); c.Response.Close(); } catch (Exception) { }
                });
            }
        }

        /// <summary>
        /// Port 0 lets the system pick a free port; the probe is stopped so the caller can bind it.
        /// </summary>
        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            try { return ((IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
        }

        /// <summary>Ends the browser: closing its last tab ends chromium, and with it the eltarenBrowser process.</summary>
        public void Dispose()
        {
            // Close is repeated until it throws, meaning the browser is no longer active: each
            // call ends one tab, up to 20 tries over 10 s.
            for (int i = 0; i < 20 && Message(() => Browser.Close(null)) == null; i++)
                Thread.Sleep(500);
            listener.Stop();
            // Recursive, as screenshots and downloads are left in it.
            Directory.Delete(Dir, true);
        }
    }

    public class BrowserTests : IClassFixture<BrowserFixture>
    {
        static readonly string Body = Spec("body"), Second = "[" + Spec("div", "{\"id\":\"second\"}") + "]";
        readonly BrowserFixture f;

        public BrowserTests(BrowserFixture fixture) { f = fixture; }

        [Fact]
        public void CreateBindAndIsRunning_EveryCommandBeforeCreateSaysNotActive()
        {
            Assert.All(f.BeforeCreate, m => Assert.Equal("InternalBrowser is not active", m));
            Assert.Equal(1, f.GreetingAfterCreate);   // the created tab shows the url given to Create
            Assert.True(Browser.Bind(5000, null));
            Assert.True(Browser.IsRunning(null));
        }

        [Fact]
        public void GoUrlWithAndWithoutWait_WaitPage_GetUrlTitleAndHtml()
        {
            // Without a wait GoURL answers 0 at once, so WaitPage does the waiting.
            Assert.Equal(0, Browser.GoURL(f.Site + "two.html", false, null, 10000, null));
            Assert.Equal(1, Browser.WaitPage(Second, 10000, null));
            Assert.Equal(f.Site + "two.html", Browser.GetURL(null));
            Assert.Equal("Page Two", Browser.GetTitle(null));
            Assert.Contains("<div id=\"second\">Second page</div>", Browser.GetHTML(null));
            // Leading specs found: the second <p class="big"> is, <p id="none"> is not, so the third does not count.
            string big1 = Spec("p", "{\"class\":\"big\"}", 1), specs = "[" + big1 + "," + Spec("p", "{\"id\":\"none\"}") + "," + Body + "]";
            Assert.Equal(1, Browser.GoURL(f.Site + "one.html", true, specs, 3000, null));
            // Both specs are there this time, so the count is 2.
            Assert.Equal(2, Browser.WaitPage("[" + Body + "," + big1 + "]", 3000, null));
        }

        [Fact]
        public void SwitchTabByUrlAndTitle_OtherTypeAndNoMatchThrow()
        {
            f.Go("one.html");
            f.OpenTab("two.html");
            Assert.True(Browser.SwitchTab("url", f.Site + "one.html", null));
            Assert.Equal("Page One", Browser.GetTitle(null));
            Assert.True(Browser.SwitchTab("title", "Page Two", null));
            Assert.Equal(f.Site + "two.html", Browser.GetURL(null));
            Assert.Equal("Not supported type", Message(() => Browser.SwitchTab("index", "0", null)));
            Assert.Equal("can not query tab by url", Message(() => Browser.SwitchTab("url", f.Site + "none.html", null)));
        }

        [Fact]
        public void CloseClosesTheActiveTab()
        {
            f.Go("one.html");
            // The query gives this tab a url no other test opens, so after Close no tab can match
            // it.
            f.OpenTab("two.html?close");
            Assert.Equal(f.Site + "two.html?close", Browser.GetURL(null));
            Browser.Close(null);
            // A moment for the closed tab to leave the list SwitchTab searches.
            Thread.Sleep(500);
            Assert.Equal("can not query tab by url", Message(() => Browser.SwitchTab("url", f.Site + "two.html?close", null)));
            Assert.Equal("Page One", Browser.GetTitle(null));
        }

        [Fact]
        public void ShowHideAndSetSize()
        {
            f.Go("one.html");
            try
            {
                // Under Xvfb without a window manager a minimize request is not carried out; Show gives back a normal, visible window.
                Browser.Hide(null);
                Browser.Show(null);
                // The page learns of its window's state a moment after the window changes.
                object state = null;
                for (int i = 0; i < 30 && !"visible".Equals(state); i++, Thread.Sleep(100))
                    state = Browser.RunJS("function(){ return document.visibilityState; }", true, null);
                Assert.Equal("visible", state);
                // The window takes its new size a moment later, hence the pause before reading
                // outerWidth.
                Browser.SetSize(600, 400, false, null);
                Thread.Sleep(500);
                Assert.Equal("600x400", Browser.RunJS("function(){ return outerWidth + 'x' + outerHeight; }", true, null));
            }
            finally
            {
                // Puts back the size the window screenshot test expects, whichever assertion
                // failed.
                Browser.SetSize(820, 520, false, null);
            }
        }

        [Fact]
        public void GoBackGoForwardRefreshAndStop()
        {
            f.Go("one.html");
            f.Go("two.html");
            Browser.GoBack(null);
            Assert.Equal(1, Browser.WaitPage(Greeting, 10000, null));
            Browser.GoForward(null);
            Assert.Equal(1, Browser.WaitPage(Second, 10000, null));
            // Refresh brings back what a script removed, so the wait cannot end on the page before the reload.
            Browser.RunJS("function(){ document.getElementById('second').remove(); }", true, null);
            Browser.Refresh(null);
            Assert.Equal(1, Browser.WaitPage(Second, 10000, null));
            // Stop cancels a navigation still waiting for its page: the tab stays where it was.
            f.SlowRequested.Reset();
            Browser.GoURL(f.Site + "slow.html", false, null, 10000, null);
            Assert.True(f.SlowRequested.Wait(10000));
            Browser.Stop(null);
            // As long as the server holds slow.html: had Stop not cancelled, the page would have
            // arrived by now and the url would differ.
            Thread.Sleep(4000);
            Assert.Equal(f.Site + "two.html", Browser.GetURL(null));
        }

        [Fact]
        public void CookiesScrollAndRunJS()
        {
            f.Go("one.html");
            Browser.SetCookies("{\"user\":\"ann\",\"lang\":\"en\"}", null);
            JObject cookies = JObject.Parse(Browser.GetCookies(null));
            Assert.Equal("ann", (string)cookies["user"]);
            Assert.Equal("en", (string)cookies["lang"]);
            Browser.SetScroll("{\"ScrollLeft\":0,\"ScrollTop\":150}", null);
            Assert.Equal(150, (int)JObject.Parse(Browser.GetScroll(null))["ScrollTop"]);
            Browser.SetScroll("not json", null);
            Assert.Equal(0, (int)JObject.Parse(Browser.GetScroll(null))["ScrollTop"]);   // bad JSON scrolls to the top
            // With no element given, the function's first argument is null, and JavaScript
            // concatenates it as "null".
            Assert.Equal("Hello:null", Browser.RunJS("function(ele, input, tabId){ return document.getElementById('greeting').textContent + ':' + ele; }", true, null));
            Assert.Equal("Script Exception", Message(() => Browser.RunJS("function(){ throw new Error('x'); }", true, null)));
        }

        [Fact]
        public void ScreenShotOfWindowAndRect_BadPathsThrow()
        {
            f.Go("one.html");
            string window = Path.Combine(f.Dir, "window.png"), rect = Path.Combine(f.Dir, "rect.png");
            Browser.ScreenShot(window, null, null);
            Browser.ScreenShot(rect, "{\"x\":100,\"y\":300,\"width\":40,\"height\":30}", null);   // in the page: pure green
            using (var bmp = new Bitmap(window))
            {
                Assert.Equal(ImageFormat.Png, bmp.RawFormat);
                // The shot comes out one pixel larger each way than the 820x520 set by SetSize.
                Assert.Equal(new Size(821, 521), bmp.Size);
            }
            using (var bmp = new Bitmap(rect))
            {
                Assert.Equal(new Size(40, 30), bmp.Size);
                // The middle of the 40x30 capture.
                Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), bmp.GetPixel(20, 15).ToArgb());
            }
            Assert.Equal("path should not be a directory", Message(() => Browser.ScreenShot(f.Dir, null, null)));
            Assert.Equal("must have a image extention", Message(() => Browser.ScreenShot(Path.Combine(f.Dir, "shot"), null, null)));
            Assert.Equal("directory not exist", Message(() => Browser.ScreenShot(Path.Combine(f.Dir, "none", "a.png"), null, null)));
        }

        [Fact]
        public void UdpLogSendsEachMessageAndClosesItsSocket()
        {
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 7845)))
            {
                // Open descriptors of this process on Linux; 100 logs must not leave 100 sockets
                // open, with 50 of slack for other threads.
                int open = Directory.GetFileSystemEntries("/proc/self/fd").Length;
                for (int i = 0; i < 100; i++)
                    WebBrowserPlugin.UdpLog.log("temp path " + i);
                Assert.InRange(Directory.GetFileSystemEntries("/proc/self/fd").Length - open, -100, 50);
                IPEndPoint from = null;
                // The first datagram sent arrives first on loopback; it is decoded with the same
                // default encoding.
                Assert.Equal("temp path 0", Encoding.Default.GetString(listener.Receive(ref from)));
            }
        }

        [Fact]
        public void DownloadSyncAndAsync_MissingFileThrows()
        {
            string sync = Path.Combine(f.Dir, "sync.bin"), async = Path.Combine(f.Dir, "async.bin");
            Browser.Download(f.Site + "file.bin", sync, true, 10000, null);
            // file.bin is 300000 ASCII characters, one UTF-8 byte each.
            Assert.Equal(300000, new FileInfo(sync).Length);
            Browser.Download(f.Site + "file.bin", async, false, 10000, null);
            // An async download returns before the file is written; 2 s is allowed for it.
            Thread.Sleep(2000);
            Assert.Equal(300000, new FileInfo(async).Length);
            // missing.bin gets the server's 404.
            Assert.StartsWith("download file error", Message(() => Browser.Download(f.Site + "missing.bin", Path.Combine(f.Dir, "m.bin"), true, 10000, null)));
        }
    }
}
