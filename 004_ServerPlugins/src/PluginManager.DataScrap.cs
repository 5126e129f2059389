using System;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    static partial class PluginManager
    {
        public static void OnFindExtractPattern(ref RecordMessage msg, JObject sample1, JObject sample2) => throw new NotImplementedException();
        public static void OnGetTableInfo(ref RecordMessage msg, JObject sample) => throw new NotImplementedException();
        public static void OnExtractDataByPattern(ref RecordMessage msg, JObject root, int extractTable, JArray columns) => throw new NotImplementedException();
    }
}
