using System;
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
using WebBrowserPlugin;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Serves the test pages on 127.0.0.1, checks the commands before Create, then starts one browser for the class.</summary>
    public class BrowserFixture : IDisposable
    {
        public readonly string Site, DevTools, Dir;
        public readonly string[] BeforeCreate;
        readonly HttpListener listener = new HttpListener();

        public BrowserFixture()
        {
            // The browser's DevTools port (the setting the launcher and the client read): a free one, so runs do not clash.
            Environment.SetEnvironmentVariable("ELTAREN_BROWSER_PORT", FreePort().ToString());
            DevTools = "http://127.0.0.1:" + Environment.GetEnvironmentVariable("ELTAREN_BROWSER_PORT") + "/";
            Site = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Site);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            Dir = Path.Combine(Path.GetTempPath(), "browser-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            BeforeCreate = new Func<object>[] { () => InternalBrowserControl.Bind(1000, null), () => InternalBrowserControl.GetURL(null),
                () => InternalBrowserControl.GoURL(Site, false, null, 1000, null), () => InternalBrowserControl.SwitchTab("url", Site, null) }
                .Select(Message).ToArray();
            InternalBrowserControl.Create(30000, Site + "one.html", null);
        }

        public static string Message(Func<object> call)
        {
            try { call(); return null; }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>Opens a tab as a user would (DevTools' /json/new) and waits for its page.</summary>
        public void OpenTab(string page)
        {
            var client = new WebClient();
            client.UploadString(DevTools + "json/new?" + Site + page, "PUT", "");
            InternalBrowserControl.WaitPage("[{\"html\":{\"tagName\":\"body\",\"attrMap\":{},\"index\":0}}]", 10000, null);
        }

        public void Go(string page) => InternalBrowserControl.GoURL(Site + page, true, "[{\"html\":{\"tagName\":\"body\",\"attrMap\":{},\"index\":0}}]", 10000, null);

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    string path = context.Request.Url.AbsolutePath, body = null;
                    if (path == "/one.html")
                        body = "<!DOCTYPE html><html><head><title>Page One</title></head><body style='margin:0;background:#00ff00;height:3000px'>" +
                            "<p id='greeting' class='big'>Hello</p><p class='big'>World</p></body></html>";
                    else if (path == "/two.html")
                        body = "<!DOCTYPE html><html><head><title>Page Two</title></head><body><div id='second'>Second page</div></body></html>";
                    else if (path == "/slow.html")
                    {
                        Thread.Sleep(4000);
                        body = "<!DOCTYPE html><html><head><title>Slow</title></head><body>slow</body></html>";
                    }
                    else if (path == "/file.bin")
                        body = new string('x', 300000);
                    byte[] bytes = Encoding.UTF8.GetBytes(body ?? "not found");
                    context.Response.StatusCode = body == null ? 404 : 200;
                    context.Response.ContentType = path.EndsWith(".html") ? "text/html" : "application/octet-stream";
                    try { context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close(); } catch (Exception) { }
                });
            }
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Ends the browser: closing its last tab ends chromium, and with it the eltarenBrowser process.</summary>
        public void Dispose()
        {
            for (int i = 0; i < 20 && Process.GetProcessesByName("eltarenBrowser").Length > 0; i++)
            {
                Message(() => { InternalBrowserControl.Close(null); return null; });
                Thread.Sleep(500);
            }
            listener.Stop();
            Directory.Delete(Dir, true);
        }
    }

    public class BrowserTests : IClassFixture<BrowserFixture>
    {
        const string Body = "{\"html\":{\"tagName\":\"body\",\"attrMap\":{},\"index\":0}}";
        readonly BrowserFixture f;

        public BrowserTests(BrowserFixture fixture) { f = fixture; }

        [Fact]
        public void CreateBindAndIsRunning_EveryCommandBeforeCreateSaysNotActive()
        {
            Assert.All(f.BeforeCreate, m => Assert.Equal("InternalBrowser is not active", m));
            Assert.True(InternalBrowserControl.Bind(5000, null));
            Assert.True(InternalBrowserControl.IsRunning(null));
        }

        [Fact]
        public void GoUrlWithAndWithoutWait_WaitPage_GetUrlTitleAndHtml()
        {
            Assert.Equal(0, InternalBrowserControl.GoURL(f.Site + "two.html", false, null, 10000, null));
            Assert.Equal(1, InternalBrowserControl.WaitPage("[{\"html\":{\"tagName\":\"div\",\"attrMap\":{\"id\":\"second\"},\"index\":0}}]", 10000, null));
            Assert.Equal(f.Site + "two.html", InternalBrowserControl.GetURL(null));
            Assert.Equal("Page Two", InternalBrowserControl.GetTitle(null));
            Assert.Contains("<div id=\"second\">Second page</div>", InternalBrowserControl.GetHTML(null));
            // Leading specs found: the second <p class="big"> is, <p id="none"> is not, so the third does not count.
            string specs = "[{\"html\":{\"tagName\":\"p\",\"attrMap\":{\"class\":\"big\"},\"index\":1}},{\"html\":{\"tagName\":\"p\",\"attrMap\":{\"id\":\"none\"},\"index\":0}}," + Body + "]";
            Assert.Equal(1, InternalBrowserControl.GoURL(f.Site + "one.html", true, specs, 3000, null));
            Assert.Equal(2, InternalBrowserControl.WaitPage("[" + Body + ",{\"html\":{\"tagName\":\"p\",\"attrMap\":{\"class\":\"big\"},\"index\":1}}]", 3000, null));
            Assert.Equal("Page One", InternalBrowserControl.GetTitle(null));
        }

        [Fact]
        public void SwitchTabByUrlAndTitle_OtherTypeAndNoMatchThrow()
        {
            f.Go("one.html");
            f.OpenTab("two.html");
            Assert.True(InternalBrowserControl.SwitchTab("url", f.Site + "one.html", null));
            Assert.Equal("Page One", InternalBrowserControl.GetTitle(null));
            Assert.True(InternalBrowserControl.SwitchTab("title", "Page Two", null));
            Assert.Equal(f.Site + "two.html", InternalBrowserControl.GetURL(null));
            Assert.Equal("Not supported type", BrowserFixture.Message(() => InternalBrowserControl.SwitchTab("index", "0", null)));
            Assert.Equal("can not query tab by url", BrowserFixture.Message(() => InternalBrowserControl.SwitchTab("url", f.Site + "none.html", null)));
        }

        [Fact]
        public void CloseClosesTheActiveTab()
        {
            f.Go("one.html");
            f.OpenTab("two.html");
            Assert.Equal("Page Two", InternalBrowserControl.GetTitle(null));
            InternalBrowserControl.Close(null);
            Thread.Sleep(500);
            Assert.Equal("can not query tab by url", BrowserFixture.Message(() => InternalBrowserControl.SwitchTab("url", f.Site + "two.html", null)));
            Assert.Equal("Page One", InternalBrowserControl.GetTitle(null));
        }

        [Fact]
        public void ShowHideAndSetSize()
        {
            f.Go("one.html");
            try
            {
                // Under Xvfb without a window manager a minimize request is not carried out; Show gives back a normal, visible window.
                InternalBrowserControl.Hide(null);
                InternalBrowserControl.Show(null);
                Assert.Equal("visible", InternalBrowserControl.RunJS("function(){ return document.visibilityState; }", true, null));
                InternalBrowserControl.SetSize(600, 400, false, null);
                Thread.Sleep(500);
                Assert.Equal("600x400", InternalBrowserControl.RunJS("function(){ return outerWidth + 'x' + outerHeight; }", true, null));
            }
            finally
            {
                InternalBrowserControl.SetSize(820, 520, false, null);
            }
        }

        [Fact]
        public void GoBackGoForwardRefreshAndStop()
        {
            f.Go("one.html");
            f.Go("two.html");
            InternalBrowserControl.GoBack(null);
            Assert.Equal(1, InternalBrowserControl.WaitPage("[{\"html\":{\"tagName\":\"p\",\"attrMap\":{\"id\":\"greeting\"},\"index\":0}}]", 10000, null));
            InternalBrowserControl.GoForward(null);
            Assert.Equal(1, InternalBrowserControl.WaitPage("[{\"html\":{\"tagName\":\"div\",\"attrMap\":{\"id\":\"second\"},\"index\":0}}]", 10000, null));
            InternalBrowserControl.RunJS("function(){ window.mark = 1; return 1; }", true, null);
            InternalBrowserControl.Refresh(null);
            InternalBrowserControl.WaitPage("[" + Body + "]", 10000, null);
            Assert.Equal("undefined", InternalBrowserControl.RunJS("function(){ return typeof window.mark; }", true, null));
            // Stop cancels a navigation still waiting for its page: the tab stays where it was.
            InternalBrowserControl.GoURL(f.Site + "slow.html", false, null, 10000, null);
            Thread.Sleep(1000);
            InternalBrowserControl.Stop(null);
            Thread.Sleep(4000);
            Assert.Equal(f.Site + "two.html", InternalBrowserControl.GetURL(null));
        }

        [Fact]
        public void CookiesScrollAndRunJS()
        {
            f.Go("one.html");
            InternalBrowserControl.SetCookies("{\"user\":\"ann\",\"lang\":\"en\"}", null);
            JObject cookies = JObject.Parse(InternalBrowserControl.GetCookies(null));
            Assert.Equal("ann", (string)cookies["user"]);
            Assert.Equal("en", (string)cookies["lang"]);
            InternalBrowserControl.SetScroll("{\"ScrollLeft\":0,\"ScrollTop\":150}", null);
            Assert.Equal(150, (int)JObject.Parse(InternalBrowserControl.GetScroll(null))["ScrollTop"]);
            InternalBrowserControl.SetScroll("not json", null);
            Assert.Equal(0, (int)JObject.Parse(InternalBrowserControl.GetScroll(null))["ScrollTop"]);
            Assert.Equal("Hello:null", InternalBrowserControl.RunJS("function(ele, input, tabId){ return document.getElementById('greeting').textContent + ':' + ele; }", true, null));
            Assert.Equal("Script Exception", BrowserFixture.Message(() => InternalBrowserControl.RunJS("function(){ throw new Error('x'); }", true, null)));
        }

        [Fact]
        public void ScreenShotOfWindowAndRect_BadPathsThrow()
        {
            f.Go("one.html");
            string window = Path.Combine(f.Dir, "window.png"), rect = Path.Combine(f.Dir, "rect.png");
            InternalBrowserControl.ScreenShot(window, null, null);
            InternalBrowserControl.ScreenShot(rect, "{\"x\":100,\"y\":300,\"width\":40,\"height\":30}", null);
            using (var bmp = new Bitmap(window))
            {
                Assert.Equal(ImageFormat.Png, bmp.RawFormat);
                Assert.Equal(new Size(821, 521), bmp.Size);
            }
            // The rect lies in the page, whose background is pure green.
            using (var bmp = new Bitmap(rect))
            {
                Assert.Equal(new Size(40, 30), bmp.Size);
                Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), bmp.GetPixel(20, 15).ToArgb());
            }
            Assert.Equal("path should not be a directory", BrowserFixture.Message(() => { InternalBrowserControl.ScreenShot(f.Dir, null, null); return null; }));
            Assert.Equal("must have a image extention", BrowserFixture.Message(() => { InternalBrowserControl.ScreenShot(Path.Combine(f.Dir, "shot"), null, null); return null; }));
            Assert.Equal("directory not exist", BrowserFixture.Message(() => { InternalBrowserControl.ScreenShot(Path.Combine(f.Dir, "none", "a.png"), null, null); return null; }));
        }

        [Fact]
        public void DownloadSyncAndAsync_MissingFileThrows()
        {
            string sync = Path.Combine(f.Dir, "sync.bin"), async = Path.Combine(f.Dir, "async.bin");
            InternalBrowserControl.Download(f.Site + "file.bin", sync, true, 10000, null);
            Assert.Equal(300000, new FileInfo(sync).Length);
            InternalBrowserControl.Download(f.Site + "file.bin", async, false, 10000, null);
            for (int i = 0; i < 50 && !(File.Exists(async) && new FileInfo(async).Length == 300000); i++)
                Thread.Sleep(100);
            Assert.Equal(300000, new FileInfo(async).Length);
            Assert.StartsWith("download file error", BrowserFixture.Message(() => { InternalBrowserControl.Download(f.Site + "missing.bin", Path.Combine(f.Dir, "m.bin"), true, 10000, null); return null; }));
        }
    }
}
