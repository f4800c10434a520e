// Stand-in for the Electron app Mindyne.exe running the uninstall UI (resources/app.asar). It does
// only the UI's side of the uninstaller's contract: it reads ui-session.json beside itself, runs
// Uninstall.exe --remove-authorized <token> "<root>" from that folder, prints each line the removal
// prints and the removal's exit code, and exits 0.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

static class Program
{
    static int Main()
    {
        var host = AppDomain.CurrentDomain.BaseDirectory; var text = File.ReadAllText(Path.Combine(host, "ui-session.json")); Console.WriteLine(text);
        var session = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        var psi = new ProcessStartInfo(Path.Combine(host, "Uninstall.exe"), "--remove-authorized " + session["token"] + " \"" + session["root"] + "\"") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = host };
        using (var removal = Process.Start(psi))
        {
            for (string line; (line = removal.StandardOutput.ReadLine()) != null; ) Console.WriteLine(line);
            removal.WaitForExit(); Console.WriteLine("exit " + removal.ExitCode);
        }
        return 0;
    }
}
