/*
 * Lets a WebSocket client walk a tree of UI nodes using integer ids. Every node handed out is
 * stored in one static list shared by all sessions, and its index in that list is the id the
 * client sends back later. Index 0 is seeded with a desktop object on a zero handle, so id 0
 * always exists and stays when the list is trimmed. OnMessage parses each JSON request, runs the
 * matching node method by its Method name, and each method replies through SendUTF8String with
 * ReqId, Method and Status. Any other command is queued on DeputyServer as a NodeRecordMessage.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using WebSocketSharp;
using WebSocketSharp.Server;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace ServerPlugins
{
    /// <summary>
    /// websocket-sharp creates a behavior instance per session, but node state lives in static
    /// fields, so an id issued to one client resolves to the same entry for every client.
    /// </summary>
    class WSExplorer:WebSocketBehavior
    {
        /// <summary>
        /// A node's id is its index here. Lookups use IndexOf, so whether a new record reuses an
        /// existing id depends on how RecordObject defines equality.
        /// </summary>
        private static List<RecordObject> _cache=new List<RecordObject>() {new DesktopObject(IntPtr.Zero, (SystemAccessibleObject)null)};
        /// <summary>
        /// Every read and write of _cache in this class takes this lock, because handlers for
        /// different sessions can run at the same time.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// When an equal entry already exists, it is overwritten with the new instance and keeps
        /// its index; otherwise the record is appended and gets Count-1. For example, with 3
        /// entries a new record gets id 3. The id is written into result["NodeId"].
        /// </summary>
        public static void MakeNewNode(RecordObject recordObject,ref JObject result)
        {
            lock(_lock)
            {
                int nodeId = _cache.IndexOf(recordObject);

                if (nodeId < 0)
                {
                    _cache.Add(recordObject);
                    nodeId = _cache.Count - 1;
                }
                else
                    _cache[nodeId] = recordObject;

                result["NodeId"] = nodeId;
            }

        }

        /// <summary>
        /// Builds the ancestor chain of a node and registers each ancestor the same way MakeNewNode
        /// does. The loop walks Ancestors from last to first, so the last entry is parented to 0
        /// and each earlier one to the id visited just before it. Inserting at the front restores
        /// list order. Example: Ancestors [A,B,C] with ids 5,6,7 gives C(parent 0), B(parent 7),
        /// A(parent 6), sent as [A,B,C].
        /// </summary>
        private void NodeGetAncestors(JObject message)
        {
            try
            {
                // ReqId defaults to 0 when absent and is echoed back so the client can match the
                // reply to its request.
                JToken reqId = 0;

                if (message["ReqId"] != null)
                    reqId = message["ReqId"];

                JObject result = new JObject();
                result["ReqId"] = reqId;
                result["Method"] = (string)message["Method"];
                // Status starts at 1 and becomes 0 only after the work succeeds, so an unknown id
                // gets a reply with Status 1 and no payload.
                result["Status"] = 1;

                // This cast throws if NodeId is missing or not an integer. The catch below only
                // logs, so no reply is sent in that case.
                int nodeId = (int)message["NodeId"];

                lock (_lock)
                {
                    // An id at or beyond Count is left as a failure reply.
                    if (nodeId < _cache.Count)
                    {
                        JArray ancestors = new JArray();
                        int lastNodeId = 0;

                        for (int i = _cache[nodeId].Ancestors.Count - 1; i >= 0; --i)
                        {
                            RecordObject recordObject = _cache[nodeId].Ancestors[i];
                            int nodeIdInCache = _cache.IndexOf(recordObject);

                            if (nodeIdInCache < 0)
                            {
                                _cache.Add(recordObject);
                                nodeIdInCache = _cache.Count - 1;
                            }
                            else
                                _cache[nodeIdInCache] = recordObject;

                            JObject obj = new JObject()
                                {
                                    {"NodeId",nodeIdInCache},
                                    {"NodeName",recordObject.NodeName},
                                    {"ParentId",lastNodeId}
                                };

                            ancestors.Insert(0, obj);

                            lastNodeId = nodeIdInCache;
                        }

                        result["Ancestors"] = ancestors;
                        result["Status"] = 0;
                    }
                }

                // The reply is sent after the lock is released.
                SendUTF8String(JsonConvert.SerializeObject(result));

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

        }

        /// <summary>
        /// Lists a node's children, registering each one and giving it the requested id as
        /// ParentId. First, a node of type "desktop" may be replaced in place by a more specific
        /// object. Window class "Internet Explorer_Server" gives a BrowserIEObject; otherwise a
        /// matching plugin module gives a PluginTemplateObject. Because the replacement keeps the
        /// same id, later requests for that id use the new object.
        /// </summary>
        private void NodeGetChildren(JObject message)
        {
            try
            {
                JToken reqId = 0;

                if (message["ReqId"] != null)
                    reqId = message["ReqId"];

                JObject result = new JObject();
                result["ReqId"] = reqId;
                result["Method"] = (string)message["Method"];
                result["Status"] = 1;

                int nodeId = (int)message["NodeId"];

                lock (_lock)
                {
                    if (nodeId < _cache.Count)
                    {
                        JArray children = new JArray();

                        Console.WriteLine("##node={0},{1}", nodeId, _cache[nodeId].NodeName);

                        StringBuilder wclass = new StringBuilder(256);
                        IntPtr hWnd = _cache[nodeId].NodeHandle;
                        // The window class name is read into a 256-character buffer and decides
                        // which replacement, if any, is made.
                        User32.GetClassName(_cache[nodeId].NodeHandle, wclass, 256);

                        // Only nodes still typed "desktop" are candidates. A node that was already
                        // replaced skips this step on later calls.
                        if (_cache[nodeId].NodeType == "desktop")
                        {
                            if (wclass.ToString() == "Internet Explorer_Server")
                            {
                                _cache[nodeId] = new BrowserIEObject(hWnd,"");
                            }
                            else
                            {
                                // A negative index means no plugin module matched the window, so
                                // the node stays as it is.
                                int moduleIndex= PluginManager.MatchPluginModule(_cache[nodeId].NodeHandle);
                                if (moduleIndex>=0)
                                {
                                    Console.WriteLine(_cache[nodeId].NodeName);
                                    _cache[nodeId] = new PluginTemplateObject(PluginManager.Modules[moduleIndex], _cache[nodeId].NodeHandle, "");
                                    Console.WriteLine(PluginManager.Modules[moduleIndex].SelectorField);
                                }
                            }
                        }

                        // Children are read from the node as it stands after any replacement
                        // above.
                        foreach (RecordObject recordObject in _cache[nodeId].Children)
                        {
                            int nodeIdInCache = _cache.IndexOf(recordObject);

                            if (nodeIdInCache < 0)
                            {
                                _cache.Add(recordObject);
                                nodeIdInCache = _cache.Count - 1;
                            }
                            else
                                _cache[nodeIdInCache] = recordObject;


                            Console.WriteLine("childNode={0}", nodeIdInCache);

                            JObject obj = new JObject()
                                {
                                    {"NodeId",nodeIdInCache},
                                    {"NodeName",recordObject.NodeName},
                                    {"ParentId",nodeId}
                                };

                            children.Add(obj);
                        }

                        result["Children"] = children;
                        result["Status"] = 0;
                    }
                }

                SendUTF8String(JsonConvert.SerializeObject(result));

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// The reply carries whatever map the node's GetAttributeMap(true) returns, with Status 0
        /// for any id inside the list.
        /// </summary>
        private void NodeGetAttributeMap(JObject message)
        {
            try
            {
                JToken reqId = 0;

                if (message["ReqId"] != null)
                    reqId = message["ReqId"];

                JObject result = new JObject();
                result["ReqId"] = reqId;
                result["Method"] = (string)message["Method"];
                result["Status"] = 1;

                int nodeId = (int)message["NodeId"];

                lock (_lock)
                {
                    if (nodeId < _cache.Count)
                    {
                        result["AttributeMap"] = _cache[nodeId].GetAttributeMap(true);
                        result["Status"] = 0;
                    }
                }

                SendUTF8String(JsonConvert.SerializeObject(result));

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Returns the node's current Selector; the only failure case is an id outside the list.
        /// </summary>
        private void NodeGetSelector(JObject message)
        {
            try
            {

                JToken reqId = 0;

                if (message["ReqId"] != null)
                    reqId = message["ReqId"];

                JObject result = new JObject();
                result["ReqId"] = reqId;
                result["Method"] = (string)message["Method"];
                result["Status"] = 1;

                int nodeId = (int)message["NodeId"];

                lock (_lock)
                {

                    if (nodeId < _cache.Count)
                    {
                        result["Selector"] = _cache[nodeId].Selector;
                        result["Status"] = 0;
                    }
                }

                SendUTF8String(JsonConvert.SerializeObject(result));

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Passes the client's Selector to the node's RebuildSelector. A null return leaves Status
        /// 1 and omits Selector from the reply.
        /// </summary>
        private void NodeRebuildSelector(JObject message)
        {
            try
            {

                JToken reqId = 0;

                if (message["ReqId"] != null)
                    reqId = message["ReqId"];

                JObject result = new JObject();
                result["ReqId"] = reqId;
                result["Method"] = (string)message["Method"];
                result["Status"] = 1;

                int nodeId = (int)message["NodeId"];

                lock (_lock)
                {

                    if (nodeId < _cache.Count)
                    {
                        JObject selector = _cache[nodeId].RebuildSelector((JObject)message["Selector"]);
                        if (selector != null)
                        {
                            result["Selector"] = selector;
                            result["Status"] = 0;
                        }
                    }
                }

                SendUTF8String(JsonConvert.SerializeObject(result));

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }


        /// <summary>
        /// The reply has no payload; Status 0 means the node's Validate accepted the supplied
        /// selector.
        /// </summary>
        private void NodeValidateSelector(JObject message)
        {
            try
            {
                JToken reqId = 0;

                if (message["ReqId"] != null)
                    reqId = message["ReqId"];

                JObject result = new JObject();
                result["ReqId"] = reqId;
                result["Method"] = (string)message["Method"];
                result["Status"] = 1;

                int nodeId = (int)message["NodeId"];

                lock (_lock)
                {

                    if (nodeId < _cache.Count)
                    {
                        if (_cache[nodeId].Validate((JObject)message["Selector"]))
                        {
                            result["Status"] = 0;
                        }
                    }
                }

                SendUTF8String(JsonConvert.SerializeObject(result));

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

        }

        /// <summary>
        /// Resolves a selector to a window through PluginManager.MatchWindow. A zero handle means
        /// no match, and the reply keeps Status 1. Otherwise the object type is chosen by the same
        /// class-name and plugin rules as NodeGetChildren, falling back to DesktopObject.
        /// MakeNewNode takes the lock itself and writes NodeId.
        /// </summary>
        private void NodeFromSelector(JObject message)
        {
            try
            {
                JToken reqId = 0;

                if (message["ReqId"] != null)
                    reqId = message["ReqId"];

                JObject result = new JObject();
                result["ReqId"] = reqId;
                result["Method"] = (string)message["Method"];
                result["Status"] = 1;

                JObject selector = (JObject)message["Selector"];

                IntPtr hWnd=PluginManager.MatchWindow(selector);
                if (hWnd!=IntPtr.Zero)
                {
                    // Errors while building or registering the node go into ErrorString, so the
                    // client still gets a reply with Status 1.
                    try
                    {
                        StringBuilder wclass = new StringBuilder(256);
                        User32.GetClassName(hWnd, wclass, 256);

                        if (wclass.ToString() == "Internet Explorer_Server")
                        {
                            MakeNewNode(new BrowserIEObject(hWnd,selector), ref result);
                        }
                        else
                        {
                            int moduleIndex = PluginManager.MatchPluginModule(hWnd);
                            if (moduleIndex<0)
                                MakeNewNode(new DesktopObject(hWnd,selector),ref result);
                            else
                                MakeNewNode(new PluginTemplateObject(PluginManager.Modules[moduleIndex],hWnd,selector), ref result);

                        }
                        result["Status"] = 0;
                    }
                    catch (Exception ex)
                    {
                        result["ErrorString"] = ex.Message;
                    }
                }

                SendUTF8String(JsonConvert.SerializeObject(result));

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// With HighLight true, the node's screen rectangle is stored on DeputyServer as
        /// "left,top,width,height," (with a trailing comma) and message 1329 is posted with wParam
        /// 1. With HighLight false, 1329 is posted with wParam 0 and the reply keeps Status 1.
        /// </summary>
        private void NodeHighLight(JObject message)
        {
            try
            {
                JToken reqId = 0;

                if (message["ReqId"] != null)
                    reqId = message["ReqId"];

                JObject result = new JObject();
                result["ReqId"] = reqId;
                result["Method"] = (string)message["Method"];
                result["Status"] = 1;

                // This cast throws when HighLight is absent, which ends in the catch with no
                // reply.
                if ((bool)message["HighLight"] == true)
                {
                    int nodeId = (int)message["NodeId"];

                    lock (_lock)
                    {
                        if (nodeId < _cache.Count)
                        {
                            Rect rect = _cache[nodeId].BoundingRectangleOfScreen;

                            // The int casts truncate toward zero; for example, Left 10.6 becomes
                            // 10.
                            DeputyServer.Instance.HighLightRect = string.Format("{0},{1},{2},{3},", (int)rect.Left, (int)rect.Top, (int)rect.Width,(int)rect.Height);
                            DeputyServer.Instance.PostMessage(1329, 1, 0);

                            result["Status"] = 0;
                        }
                    }

                }
                else
                {
                    DeputyServer.Instance.PostMessage(1329, 0, 0);
                }

                SendUTF8String(JsonConvert.SerializeObject(result));

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }


        }


        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                // A body that is not a JSON object throws here and gets the generic error reply
                // below.
                JObject message = JObject.Parse(e.Data);//小心引用了其他版本的NewtonSoft.json,比如Selenium中

                JToken reqId = 0;

                if (message["ReqId"] != null)
                    reqId = message["ReqId"];

                string capSavePath = null;
                // A capture path is set only when Cap is present, defaulting to the relative path
                // temp\0.png unless CapSavePath overrides it. Only the forwarded-command branch
                // uses it.
                if (message["Cap"] != null)
                {
                    capSavePath = @"temp\0.png";
                    if (message["CapSavePath"] != null)
                        capSavePath = (string)message["CapSavePath"];

                }


                RecordCommands command;
                // The TryParse result is not checked. An unknown or missing Method leaves command
                // at the enum's zero value, which falls to the forwarding branch.
                Enum.TryParse((string)message["Method"], out command);

                if (command == RecordCommands.NodeGetAncestors)
                {
                    this.NodeGetAncestors(message);
                }
                else if (command == RecordCommands.NodeGetChildren)
                {
                    this.NodeGetChildren(message);
                }
                else if(command==RecordCommands.NodeGetAttributeMap)
                {
                    this.NodeGetAttributeMap(message);
                }
                else if (command == RecordCommands.NodeGetSelector)
                {
                    this.NodeGetSelector(message);
                }
                else if (command == RecordCommands.NodeRebuildSelector)
                {
                    this.NodeRebuildSelector(message);
                }
                else if (command == RecordCommands.NodeFromSelector)
                {
                    this.NodeFromSelector(message);
                }
                else if (command == RecordCommands.NodeHighLight)
                {
                    this.NodeHighLight(message);
                }
                else if (command == RecordCommands.NodeValidateSelector)
                {
                    this.NodeValidateSelector(message);
                }
                else
                {

                    // Only one recording can be outstanding. While DeputyServer reports a non-zero
                    // RecordStatus, the request fails through the catch.
                    if (DeputyServer.Instance.RecordStatus != 0)
                        throw new Exception("Deputy busy!");

                    // The record is queued before the output handler is registered and message
                    // 1281 is posted, so this session's SendUTF8String is in place before the
                    // posted message goes out.
                    RecordMessage recordMessage = new NodeRecordMessage(reqId, (int)command, capSavePath);

                    DeputyServer.Instance.AppendRecord(recordMessage, true);
                    DeputyServer.Instance.AppendOutputHandler(new OutputHandler(SendUTF8String));
                    DeputyServer.Instance.PostMessage(1281, 1, 0);

                }



            }
            catch (Exception e2)
            {
                // The request may not have parsed, so the error reply uses ReqId 65535
                // (ushort.MaxValue) and the literal method "unknow".
                Console.WriteLine(e2.Message);
                var result = new JObject();
                result["ReqId"] = ushort.MaxValue;
                result["Method"] = "unknow";
                result["Status"] = 1;
                result["Action"] = "error";
                SendUTF8String(JsonConvert.SerializeObject(result));
            }



        }

        // 连接断开后会进入
        protected override void OnClose(CloseEventArgs e)
        {
            Console.WriteLine("close");
            // The trim takes the same lock as the handlers, so it cannot run in the middle of a
            // lookup-then-index sequence.
            lock (_lock)
            {
                // The nodes are shared by every client, so they go when the last one has left.
                if (_cache.Count > 1 && Sessions.Count == 0)
                    _cache.RemoveRange(1, _cache.Count - 1);
            }
        }

        // 出现错误后会进入
        protected override void OnError(ErrorEventArgs e)
        {
            Console.WriteLine("error");
            lock (_lock)
            {
                // The nodes are shared by every client, so they go when the last one has left.
                if (_cache.Count > 1 && Sessions.Count == 0)
                    _cache.RemoveRange(1, _cache.Count - 1);
            }
        }

        /// <summary>
        /// Returns false and closes this session's socket when Send throws. DeputyServer receives
        /// this method as an OutputHandler, so the result tells it whether the text was delivered.
        /// </summary>
        public bool SendUTF8String(string s)
        {
            try
            {
                Send(s);
            }
            catch (Exception)
            {
                Context.WebSocket.Close();
                return false;
            }
            return true;
        }
    }
}
