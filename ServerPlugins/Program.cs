using System;
using System.Configuration;
using System.Windows.Forms;

namespace ServerPlugins
{
    static class Program
    {
        /// <summary>
        /// Starts the deputy on 127.0.0.1 at the port of the .config's appSettings and runs its message
        /// loop on this thread until the process is ended.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            int port = int.Parse(ConfigurationManager.AppSettings["port"]);
            // The stand-in desktop (stubs/Win32) is drawn under Xvfb from the start, before the deputy makes its own
            // windows: Mono's text drawing is not thread-safe.
            DesktopView.WaitShown();
            DeputyServer.Start(port);
            Console.WriteLine("Deputy listening on ws://127.0.0.1:{0}/Recorder and /Explorer", port);
            Application.Run();
        }
    }
}
