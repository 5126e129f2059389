using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Server;

namespace ServerPlugins
{
    /// <summary>
    /// The deputy: the WebSocket services and the message loop that records steps.
    /// </summary>
    public partial class DeputyServer
    {
        private static DeputyServer _instance;
        private readonly object _lock = new object();
        private readonly List<OutputHandler> _outputHandlers = new List<OutputHandler>();
        private readonly HighlightFrame _highlight = new HighlightFrame();
        private Control _loop;
        private WebSocketServer _server;
        private RecordMask _mask;
        private RecordMessage _record;
        private int _recordStatus;
        private int _threadType;
        private string _highLightRect;
        private string _language = "en-US";
        private JObject _strings;

        public static DeputyServer Instance => _instance;

        /// <summary>The screen's scale in percent (96 dpi is 100).</summary>
        public int CurrentDPIScale
        {
            get
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    return (int)Math.Round(g.DpiX * 100 / 96);
            }
        }

        /// <summary>0 idle; 1 a record is pending; 2 its mask (or CV mode) is up, waiting for the user.</summary>
        public int RecordStatus => _recordStatus;

        /// <summary>"left,top,width,height," of the frame that message 1329 shows.</summary>
        public string HighLightRect { set => _highLightRect = value; }

        /// <summary>The name of the lang/ folder that message 1328 switches to.</summary>
        public string Language { set => _language = value; }

        /// <summary>
        /// Starts the services on 127.0.0.1:port, /Recorder and /Explorer. The calling thread must run
        /// the WinForms message loop (Application.Run) that PostMessage hands the messages to.
        /// </summary>
        internal static DeputyServer Start(int port)
        {
            var deputy = new DeputyServer();
            deputy._loop = new Control();
            IntPtr handle = deputy._loop.Handle;   // BeginInvoke needs the handle, made on this thread
            deputy._mask = new RecordMask(deputy);
            deputy._strings = LoadStrings(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang", deputy._language));
            _instance = deputy;

            deputy._server = new WebSocketServer(IPAddress.Loopback, port);
            deputy._server.AddWebSocketService<WSRecorder>("/Recorder");
            deputy._server.AddWebSocketService<WSExplorer>("/Explorer");
            deputy._server.Start();
            return deputy;
        }

        /// <summary>
        /// Hands a message to the loop: 1280 stop the pending record; 1281 start recording (wParam the
        /// thread type: 0 text, 1 screen, 2 CV, 3 element); 1328 switch language (wParam the index of
        /// the folder under lang/); 1329 highlight on (wParam 1, at HighLightRect) or off (0).
        /// </summary>
        public void PostMessage(int msg, int wParam, int lParam)
        {
            _loop.BeginInvoke((Action)(() => OnMessage(msg, wParam, lParam)));
        }

        private void OnMessage(int msg, int wParam, int lParam)
        {
            try
            {
                switch (msg)
                {
                    case 1280:
                        QuitDirectly(1, null);
                        break;
                    case 1281:
                        BeginRecord(wParam);
                        break;
                    case 1328:
                        _strings = LoadStrings(Directory.GetDirectories("lang")[wParam]);
                        _mask.Invalidate();
                        break;
                    case 1329:
                        if (wParam == 1)
                        {
                            int[] r = _highLightRect.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                            _highlight.ShowAround(new Rectangle(r[0], r[1], r[2], r[3]));
                        }
                        else
                            _highlight.Hide();
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                if (msg == 1281)
                    QuitDirectly(1, e.Message);
            }
        }

        internal void AppendRecord(RecordMessage msg, bool newRecord)
        {
            lock (_lock)
            {
                if (newRecord)
                    _outputHandlers.Clear();
                _record = msg;
                _recordStatus = 1;
            }
        }

        internal void AppendOutputHandler(OutputHandler handler)
        {
            lock (_lock)
                _outputHandlers.Add(handler);
        }

        private void BeginRecord(int threadType)
        {
            if (_record == null)
                return;

            _threadType = threadType;
            if (threadType == 2)
                BeginCVMode();
            else
                _mask.ShowOverScreen((_record.config & 1) != 0);
            _recordStatus = 2;
        }

        /// <summary>
        /// The user's press at (sx, sy) and release at (x, y): records what is under the point. In CV mode
        /// it selects the detected box there, and OnClick(0, 0, 0, 0) confirms the selection.
        /// </summary>
        public void OnClick(int x, int y, int sx, int sy)
        {
            if (_loop.InvokeRequired)
            {
                _loop.Invoke((Action)(() => OnClick(x, y, sx, sy)));
                return;
            }

            RecordMessage msg = _record;
            if (msg == null)
                return;

            if (_threadType == 2)
            {
                if (x == 0 && y == 0 && sx == 0 && sy == 0)
                    Answer(msg, () => BuildCVRecord(msg));
                else
                    CVSelectAt(x, y);
                return;
            }

            HideMask();
            Answer(msg, () =>
            {
                RecordObject recordObject = RecordObjectAt(x, y, sx, sy);
                JObject result = msg.result;
                if (!recordObject.BuildClickRecord(msg.command, msg.config, msg.captureSavePath, ref result))
                    Refuse(msg);
                else if (msg is NodeRecordMessage)
                    WSExplorer.MakeNewNode(recordObject, ref result);
            });
        }

        /// <summary>A right click on the mask: records the window under the point.</summary>
        internal void OnRightClick(int x, int y)
        {
            RecordMessage msg = _record;
            if (msg == null)
                return;

            HideMask();
            Answer(msg, () =>
            {
                JObject result = msg.result;
                if (!RecordObjectAt(x, y, x, y).BuildRightClickRecord(msg.command, ref result))
                    Refuse(msg);
            });
        }

        /// <summary>Ends the pending record (Esc, Stop, the CV tips' cancel) with that status.</summary>
        public void QuitDirectly(int status, string errorString)
        {
            if (_loop.InvokeRequired)
            {
                _loop.Invoke((Action)(() => QuitDirectly(status, errorString)));
                return;
            }

            RecordMessage msg = _record;
            if (msg == null)
                return;

            HideMask();
            msg.result["Status"] = status;
            if (errorString != null)
                msg.result["ErrorString"] = errorString;
            Finish(msg);
        }

        internal string GetString(string key) => (string)_strings?[key] ?? key;

        private static JObject LoadStrings(string langDir) =>
            JObject.Parse(File.ReadAllText(Path.Combine(langDir, "strings.json")));

        private static RecordObject RecordObjectAt(int x, int y, int sx, int sy)
        {
            IntPtr hWnd = User32.WindowFromPhysicalPoint(x, y);
            if (PluginManager.WindowClass(hWnd) == "Internet Explorer_Server")
                return new BrowserIEObject(x, y, sx, sy);

            int moduleIndex = PluginManager.MatchPluginModule(hWnd);
            if (moduleIndex >= 0)
                return new PluginTemplateObject(PluginManager.Modules[moduleIndex], x, y, sx, sy);
            return new DesktopObject(x, y, sx, sy);
        }

        /// <summary>Hides the mask and lets the windows under it repaint, so that captures hold them.</summary>
        private void HideMask()
        {
            if (!_mask.Visible)
                return;
            _mask.Hide();
            for (int i = 0; i < 4; i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        private static void Refuse(RecordMessage msg)
        {
            msg.result["Status"] = 1;
            msg.result["ErrorString"] = "NotRecordable";
        }

        private void Answer(RecordMessage msg, Action build)
        {
            try
            {
                build();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                msg.result["Status"] = 1;
                msg.result["ErrorString"] = e.Message;
            }
            Finish(msg);
        }

        /// <summary>Sends the answer to every output handler; the deputy is free again before it goes out.</summary>
        private void Finish(RecordMessage msg)
        {
            if (_threadType == 2)
                EndCVMode();

            List<OutputHandler> handlers;
            lock (_lock)
            {
                handlers = new List<OutputHandler>(_outputHandlers);
                _outputHandlers.Clear();
                _record = null;
                _recordStatus = 0;
                _threadType = 0;
            }
            string answer = JsonConvert.SerializeObject(msg.result);
            foreach (OutputHandler handler in handlers)
                handler(answer);
        }
    }
}
