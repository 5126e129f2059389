/*
 * Handles recording, data-scraping and CV requests that arrive as JSON over WebSocket. OnMessage
 * reads the optional Cap/CapSavePath, Transparent and GetAllItems fields, then dispatches on
 * Method. Stop, Language, ProcessId and CVInitEnv are answered inline. The three scrape commands
 * and CVDetect are queued on the thread pool with the parsed JObject as state. Every other command
 * becomes a RecordMessage with a thread type and config bits; it is queued on DeputyServer with
 * this session's SendUTF8String as output handler, and message 1281 is posted. The class keeps no
 * node state of its own.
 */
using System;
using System.Runtime.InteropServices;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.Threading;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ErrorEventArgs = WebSocketSharp.ErrorEventArgs;

namespace ServerPlugins
{
    class WSRecorder : WebSocketBehavior
    {

        /// <summary>
        /// Tag passed to Logger.Instance.E for errors raised in this class.
        /// </summary>
        private const string CLASS_NAME = "Recorder";

        /// <summary>
        /// Runs on a thread-pool thread. For each of the three scrape commands, it wraps the
        /// request in a RecordMessage with no capture path, lets PluginManager fill the result
        /// through the ref argument, and sends that result. Any other command falls through without
        /// a reply. On an exception, the reply echoes the request's ReqId (0 if missing) and
        /// Method, with Status 1 and the exception text.
        /// </summary>
        private  void DataScrap(object state)
        {
            try
            {
                var message = ((JObject)state);
                Console.WriteLine(message.ToString());

                JToken reqId = 0;

                if (message["ReqId"] != null)
                    reqId = message["ReqId"];

                RecordCommands command;
                Enum.TryParse((string)message["Method"], out command);

                if (command == RecordCommands.FindExtractPattern)
                {
                    JObject root = (JObject)message["ScrapArgs"];
                    JObject sample1 = (JObject)root["Sample1"];
                    JObject sample2 = (JObject)root["Sample2"];

                    RecordMessage recordMessage = new RecordMessage(reqId, (int)command, null);
                    PluginManager.OnFindExtractPattern(ref recordMessage, sample1, sample2);
                    SendUTF8String(JsonConvert.SerializeObject(recordMessage.result));

                }
                else if (command == RecordCommands.GetHtmlTableInfo)
                {
                    JObject root = (JObject)message["ScrapArgs"];
                    JObject sample = (JObject)root["Sample"];

                    RecordMessage recordMessage = new RecordMessage(reqId, (int)command, null);
                    PluginManager.OnGetTableInfo(ref recordMessage, sample);
                    SendUTF8String(JsonConvert.SerializeObject(recordMessage.result));
                }
                else if (command == RecordCommands.ExtractDataByPattern)
                {
                    JObject scrapArgs = (JObject)message["ScrapArgs"];

                    JObject root = (JObject)scrapArgs["Root"];
                    // ExtractTable is required; a missing or non-integer value throws and produces
                    // the error reply.
                    int extractTable = (int)scrapArgs["ExtractTable"];


                    var columns = new JArray();

                    if (scrapArgs["Columns"] != null)
                    {
                        try
                        {
                            // Columns is used only when its text is longer than two characters. An
                            // empty array ("[]", exactly 2) keeps the new empty array, and a value
                            // that is not an array fails the cast and is swallowed, leaving the
                            // empty array too.
                            if (scrapArgs["Columns"].ToString().Length > 2)
                                columns = (JArray)scrapArgs["Columns"];
                        }
                        catch (Exception)
                        {

                        }
                    }

                    RecordMessage recordMessage = new RecordMessage(reqId, (int)command, null);

                    PluginManager.OnExtractDataByPattern(ref recordMessage, root, extractTable, columns);
                    SendUTF8String(JsonConvert.SerializeObject(recordMessage.result));
                }


            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                var result = new JObject();
                result["ReqId"] = ((JObject)state)["ReqId"] ?? 0;
                result["Method"] = ((JObject)state)["Method"];
                result["Status"] = 1;
                result["ErrorString"] = e.Message;
                SendUTF8String(JsonConvert.SerializeObject(result));
            }
        }


        /// <summary>
        /// Accepts param[0] only if it names a folder under the relative directory "lang", compared
        /// case-insensitively. On the first match, Status becomes 0, the name is stored as the
        /// client typed it, and 1328 is posted with that folder's index in GetDirectories order. No
        /// match leaves Status 1 and changes nothing. This method has no try, so exceptions reach
        /// OnMessage's catch.
        /// </summary>
        private void Language(JObject message)
        {

            JToken reqId = 0;

            if (message["ReqId"] != null)
                reqId = message["ReqId"];

            JObject result = new JObject();
            result["ReqId"] = reqId;
            result["Method"] = "Language";
            result["Status"] = 1;
            result["Action"] = "lang";

            JArray param = (JArray)message["Param"];
            string[] langDirs = Directory.GetDirectories("lang");
            for (int i = 0; i < langDirs.Length; i++)
            {
                // GetFileNameWithoutExtension drops everything after the last dot, so a folder
                // such as "a.b" is compared as "a".
                if (Path.GetFileNameWithoutExtension(langDirs[i]).Equals((string)param[0], StringComparison.OrdinalIgnoreCase))
                {
                    result["Status"] = 0;
                    DeputyServer.Instance.Language = (string)param[0];

                    DeputyServer.Instance.PostMessage(1328, i, 0);
                    break;
                }
            }





            SendUTF8String(JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// Always replies with Status 0 and the id of the current process.
        /// </summary>
        private void ProcessId(JObject message)
        {

            JToken reqId = 0;

            if (message["ReqId"] != null)
                reqId = message["ReqId"];

            JObject result = new JObject();
            result["ReqId"] = reqId;
            result["Method"] = "ProcessId";
            result["Status"] = 0;
            result["PID"] = System.Diagnostics.Process.GetCurrentProcess().Id;

            SendUTF8String(JsonConvert.SerializeObject(result));
        }

        private void CVInitEnv(JObject message)
        {

            JToken reqId = 0;

            if (message["ReqId"] != null)
                reqId = message["ReqId"];

            // The init call's return value is not read, so the reply says Status 0 whenever this
            // line does not throw.
            CVPorts.InitUiElementsCache_((string)((JArray)message["Param"])[0]);

            JObject result = new JObject();
            result["ReqId"] = reqId;
            result["Method"] = "CVInitEnv";
            result["Status"] = 0;

            SendUTF8String(JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// Param holds, in order, the UI config string, a target object, a post object and an image
        /// path. The image is locked as 32bpp ARGB, copied row by row into a byte array, and passed
        /// to DetectUiElemByAi_. That call fills targetObj and postObj. On a return of 0, the reply
        /// carries the selector, tagged with the engine version, plus the rectangle and image path.
        /// </summary>
        private void CVDetect(object state)
        {
            try
            {
                var message = ((JObject)state);
                JArray param = (JArray)message["Param"];

                var uiConfig = (string)param[0];
                var targetObj = (JObject)param[1];


                var postObj = (JObject)param[2];
                var imgPath = (string)param[3];

                Console.WriteLine("##" + imgPath);
                JToken reqId = 0;

                if (message["ReqId"] != null)
                    reqId = message["ReqId"];

                JObject result = new JObject();
                result["ReqId"] = reqId;
                result["Method"] = "CVDetect";
                result["Status"] = 1;
                result["Action"] = "cv";

                // A missing file skips detection, so the reply goes out with Status 1 and no
                // ErrorString.
                if (File.Exists(imgPath))
                {
                    var bmp = Image.FromFile(imgPath) as Bitmap;
                    BitmapData data = null;
                    try
                    {
                        // Lock the bitmap's bits.
                        data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

                        // At 32 bits per pixel each row is 4 bytes per pixel, so Stride/4 is the
                        // width. For example, 800x600 gives a stride of 3200 and 1,920,000 bytes.
                        int imgSize = data.Stride * bmp.Height;
                        var imgData = new byte[imgSize];

                        // Copy from bitmap to managed array, convert it to an image
                        System.Runtime.InteropServices.Marshal.Copy(data.Scan0, imgData, 0, imgSize);

                        double match = 0.0;

                        var parentNeedUpdate = false;
                        int ret = CVPorts.DetectUiElemByAi_(
                                                            data.Stride / 4,
                                                            bmp.Height,
                                                            imgData,
                                                            uiConfig,
                                                            parentNeedUpdate,
                                                            -1,
                                                            10000,
                                                            ref match,
                                                            targetObj,
                                                            postObj);

                        if (ret == 0)
                        {
                            targetObj["cv_engine_version"] = CVPorts.EngineVersion;
                            result["Selector"] = targetObj;
                            result["Ext"] = new JObject
                            {
                                { "rect", postObj},
                                { "img_path", imgPath},
                            };
                            result["Status"] = 0;
                        }
                        else
                        {
                            result["Status"] = 1;
                            result["ErrorString"] = CVPorts.QueryErrorString(ret);
                        }




                    }
                    catch (Exception e)
                    {
                        // A failure inside detection is only logged; the reply below is still sent
                        // with whatever Status and fields were set so far.
                        Console.WriteLine(e.Message);
                    }
                    finally
                    {
                        // Unlocking and disposing in finally releases the bitmap and the file
                        // handle Image.FromFile keeps open, even when detection throws.
                        if (data != null)
                            bmp.UnlockBits(data);
                        bmp.Dispose();
                    }
                }

                SendUTF8String(JsonConvert.SerializeObject(result));
            }
            catch (Exception e)
            {
                Console.WriteLine("JSON parse error.{0}", e);
                Logger.Instance.E(CLASS_NAME, e.Message);
                var result = new JObject();
                result["ReqId"] = ushort.MaxValue;
                result["Method"] = "unknow";
                result["Status"] = 1;
                result["Action"] = "error";


                Send(JsonConvert.SerializeObject(result));
            }
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                // Transparent and GetAllItems below are optional booleans that default to false;
                // present but non-boolean values make the casts throw.
                var message = JObject.Parse(e.Data);
                JToken reqId = 0;

                if (message["ReqId"] != null)
                    reqId = message["ReqId"];

                string capSavePath = null;
                if (message["Cap"] != null)
                {
                    capSavePath = @"temp\0.png";
                    if (message["CapSavePath"] != null)
                        capSavePath = (string)message["CapSavePath"];

                }

                bool transparent = false;
                if (message["Transparent"] != null)
                {
                    transparent = (bool)message["Transparent"];
                }

                bool getAllItems = false;
                if (message["GetAllItems"] != null)
                {
                    getAllItems = (bool)message["GetAllItems"];
                }

                RecordCommands command;
                Enum.TryParse((string)message["Method"], out command);

                if (command == RecordCommands.Stop)
                {
                    DeputyServer.Instance.PostMessage(1280, 0, 0);
                }
                else if (command == RecordCommands.Language)
                {
                    Language(message);
                }
                else if (command == RecordCommands.ProcessId)
                {
                    ProcessId(message);
                }
    

                else if (command == RecordCommands.FindExtractPattern ||
                         command == RecordCommands.ExtractDataByPattern ||
                         command == RecordCommands.GetHtmlTableInfo)
                {
                    // Scrape requests run off the WebSocket thread, and the worker sends its own
                    // reply.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(DataScrap), message);
                }
                else if (command == RecordCommands.CVInitEnv)
                {
                    CVInitEnv(message);
                }
                else if (command == RecordCommands.CVDetect)
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(CVDetect), message);
                }
                else
                {

                    // Same single-outstanding-record rule as the explorer: a busy DeputyServer
                    // sends this request to the generic error reply.
                    if (DeputyServer.Instance.RecordStatus != 0)
                        throw new Exception("Deputy busy!");

                    RecordMessage recordMessage = new RecordMessage(reqId, (int)command, capSavePath);
                    // threadType becomes the wParam of the 1281 post. The pairs per command are:
                    // Text 0/config 0, OCR 1/4, ScreenRect 1/8, Image 1/2 (after a 500 ms sleep),
                    // Window 1/4, CVRecordObject 2/16, and anything else 3/0 plus bit 1 when
                    // Transparent.
                    int threadType = 0;

                    if (command == RecordCommands.StepRecordText)
                    {
                        threadType = 0;
                        recordMessage.config = 0;
                    }
                    else if (command == RecordCommands.StepRecordOCR)
                    {
                        threadType = 1;
                        recordMessage.config = 4;
                    }
                    else if (command == RecordCommands.StepRecordScreenRect)
                    {
                        threadType = 1;
                        recordMessage.config = 8;
                    }
                    else if (command == RecordCommands.StepRecordImage)
                    {
                        // The sleep blocks this message handler for half a second before the
                        // record is queued.
                        Thread.Sleep(500);
                        threadType = 1;
                        recordMessage.config = 2;  
                    }
                    else if (command == RecordCommands.StepRecordWindow)
                    {
                        threadType = 1;
                        recordMessage.config = 4;
                    }
                    else if (command == RecordCommands.CVRecordObject)
                    {
                        // CV recording swaps in a CVRecordMessage. Each of the three checks below
                        // replies with Status 1 and returns without queuing anything. The checks
                        // are: detection already running, an empty config string or an empty
                        // target object ("{}"), and GetCvUiElements_ not returning SUCCESS.
                        recordMessage = new CVRecordMessage(reqId, (int)command, capSavePath);
                        threadType = 2;
                        recordMessage.config = 16;  // CV模式下

                        JArray param = (JArray)message["Param"];

                        if (CVPorts.Detecting)
                        {
                            recordMessage.result["Status"] = 1;
                            recordMessage.result["ErrorString"] = "cv,DeputyBusy";
                            SendUTF8String(JsonConvert.SerializeObject(recordMessage.result));
                            return;
                        }
                        // cv区域选择
                        if (string.IsNullOrEmpty((string)param[0]) ||
                            ((JObject)param[1]).ToString() == "{}")
                        {
                            recordMessage.result["Status"] = 1;
                            recordMessage.result["ErrorString"] = "cv,SelectorEmpty";
                            SendUTF8String(JsonConvert.SerializeObject(recordMessage.result));
                            return;
                        }
                        int ret = CVPorts.GetCvUiElements_((string)param[0], (JObject)param[1], (JObject)param[2]);
                        if (ret != (int)CVPorts.ErrorCode.SUCCESS)
                        {
                            recordMessage.result["Status"] = 1;
                            recordMessage.result["ErrorString"] = CVPorts.QueryErrorString(ret);
                            SendUTF8String(JsonConvert.SerializeObject(recordMessage.result));
                            return;
                        }


                    }
                    else  // empty command or NoteComment or something like.
                    {
                        threadType = 3;
                        recordMessage.config = 0;

                        if (transparent)
                            recordMessage.config |= 1;

                    }

                    // Applies to every queued command, including CV. For example, a fallback
                    // command with Transparent and GetAllItems set ends with config 1|0x20 = 0x21.
                    if (getAllItems)
                        recordMessage.config |= 0x20;

                    // As in the explorer, the record is queued, then the reply handler is
                    // registered, then 1281 is posted.
                    DeputyServer.Instance.AppendRecord(recordMessage, true);
                    DeputyServer.Instance.AppendOutputHandler(new OutputHandler(SendUTF8String));
                    DeputyServer.Instance.PostMessage(1281, threadType, 0);
                }
                

            }
            catch (Exception e2)
            {
                
                Console.WriteLine("JSON parse error.{0}", e2);
                
                Logger.Instance.E(CLASS_NAME, e2.Message);
                
                // Unlike DataScrap's error path, this reply cannot echo the request, so it uses
                // ReqId 65535 and the literal method "unknow".
                var result = new JObject();
                result["ReqId"] = ushort.MaxValue;
                result["Method"] = "unknow";
                result["Status"] = 1;
                result["Action"] = "error";


                Send(JsonConvert.SerializeObject(result));
            }
        }

        // 连接断开后会进入
        protected override void OnClose(CloseEventArgs e)
        {
            Console.WriteLine("close");
        }

        // 出现错误后会进入
        protected override void OnError(ErrorEventArgs e)
        {
            Console.WriteLine("error");
        }

        /// <summary>
        /// Returns false and closes this session's socket when Send throws. DeputyServer uses it as
        /// the OutputHandler for records queued from this session.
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
