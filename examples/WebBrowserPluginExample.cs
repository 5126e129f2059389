using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebBrowserPlugin;

namespace Examples
{
    /// <summary>
    /// The plug-in host's part for WebBrowserPlugin: serves two pages and a file on 127.0.0.1, then calls
    /// InternalBrowserControl's commands in turn against the bundled browser and prints what each answers.
    /// </summary>
    static class WebBrowserPluginExample
    {
        /// <summary>
        /// Path and body pairs in one flat array. Paths sit at even indices, and Serve reads the
        /// body at the index after the path. A body equal to a requested path would be taken as a
        /// path.
        /// </summary>
        static readonly string[] pages =
        {
            "/one.html", "<!DOCTYPE html><html><head><title>Page One</title></head><body style='margin:0;background:#00ff00;height:3000px'>" +
                "<p id='greeting' class='big'>Hello</p><p class='big'>World</p><a href='two.html'>next</a></body></html>",
            "/two.html", "<!DOCTYPE html><html><head><title>Page Two</title></head><body><div id='second'>Second page</div></body></html>",
            "/file.txt", "downloaded content",
        };

        public static void Run()
        {
            // The host runs from its own folder, where browser/eltarenBrowser.exe lies.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // The server is started before Create, so the first navigation finds it listening.
            string site = Serve();
            string one = site + "one.html", two = site + "two.html";
            // Two descriptions. No page has a p with id "none", so the second never matches.
            string spec = "[{\"html\":{\"tagName\":\"p\",\"attrMap\":{\"class\":\"big\"},\"index\":1}},{\"html\":{\"tagName\":\"p\",\"attrMap\":{\"id\":\"none\"},\"index\":0}}]";
            string second = "[{\"html\":{\"tagName\":\"div\",\"attrMap\":{\"id\":\"second\"},\"index\":0}}]";
            string dir = Path.Combine(Path.GetTempPath(), "browser-example");
            Directory.CreateDirectory(dir);

            Show("IsRunning before Create", () => InternalBrowserControl.IsRunning(null));
            Show("Create " + one, () => InternalBrowserControl.Create(30000, one, null));
            Show("Bind", () => InternalBrowserControl.Bind(10000, null));
            Show("IsRunning", () => InternalBrowserControl.IsRunning(null));
            Show("WaitPage (2 specs, 2nd missing)", () => InternalBrowserControl.WaitPage(spec, 3000, null));
            Show("GetURL", () => InternalBrowserControl.GetURL(null));
            Show("GetTitle", () => InternalBrowserControl.GetTitle(null));
            Show("GetHTML", () => InternalBrowserControl.GetHTML(null));
            // With false and no spec, GoURL does not wait; the WaitPage on the next line waits for
            // #second instead.
            Show("GoURL two.html, no wait", () => InternalBrowserControl.GoURL(two, false, null, 10000, null));
            Show("WaitPage", () => InternalBrowserControl.WaitPage(second, 10000, null));
            Show("GetTitle", () => InternalBrowserControl.GetTitle(null));
            // GoBack answers nothing, so WaitPage's answer is printed. Page one has p elements and
            // page two has none.
            Show("GoBack", () => { InternalBrowserControl.GoBack(null); return InternalBrowserControl.WaitPage("[{\"html\":{\"tagName\":\"p\",\"attrMap\":{},\"index\":0}}]", 10000, null); });
            Show("GetTitle", () => InternalBrowserControl.GetTitle(null));
            Show("GoForward", () => { InternalBrowserControl.GoForward(null); return InternalBrowserControl.WaitPage(second, 10000, null); });
            Show("GetTitle", () => InternalBrowserControl.GetTitle(null));
            // Commands that answer nothing return "done" so Show has something to print.
            Show("Refresh", () => { InternalBrowserControl.Refresh(null); return "done"; });
            Show("Stop", () => { InternalBrowserControl.Stop(null); return "done"; });
            Show("GoURL one.html, wait (2 specs, 2nd missing)", () => InternalBrowserControl.GoURL(one, true, spec, 10000, null));
            Show("SetCookies", () => { InternalBrowserControl.SetCookies("{\"user\":\"ann\",\"lang\":\"en\"}", null); return "done"; });
            Show("GetCookies", () => InternalBrowserControl.GetCookies(null));
            Show("SetScroll", () => { InternalBrowserControl.SetScroll("{\"ScrollLeft\":0,\"ScrollTop\":120}", null); return "done"; });
            Show("GetScroll", () => InternalBrowserControl.GetScroll(null));
            // On page one the greeting element holds "Hello", so the answer starts with "Hello"
            // followed by the tab id.
            Show("RunJS", () => InternalBrowserControl.RunJS("function(ele, input, tabId){ return document.getElementById('greeting').textContent + ' ' + tabId; }", true, null));
            Show("SetSize 700x400", () => { InternalBrowserControl.SetSize(700, 400, false, null); return "done"; });
            Show("SetSize 820x520", () => { InternalBrowserControl.SetSize(820, 520, false, null); return "done"; });
            Show("Hide", () => { InternalBrowserControl.Hide(null); return "done"; });
            Show("Show", () => { InternalBrowserControl.Show(null); return "done"; });
            // Page one's body is #00ff00 with no margin, so a content pixel reads back as plain
            // green.
            Show("ScreenShot window", () => { InternalBrowserControl.ScreenShot(Path.Combine(dir, "window.png"), null, null); return Describe(Path.Combine(dir, "window.png")); });
            // Describe reads the file back, showing whether the saved image has the 40x30 size
            // asked for.
            Show("ScreenShot rect", () => { InternalBrowserControl.ScreenShot(Path.Combine(dir, "rect.png"), "{\"x\":100,\"y\":200,\"width\":40,\"height\":30}", null); return Describe(Path.Combine(dir, "rect.png")); });
            // This and the next two lines pass a directory, a name with no extension and a missing
            // folder. Each prints "done" only when ScreenShot does not throw.
            Show("ScreenShot to a directory", () => { InternalBrowserControl.ScreenShot(dir, null, null); return "done"; });
            Show("ScreenShot without extension", () => { InternalBrowserControl.ScreenShot(Path.Combine(dir, "shot"), null, null); return "done"; });
            Show("ScreenShot into a missing folder", () => { InternalBrowserControl.ScreenShot(Path.Combine(dir, "none", "a.png"), null, null); return "done"; });
            // The file is read back; it should hold "downloaded content".
            Show("Download sync", () => { InternalBrowserControl.Download(site + "file.txt", Path.Combine(dir, "file.txt"), true, 10000, null); return File.ReadAllText(Path.Combine(dir, "file.txt")); });
            // The async download gets one second. If the file is not there by then, ReadAllText
            // throws and Show prints the error.
            Show("Download async", () => { InternalBrowserControl.Download(site + "file.txt", Path.Combine(dir, "async.txt"), false, 10000, null); Thread.Sleep(1000); return File.ReadAllText(Path.Combine(dir, "async.txt")); });
            // The server answers missing.txt with 404.
            Show("Download a missing file", () => { InternalBrowserControl.Download(site + "missing.txt", Path.Combine(dir, "missing.txt"), true, 10000, null); return "done"; });
            // A second tab, opened as a user would (DevTools' /json/new on the port the browser is started with).
            string devTools = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("ELTAREN_BROWSER_PORT") ?? "9222") + "/";
            // DevTools takes the new tab's url after "?". The request is sent as PUT, and the url
            // field of the JSON answer is printed.
            Show("Open a second tab", () => JObject.Parse(new WebClient().UploadString(devTools + "json/new?" + two, "PUT", ""))["url"]);
            Show("WaitPage", () => InternalBrowserControl.WaitPage(second, 10000, null));
            Show("GetTitle", () => InternalBrowserControl.GetTitle(null));
            Show("SwitchTab by title Page One", () => InternalBrowserControl.SwitchTab("title", "Page One", null));
            Show("GetTitle", () => InternalBrowserControl.GetTitle(null));
            Show("GetURL", () => InternalBrowserControl.GetURL(null));
            Show("SwitchTab by url two.html", () => InternalBrowserControl.SwitchTab("url", two, null));
            Show("GetTitle", () => InternalBrowserControl.GetTitle(null));
            // No tab shows none.html, so this switch has nothing to match.
            Show("SwitchTab by url none.html", () => InternalBrowserControl.SwitchTab("url", site + "none.html", null));
            // The index is passed as a string, like the other switch values.
            Show("SwitchTab by index", () => InternalBrowserControl.SwitchTab("index", "0", null));
            // Two tabs are open, so two Close calls are needed.
            Show("Close", () => { InternalBrowserControl.Close(null); return "done"; });
            Show("GetTitle", () => InternalBrowserControl.GetTitle(null));
            // The two-second wait gives the browser time to exit before IsRunning is asked.
            Show("Close", () => { InternalBrowserControl.Close(null); Thread.Sleep(2000); return "done"; });
            Show("IsRunning after the last tab closed", () => InternalBrowserControl.IsRunning(null));
        }

        /// <summary>
        /// Every throw is caught so that one failing command does not stop the rest. Only the first
        /// line of the message is printed.
        /// </summary>
        static void Show(string command, Func<object> call)
        {
            try
            {
                Console.WriteLine(command + " -> " + call());
            }
            catch (Exception ex)
            {
                Console.WriteLine(command + " throws: " + ex.Message.Split('\n')[0]);
            }
        }

        /// <summary>A screenshot's size, format and middle pixel.</summary>
        static string Describe(string path)
        {
            // A Bitmap loaded from a file keeps that file locked until it is disposed.
            using (Bitmap bmp = new Bitmap(path))
                return path + ": " + bmp.Width + "x" + bmp.Height + (bmp.RawFormat.Equals(ImageFormat.Png) ? " PNG" : "") + ", middle pixel " + bmp.GetPixel(bmp.Width / 2, bmp.Height / 2);
        }

        /// <summary>Serves pages on a free port of 127.0.0.1 and answers the site's root url.</summary>
        static string Serve()
        {
            // Port 0 makes the OS pick a free port. The probe is stopped so that HttpListener can
            // bind the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string site = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            HttpListener listener = new HttpListener();
            // HttpListener prefixes must end in "/", which site does.
            listener.Prefixes.Add(site);
            listener.Start();
            // A background thread does not keep the process alive. Its loop never ends on its own.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // A path is found at index i, and its body is at i + 1. Any other path gets a
                    // 404.
                    int i = Array.IndexOf(pages, context.Request.Url.AbsolutePath);
                    byte[] body = Encoding.UTF8.GetBytes(i >= 0 ? pages[i + 1] : "not found");
                    context.Response.StatusCode = i >= 0 ? 200 : 404;
                    // The type follows the extension even for a 404, so none.html is answered as
                    // text/html.
                    context.Response.ContentType = context.Request.Url.AbsolutePath.EndsWith(".html") ? "text/html" : "text/plain";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return site;
        }
    }
}
