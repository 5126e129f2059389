using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UIRobotCore
{
    /// <summary>
    /// The option JSON of a runtime call; keys are the field names, enum values are read
    /// case-insensitively and sKeyModifiers may be a string or an array of names.
    /// </summary>
    class OptionalArgs
    {
        public Common.MouseCursorPosition sCursorPosition = Common.MouseCursorPosition.Center;
        public int iCursorOffsetX;
        public int iCursorOffsetY;
        public Common.SimulateMode sSimulate = Common.SimulateMode.UIA;
        public string sKeyModifiers;
        public int iDelayBefore;
        public int iDelayAfter;
        public bool bSetForeground;

        public OptionalArgs(string option)
        {
            if (string.IsNullOrEmpty(option))
                return;
            JObject obj = JObject.Parse(option);
            // An array of modifiers is kept as its JSON text, which is what FillKeyList reads.
            if (obj["sKeyModifiers"] is JArray keys)
                obj["sKeyModifiers"] = keys.ToString(Formatting.None);
            using (JsonReader reader = obj.CreateReader())
                JsonSerializer.CreateDefault().Populate(reader, this);
        }
    }
}
