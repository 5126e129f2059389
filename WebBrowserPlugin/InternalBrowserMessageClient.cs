using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace WebBrowserPlugin
{
    /// <summary>
    /// Speaks to the bundled browser over its DevTools endpoint on 127.0.0.1 (port from the ELTAREN_BROWSER_PORT
    /// environment variable, default 9222, the setting the browser is started with). One WebSocket goes to the
    /// browser; a tab's commands go through a session attached to its page target. Callers know tabs by int ids,
    /// the index of the DevTools target id in a list kept for the life of the client.
    /// </summary>
    class InternalBrowserMessageClient
    {
        static readonly string endpoint = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("ELTAREN_BROWSER_PORT") ?? "9222");
        const int CommandTimeout = 30000;

        // The page property each attribute name stands for; e is the element the call is made on.
        static readonly Dictionary<string, string> attrExpressions = new Dictionary<string, string>
        {
            ["url"] = "location.href",
            ["title"] = "document.title",
            ["cookie"] = "document.cookie",
            ["outerhtml"] = "e.outerHTML",
        };

        // The index-th element (from 0) of a tag name whose attributes equal every pair of attrMap.
        const string findElement = @"function(e, tagName, attrMap, index) {
            var found = Array.prototype.filter.call(document.getElementsByTagName(tagName), function(el) {
                for (var name in attrMap) if (el.getAttribute(name) !== String(attrMap[name])) return false;
                return true;
            });
            return found[index] || null;
        }";

        readonly object sync = new object();
        readonly object connecting = new object();
        WebSocket socket;
        int lastId;
        readonly Dictionary<int, JObject> answers = new Dictionary<int, JObject>();
        readonly List<string> targetIds = new List<string>();
        readonly Dictionary<string, string> sessions = new Dictionary<string, string>();

        public bool IsBrowserRunning()
        {
            return Process.GetProcessesByName("eltarenBrowser").Length > 0;
        }

        public bool Connect(int timeoutMs)
        {
            lock (connecting)
            {
                if (socket != null && socket.ReadyState == WebSocketState.Open)
                    return true;
                try
                {
                    var ws = new WebSocket((string)GetJson("/json/version", timeoutMs)["webSocketDebuggerUrl"]);
                    ws.Log.Output = (data, file) => { };
                    ws.OnMessage += OnMessage;
                    ws.OnClose += (sender, e) => { lock (sync) { if (socket == ws) socket = null; Monitor.PulseAll(sync); } };
                    ws.Connect();
                    if (ws.ReadyState != WebSocketState.Open)
                        return false;
                    lock (sync)
                    {
                        socket = ws;
                        sessions.Clear();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    UdpLog.log(ex.ToString());
                    return false;
                }
            }
        }

        /// <summary>The first page target of /json/list, which lists the most recently active first.</summary>
        public int GetActiveTab()
        {
            JToken page = Pages().FirstOrDefault();
            return page == null ? -1 : TabId((string)page["id"]);
        }

        public JArray QueryTab(string url, string title)
        {
            return new JArray(Pages().Where(p => (url != null && (string)p["url"] == url) || (title != null && (string)p["title"] == title))
                .Select(p => TabId((string)p["id"])));
        }

        public int GetWindowId(int tabId)
        {
            return (int)Call("Browser.getWindowForTarget", new JObject { ["targetId"] = targetIds[tabId] })["windowId"];
        }

        /// <summary>Brings a minimized window back and activates the most recently active tab in it.</summary>
        public void SetWindowFocused(int winId)
        {
            if ((string)Call("Browser.getWindowBounds", new JObject { ["windowId"] = winId })["bounds"]["windowState"] == "minimized")
                SetWindowState(winId, "normal");
            int tabId = Pages().Select(p => TabId((string)p["id"])).FirstOrDefault(t => GetWindowId(t) == winId);
            ActivateTab(tabId);
        }

        public void ActivateTab(int tabId)
        {
            Call("Target.activateTarget", new JObject { ["targetId"] = targetIds[tabId] });
        }

        public void CloseTab(int tabId)
        {
            Call("Target.closeTarget", new JObject { ["targetId"] = targetIds[tabId] });
        }

        public void SetWindowState(int winId, string state)
        {
            Call("Browser.setWindowBounds", new JObject { ["windowId"] = winId, ["bounds"] = new JObject { ["windowState"] = state } });
        }

        public void SetWindowSize(int winId, int width, int height)
        {
            Call("Browser.setWindowBounds", new JObject { ["windowId"] = winId, ["bounds"] = new JObject { ["width"] = width, ["height"] = height } });
        }

        public void Navigation(int tabId, string url)
        {
            Call("Page.navigate", new JObject { ["url"] = url }, Session(tabId));
        }

        /// <summary>forward, back, reload and stop answer 1 once asked; isready answers 1 once the page has loaded.</summary>
        public int Navigation(string action, int tabId)
        {
            switch (action)
            {
                case "forward":
                case "back":
                    Run(tabId, "", "function(e) { history." + action + "(); }", true);
                    return 1;
                case "reload":
                    Call("Page.reload", null, Session(tabId));
                    return 1;
                case "stop":
                    Call("Page.stopLoading", null, Session(tabId));
                    return 1;
                case "isready":
                    JObject state = Run(tabId, "", "function(e) { return document.readyState; }", true);
                    return state != null && (string)state["value"] == "complete" ? 1 : 0;
            }
            return 0;
        }

        public string GetElementId(int tabId, string tagName, JToken attrMap, int index)
        {
            JObject element = Run(tabId, "", findElement, false, tagName, attrMap ?? new JObject(), index);
            return (string)element?["objectId"];
        }

        public string GetRootDocument(int tabId)
        {
            return (string)Run(tabId, "", "function(e) { return document.documentElement; }", false)?["objectId"];
        }

        public string GetElementAttr(int tabId, string elementId, string attr)
        {
            return (string)Run(tabId, elementId, "function(e) { return " + attrExpressions[attr] + "; }", true)?["value"];
        }

        public void SetElementAttr(int tabId, string elementId, string attr, string value)
        {
            Run(tabId, elementId, "function(e, value) { " + attrExpressions[attr] + " = value; }", true, value);
        }

        /// <summary>Calls script, a function, with (element, input, tabId); null when it throws.</summary>
        public JToken ExecuteScript(int tabId, string elementId, string script, string input)
        {
            JObject result = Run(tabId, elementId, script, true, input, tabId);
            return result == null ? null : result["value"] ?? JValue.CreateNull();
        }

        /// <summary>
        /// Calls function in the tab with the element of elementId (null for "") and args; answers the DevTools
        /// RemoteObject of its result (by value or as an object id), or null when it throws or the page cannot run it
        /// (a page between two documents while it loads).
        /// </summary>
        JObject Run(int tabId, string elementId, string function, bool byValue, params JToken[] args)
        {
            JObject answer;
            try
            {
                if (string.IsNullOrEmpty(elementId))
                {
                    string call = "(" + function + ")(" + string.Join(", ", new[] { "null" }.Concat(args.Select(a => a.ToString(Formatting.None)))) + ")";
                    answer = Call("Runtime.evaluate", new JObject { ["expression"] = call, ["returnByValue"] = byValue }, Session(tabId));
                }
                else
                {
                    answer = Call("Runtime.callFunctionOn", new JObject
                    {
                        ["objectId"] = elementId,
                        ["functionDeclaration"] = "function() { return (" + function + ").apply(null, [this].concat(Array.prototype.slice.call(arguments))); }",
                        ["arguments"] = new JArray(args.Select(a => new JObject { ["value"] = a })),
                        ["returnByValue"] = byValue,
                    }, Session(tabId));
                }
            }
            catch (Exception ex)
            {
                UdpLog.log(ex.ToString());
                return null;
            }
            return answer["exceptionDetails"] != null ? null : (JObject)answer["result"];
        }

        IEnumerable<JToken> Pages()
        {
            return ((JArray)GetJson("/json/list", CommandTimeout)).Where(t => (string)t["type"] == "page");
        }

        int TabId(string targetId)
        {
            lock (sync)
            {
                if (!targetIds.Contains(targetId))
                    targetIds.Add(targetId);
                return targetIds.IndexOf(targetId);
            }
        }

        string Session(int tabId)
        {
            string targetId = targetIds[tabId];
            lock (sync)
            {
                if (sessions.TryGetValue(targetId, out string sessionId))
                    return sessionId;
            }
            string id = (string)Call("Target.attachToTarget", new JObject { ["targetId"] = targetId, ["flatten"] = true })["sessionId"];
            lock (sync)
                sessions[targetId] = id;
            return id;
        }

        /// <summary>
        /// Sends one DevTools command and waits for its answer; a protocol error throws its message. A page between two
        /// documents answers "Not attached to an active page" for a moment: the command is sent again for up to 2 s.
        /// </summary>
        JObject Call(string method, JObject parameters, string sessionId = null)
        {
            for (int attempt = 0; ; attempt++)
            {
                JObject answer;
                lock (sync)
                {
                    WebSocket ws = socket;
                    if (ws == null)
                        throw new Exception("InternalBrowser connection is closed");
                    int id = ++lastId;
                    var message = new JObject { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JObject() };
                    if (sessionId != null)
                        message["sessionId"] = sessionId;
                    ws.Send(message.ToString(Formatting.None));
                    DateTime t0 = DateTime.Now;
                    while (!answers.TryGetValue(id, out answer))
                    {
                        if (socket != ws)
                            throw new Exception("InternalBrowser connection is closed");
                        if (!Monitor.Wait(sync, Math.Max(0, CommandTimeout - (int)DateTime.Now.Subtract(t0).TotalMilliseconds)))
                            throw new Exception(method + " timeout");
                    }
                    answers.Remove(id);
                }
                if (answer["error"] == null)
                    return (JObject)answer["result"];
                if ((string)answer["error"]["message"] != "Not attached to an active page" || attempt == 20)
                    throw new Exception(method + ": " + answer["error"]["message"]);
                Thread.Sleep(100);
            }
        }

        void OnMessage(object sender, MessageEventArgs e)
        {
            JObject message = JObject.Parse(e.Data);
            lock (sync)
            {
                if (message["id"] != null)
                    answers[(int)message["id"]] = message;
                else if ((string)message["method"] == "Target.detachedFromTarget")
                    sessions.Remove(sessions.FirstOrDefault(s => s.Value == (string)message["params"]["sessionId"]).Key ?? "");
                Monitor.PulseAll(sync);
            }
        }

        static JToken GetJson(string path, int timeoutMs)
        {
            var request = (HttpWebRequest)WebRequest.Create(endpoint + path);
            request.Proxy = null;
            request.Timeout = timeoutMs;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return JToken.Parse(reader.ReadToEnd());
        }
    }
}
