using System;

namespace Examples
{
    static class Program
    {
        /// <summary>Runs one part's example: "uirobot" (UIRobotCore) or "browser" (WebBrowserPlugin).</summary>
        static int Main(string[] args)
        {
            // A missing or unknown argument prints the usage and exits with 2. A finished run
            // exits with 0.
            string which = args.Length > 0 ? args[0] : "";
            if (which == "uirobot")
                UIRobotCoreExample.Run();
            else if (which == "browser")
                WebBrowserPluginExample.Run();
            else
            {
                Console.Error.WriteLine("usage: Examples.exe uirobot|browser");
                return 2;
            }
            return 0;
        }
    }
}
