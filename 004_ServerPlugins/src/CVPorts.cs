using System;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    public enum CV_STATUS
    {
        NONE,
        TIPS,
    }

    /// <summary>
    /// The project's wrapper of the CV engine.
    /// </summary>
    public static class CVPorts
    {
        public enum ErrorCode
        {
            SUCCESS = 0,
        }

        public static CV_STATUS Status => throw new NotImplementedException();
        public static bool Detecting => throw new NotImplementedException();
        public static string EngineVersion => throw new NotImplementedException();
        public static void InitUiElementsCache_(string path) => throw new NotImplementedException();
        public static int GetCvUiElements_(string uiConfig, JObject target, JObject post) => throw new NotImplementedException();
        public static int DetectUiElemByAi_(int width, int height, byte[] imgData, string uiConfig, bool parentNeedUpdate,
            int a, int timeoutOrMax, ref double match, JObject targetObj, JObject postObj) => throw new NotImplementedException();
        public static string QueryErrorString(int code) => throw new NotImplementedException();
    }
}
