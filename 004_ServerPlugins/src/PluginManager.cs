using System;
using Newtonsoft.Json.Linq;

namespace ServerPlugins
{
    /// <summary>
    /// Finds the window a selector names.
    /// </summary>
    static partial class PluginManager
    {
        public static IntPtr MatchWindow(JObject jSelector) => throw new NotImplementedException();
    }
}
