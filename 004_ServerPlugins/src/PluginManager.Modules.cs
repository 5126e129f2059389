using System;
using System.Collections.Generic;
using com.talvenor.recorder.core;

namespace ServerPlugins
{
    static partial class PluginManager
    {
        /// <summary>The plug-in modules found at start.</summary>
        public static List<PluginModule> Modules => throw new NotImplementedException();

        /// <summary>Index in Modules of the module that serves the window, or -1.</summary>
        public static int MatchPluginModule(IntPtr hWnd) => throw new NotImplementedException();
    }
}
