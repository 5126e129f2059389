using System;
using System.Collections.Generic;
using com.talvenor.recorder.core;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    /// <summary>
    /// Finds windows from selectors, the plug-in modules that serve them, and scrapes data from pages.
    /// </summary>
    static class PluginManager
    {
        public static List<PluginModule> Modules => throw new NotImplementedException();
        public static IntPtr MatchWindow(JObject jSelector) => throw new NotImplementedException();
        public static int MatchPluginModule(IntPtr hWnd) => throw new NotImplementedException();
        public static void OnFindExtractPattern(ref RecordMessage msg, JObject sample1, JObject sample2) => throw new NotImplementedException();
        public static void OnGetTableInfo(ref RecordMessage msg, JObject sample) => throw new NotImplementedException();
        public static void OnExtractDataByPattern(ref RecordMessage msg, JObject root, int extractTable, JArray columns) => throw new NotImplementedException();
    }
}
