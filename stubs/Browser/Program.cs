// Stand-in for the bundled Chromium-based browser (eltarenBrowser.exe): starts Debian's chromium, drawing under Xvfb,
// with its DevTools endpoint on 127.0.0.1 (port from ELTAREN_BROWSER_PORT, default 9222) and its window at a fixed
// place, and lives as long as chromium does, so a process named eltarenBrowser exists while the browser runs.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        string profile = Environment.GetEnvironmentVariable("ELTAREN_BROWSER_PROFILE");
        if (profile == null)
        {
            // Mono names another process after the runtime binary it runs (/proc/<pid>/exe), so the launcher runs itself
            // again under a copy of the runtime named eltarenBrowser, kept in the browser's temporary profile folder.
            profile = Path.Combine(Path.GetTempPath(), "eltarenBrowser-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(profile);
            string runtime = Path.Combine(profile, "eltarenBrowser");
            File.Copy("/proc/self/exe", runtime);
            var named = new ProcessStartInfo(runtime, string.Join(" ", new[] { typeof(Program).Assembly.Location }.Concat(args).Select(a => "\"" + a + "\"")));
            named.UseShellExecute = false;
            named.EnvironmentVariables["ELTAREN_BROWSER_PROFILE"] = profile;
            using (Process launcher = Process.Start(named))
            {
                launcher.WaitForExit();
                Directory.Delete(profile, true);
                return launcher.ExitCode;
            }
        }
        string port = Environment.GetEnvironmentVariable("ELTAREN_BROWSER_PORT") ?? "9222";
        string url = args.Length > 0 ? args[0] : "about:blank";
        var psi = new ProcessStartInfo("/usr/bin/chromium",
            "--no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking " +
            "--disable-component-update --disable-sync --user-data-dir=" + Path.Combine(profile, "data") +
            " --remote-debugging-address=127.0.0.1 --remote-debugging-port=" + port +
            " --window-position=440,480 --window-size=820,520 \"" + url + "\"");
        psi.UseShellExecute = false;
        using (Process chromium = Process.Start(psi))
        {
            chromium.WaitForExit();
            return chromium.ExitCode;
        }
    }
}
