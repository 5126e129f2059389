using System;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    /// <summary>
    /// The Method names the services take; 0 is a name no branch handles.
    /// </summary>
    enum RecordCommands
    {
        /// <summary>
        /// Enum.TryParse leaves None when Method is missing or unknown. Values follow member order
        /// and travel as ints, so inserting a member renumbers those after it.
        /// </summary>
        None,
        Stop,
        Language,
        ProcessId,
        FindExtractPattern,
        ExtractDataByPattern,
        GetHtmlTableInfo,
        CVInitEnv,
        CVDetect,
        CVRecordObject,
        StepRecordText,
        StepRecordOCR,
        StepRecordScreenRect,
        StepRecordImage,
        StepRecordWindow,
        NodeGetAncestors,
        NodeGetChildren,
        NodeGetAttributeMap,
        NodeGetSelector,
        NodeRebuildSelector,
        NodeFromSelector,
        NodeHighLight,
        NodeValidateSelector,
    }

    delegate bool OutputHandler(string s);

    /// <summary>
    /// A pending answer: result holds ReqId, Method and Status; config the bits of what to record.
    /// </summary>
    class RecordMessage
    {
        public JObject result;
        /// <summary>
        /// Bits are set by WSRecorder.OnMessage per command; 0x20 is added when GetAllItems is set.
        /// </summary>
        public int config;
        public string captureSavePath;
        public int command;

        public RecordMessage(JToken reqId, int command, string captureSavePath)
        {
            this.command = command;
            this.captureSavePath = captureSavePath;
            // Method is the enum name, so a command outside the enum appears as its number. Status
            // starts at 0.
            result = new JObject
            {
                ["ReqId"] = reqId,
                ["Method"] = ((RecordCommands)command).ToString(),
                ["Status"] = 0,
            };
        }
    }

    class NodeRecordMessage : RecordMessage
    {
        public NodeRecordMessage(JToken reqId, int command, string captureSavePath) : base(reqId, command, captureSavePath) { }
    }

    class CVRecordMessage : RecordMessage
    {
        public CVRecordMessage(JToken reqId, int command, string captureSavePath) : base(reqId, command, captureSavePath) { }
    }
}
