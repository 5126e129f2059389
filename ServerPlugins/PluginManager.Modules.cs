using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using com.talvenor.recorder.core;

namespace ServerPlugins
{
    static partial class PluginManager
    {
        /// <summary>The plug-in modules found at start: each plug-in class of each assembly in plugins/ beside the program.</summary>
        public static List<PluginModule> Modules { get; } = LoadModules();

        private static List<PluginModule> LoadModules()
        {
            List<PluginModule> modules = new List<PluginModule>();
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins");
            if (!Directory.Exists(folder))
                return modules;

            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
                {
                    if (type.GetProperty("WindowClasses") != null)
                        modules.Add(new PluginModule(Activator.CreateInstance(type)));
                }
            }
            return modules;
        }

        /// <summary>Index in Modules of the module that serves the window, or -1.</summary>
        public static int MatchPluginModule(IntPtr hWnd)
        {
            string wclass = WindowClass(hWnd);
            return Modules.FindIndex(m => m.WindowClasses.Contains(wclass));
        }
    }
}
