using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

// The jobs share one registry key and one temp log, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UninstallTests
{
    /// <summary>
    /// Written by --register and expected gone after a removal; every job reads the same key, which
    /// is why parallel runs are disabled.
    /// </summary>
    const string Key = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\dev.fentavia.mindyne";
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The files a valid record lists; setup-preferences.json is never written by Install, yet a
    /// record listing it still passes --verify.
    /// </summary>
    static readonly string[] Listed = { "Mindyne.exe", "Uninstall.exe", "resources/uninstall-ui.asar", "setup-preferences.json" };

    static string Record(string product, string appId, params string[] files)
    {
        // The record says 0 KB, yet the register test expects EstimatedSize 1, so registration
        // does not store this zero as it stands.
        return new JavaScriptSerializer().Serialize(new { product, appId, version = "1.2.3", files, estimatedKb = 0 });
    }

    // An installation folder under the temp folder: Uninstall.exe, the Mindyne stand-in, the UI asar and the record.
    static string Install(string record)
    {
        // A fresh GUID per folder keeps jobs from seeing each other's files; the folders are not
        // deleted afterwards.
        var root = Path.Combine(Path.GetTempPath(), "mindyne-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "resources"));
        File.Copy(Path.Combine(Bin, "Uninstall.exe"), Path.Combine(root, "Uninstall.exe")); File.Copy(Path.Combine(Bin, "Mindyne.exe"), Path.Combine(root, "Mindyne.exe"));
        File.WriteAllText(Path.Combine(root, "resources", "uninstall-ui.asar"), "ui"); File.WriteAllText(Path.Combine(root, "axodium-install.json"), record);
        return root;
    }

    // Starts the copy in root as a user does; the output holds what every child of it printed.
    static Tuple<int, string> Run(string root, string args)
    {
        // ReadToEnd comes before WaitForExit so a child that fills the output pipe cannot block
        // while the test waits for it to exit.
        using (var p = Process.Start(new ProcessStartInfo(Path.Combine(root, "Uninstall.exe"), args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = root }))
        {
            var output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return Tuple.Create(p.ExitCode, output);
        }
    }

    [Fact]
    public void RegisterWritesTheUninstallKeyOnlyWithMindyneExePresent()
    {
        var root = Install(Record("Mindyne", "dev.fentavia.mindyne", Listed));
        Assert.Equal(0, Run(root, "--register").Item1);
        using (var key = Registry.CurrentUser.OpenSubKey(Key))
        {
            Assert.Equal("1.2.3", key.GetValue("DisplayVersion")); Assert.Equal(root, key.GetValue("InstallLocation"));
            Assert.Equal("\"" + Path.Combine(root, "Uninstall.exe") + "\"", key.GetValue("UninstallString")); Assert.Equal(1, key.GetValue("EstimatedSize"));
        }
        // With Mindyne.exe gone the same record no longer registers and the run exits 2.
        File.Delete(Path.Combine(root, "Mindyne.exe"));
        Assert.Equal(2, Run(root, "--register").Item1);
    }

    [Fact]
    public void VerifyExcusesOnlyTheSetupFiles()
    {
        var root = Install(Record("Mindyne", "dev.fentavia.mindyne", Listed));
        Assert.Equal(0, Run(root, "--verify").Item1);
        // The asar is a listed file that is not a setup file, so losing it makes --verify fail.
        File.Delete(Path.Combine(root, "resources", "uninstall-ui.asar"));
        Assert.Equal(2, Run(root, "--verify").Item1);
    }

    [Fact]
    public void BadRecordsAreRefusedWithTheirReasonLogged()
    {
        var log = Path.Combine(Path.GetTempPath(), "Mindyne-uninstall.log");
        foreach (var bad in new[] {
            Tuple.Create(Record("Other", "dev.fentavia.mindyne", Listed), "Wrong installation identity"),
            Tuple.Create(Record("Mindyne", "dev.fentavia.mindyne", Listed.Concat(new[] { "resources/../../escape.txt" }).ToArray()), "Invalid file segment"),
            Tuple.Create(Record("Mindyne", "dev.fentavia.mindyne", Listed.Where(f => f != "Uninstall.exe").ToArray()), "Incomplete installation record") })
        {
            // The log lives in temp and grows across runs, so only the text added after this
            // length is searched for the reason.
            var before = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            Assert.Equal(2, Run(Install(bad.Item1), "--verify").Item1);
            Assert.Contains(bad.Item2, File.ReadAllText(log).Substring(before));
        }
    }

    [Fact]
    public void PlainLaunchRemovesTheInstallationThroughTheUi()
    {
        // Four listed files plus the pak make five, which the expected progress lines below count
        // as total 5.
        var root = Install(Record("Mindyne", "dev.fentavia.mindyne", Listed.Concat(new[] { "locales/en-US.pak" }).ToArray()));
        Directory.CreateDirectory(Path.Combine(root, "locales")); File.WriteAllText(Path.Combine(root, "locales", "en-US.pak"), "pak");
        // keep.txt is not in the record, so removal must leave it and therefore its resources
        // folder.
        File.WriteAllText(Path.Combine(root, "setup-preferences.json"), "{\"language\":\"de\",\"theme\":\"light\"}"); File.WriteAllText(Path.Combine(root, "resources", "keep.txt"), "foreign");
        var settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mindyne", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(settings)); File.WriteAllText(settings, "{\"theme\":\"dark\"}");
        try
        {
            Assert.Equal(0, Run(root, "--register").Item1);
            var launch = Run(root, "");
            Assert.Equal(0, launch.Item1);
            // The output must show the language from setup-preferences.json and the theme from the
            // AppData settings, which overrides the preference file's light.
            foreach (var line in new[] { "\"language\":\"de\"", "\"theme\":\"dark\"", "{\"progress\":1,\"total\":5}", "{\"progress\":5,\"total\":5}", "exit 0" }) Assert.Contains(line, launch.Item2);
            // Only resources and keep.txt remain: the listed files, locales and the record are all
            // gone.
            Assert.Equal(new[] { Path.Combine(root, "resources"), Path.Combine(root, "resources", "keep.txt") }, Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).OrderBy(p => p));
            using (var key = Registry.CurrentUser.OpenSubKey(Key)) Assert.Null(key);
        }
        finally { File.Delete(settings); }
    }

    [Fact]
    public void RemovalRefusesWhileMindyneRunsAndOutsideAHostFolder()
    {
        var root = Install(Record("Mindyne", "dev.fentavia.mindyne", Listed));
        // A copy of sleep named Mindyne, in its own folder, is a running process with the app's
        // name for the removal to find.
        var sleep = Path.Combine(Path.GetTempPath(), "mindyne-test-" + Guid.NewGuid().ToString("N"), "Mindyne");
        Directory.CreateDirectory(Path.GetDirectoryName(sleep)); File.Copy("/bin/sleep", sleep);
        using (var running = Process.Start(sleep, "60"))
            try
            {
                var launch = Run(root, "");
                Assert.Contains("{\"error\":\"busy\"}", launch.Item2);
                // Take(3) skips setup-preferences.json, which this folder never had; the record
                // must stay as well.
                Assert.All(Listed.Take(3).Concat(new[] { "axodium-install.json" }), f => Assert.True(File.Exists(Path.Combine(root, f))));
            }
            finally { running.Kill(); running.WaitForExit(); }
        // Called directly with a token no UI session issued, so the removal answers invalid and
        // exits 2.
        var outside = Run(root, "--remove-authorized " + Guid.NewGuid().ToString("N") + " \"" + root + "\"");
        Assert.Equal(2, outside.Item1); Assert.Contains("{\"error\":\"invalid\"}", outside.Item2);
    }

    [Fact]
    public void PreparationClientTalksToTheOwnerUntilItCloses()
    {
        var token = Guid.NewGuid().ToString("N");
        using (var owner = Process.Start(new ProcessStartInfo(Path.Combine(Bin, "PreparationOwner.exe"), token) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            // The owner needs a moment to start listening; until then Send fails as it must.
            var sent = false; for (var i = 0; i < 50 && !(sent = PreparationClient.Send(token, "progress", 7, "files", 40)); i++) Thread.Sleep(100);
            // The upper-cased token must not reach the owner.
            Assert.True(sent); Assert.False(PreparationClient.Send(token.ToUpperInvariant(), "progress"));
            Assert.True(PreparationClient.Send(token, "close")); Assert.True(owner.HasExited);
            // The owner printed each request it got, so its output shows the stage sent with the
            // first progress.
            Assert.Contains("\"stage\":\"files\"", owner.StandardOutput.ReadToEnd());
            // After close the owner has exited, so nothing answers and Send reports failure.
            Assert.False(PreparationClient.Send(token, "progress"));
        }
    }
}
