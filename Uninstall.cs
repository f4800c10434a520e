/*
 * Uninstalls a per-user desktop application from the folder named by Root, driven by a JSON
 * install record that lists every packaged file. With no arguments, Main copies this executable
 * into a fresh temp folder with a session file holding a random nonce, and relaunches that copy
 * with "--host". The host copy checks the nonce, stages runtime files and the packaged executable
 * beside itself, and runs them as the uninstall UI. "--remove-authorized" accepts the same nonce,
 * then deletes the recorded files, shortcuts and registry entry while printing JSON progress.
 * "--register" and "--verify" write the uninstall entry and check the payload; Root is the state
 * all of these modes share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
class Uninstall
{
    const string Product = "Mindyne";
    const string AppId = "dev.fentavia.mindyne";
    const string DataFolder = "Mindyne";
    /// <summary>
    /// Install record inside Root; Remove skips it in its main loop and deletes it only after
    /// everything else.
    /// </summary>
    const string Record = "axodium-install.json";
    /// <summary>
    /// Marker thrown when the app is running, which Main reports as the "busy" error.
    /// </summary>
    class AppRunning : IOException { }
    public class Manifest { public string product { get; set; } public string appId { get; set; } public string version { get; set; } public string[] files { get; set; } public int estimatedKb { get; set; } }
    /// <summary>
    /// Per-user uninstall key named by the app id; Register creates it and Remove deletes the whole
    /// tree.
    /// </summary>
    static string RegistryPath { get { return "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + AppId; } }
    /// <summary>
    /// Set only in remove mode after the session check passes; it enables stdout progress lines and
    /// makes a later failure report "files" instead of "invalid".
    /// </summary>
    static bool ReportProgress;
    static string Self { get { return Assembly.GetExecutingAssembly().Location; } }
    /// <summary>
    /// Trims the trailing separator so "C:\a\" and "C:\a" compare equal, and prefix checks can
    /// append exactly one separator.
    /// </summary>
    static string Norm(string p) { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar); }
    static bool Same(string a, string b) { return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase); }
    static void NoLink(string path)
    {
        // Walks from the path up through every ancestor to the drive root, throwing on any
        // existing entry that is a reparse point (symlink, junction or mount), so no copy or
        // delete follows a link; entries that don't exist are skipped, but their ancestors are
        // still checked.
        for (var p = path; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
            if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Reparse point refused");
    }
    static string Owned(string relative)
    {
        // Rejects rooted paths, drive colons, NUL and wildcards before any path combining.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.IndexOfAny(new[] { ':', '\0', '*', '?' }) >= 0) throw new IOException("Invalid relative file");
        var segments = relative.Split('\\', '/');
        // Empty segments (doubled or trailing slashes), "." and ".." are refused, as are names
        // ending in a dot or space, which Windows trims, so "a." could alias "a".
        if (segments.Any(p => p == ".." || p == "." || p.Length == 0 || p.EndsWith(".") || p.EndsWith(" "))) throw new IOException("Invalid file segment");
        var candidate = Path.GetFullPath(Path.Combine(Root, relative));
        // Requires a separator after Root, so for Root C:\Apps\X a sibling like C:\Apps\X2\f
        // fails, and Root itself is never returned.
        if (!candidate.StartsWith(Norm(Root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("File escapes installation");
        NoLink(candidate); return candidate;
    }
    static Manifest Read()
    {
        var root = Norm(Root);
        // Refuses a drive root before the record is read.
        if (Same(root, Path.GetPathRoot(root))) throw new IOException("Drive root refused");
        foreach (var special in new[] { Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var value = Environment.GetFolderPath(special); if (string.IsNullOrEmpty(value)) continue; var p = Norm(value);
            // Refuses a Root equal to or above a protected folder, e.g. C:\Users, which contains
            // the profile.
            if (Same(root, p) || p.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Protected root refused");
            // For roaming data and Windows, a Root inside them is refused too, while a Root under
            // local app data (e.g. ...\AppData\Local\Programs\X) passes.
            if (special == Environment.SpecialFolder.ApplicationData || special == Environment.SpecialFolder.Windows) if (root.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Protected data refused");
        }
        NoLink(Root);
        // Caps the record at 2 MiB before reading; a missing record throws here and ends in Main's
        // catch.
        var recordPath = Path.Combine(Root, Record); if (new FileInfo(recordPath).Length > 2 * 1048576) throw new IOException("Oversized installation record");
        var m = new JavaScriptSerializer().Deserialize<Manifest>(File.ReadAllText(recordPath));
        if (m == null || m.product != Product || m.appId != AppId || m.files == null || m.files.Length > 10000 || string.IsNullOrEmpty(m.version)) throw new IOException("Wrong installation identity");
        // Every entry is validated before any mode acts, so one bad entry aborts the run before
        // anything is copied or deleted.
        foreach (var f in m.files) Owned(f);
        // Both executables are required because Register, HostUi and Remove address them by name.
        if (!m.files.Contains("Mindyne.exe") || !m.files.Contains("Uninstall.exe")) throw new IOException("Incomplete installation record");
        return m;
    }
    static string Lang()
    {
        // Any failure, whether a missing file, bad JSON or missing key, falls back to "en".
        try { var p = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Root, "setup-preferences.json"))); return Convert.ToString(p["language"]); }
        catch { return "en"; }
    }
    /// <summary>
    /// Serialized into the host folder by StartUi and read back by Session, which compares token,
    /// product, app id and root.
    /// </summary>
    public class UiSession { public string root { get; set; } public string token { get; set; } public string product { get; set; } public string appId { get; set; } public string language { get; set; } public string theme { get; set; } }
    static UiSession NewSession(string nonce)
    {
        // Language starts from Lang and the theme from light; the files below then override them
        // in order, so roaming settings beat install preferences.
        var session = new UiSession { root = Norm(Root), token = nonce, product = Product, appId = AppId, language = Lang(), theme = "light" };
        foreach (var path in new[] { Path.Combine(Root, "setup-preferences.json"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DataFolder, "settings.json") })
        {
            // Each file is optional: files over 2 MiB and read or parse errors are skipped, and
            // any theme other than "dark" becomes "light".
            try { if (new FileInfo(path).Length > 2 * 1048576) continue; var p = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); if (p.ContainsKey("language")) session.language = Convert.ToString(p["language"]); if (p.ContainsKey("theme")) session.theme = Convert.ToString(p["theme"]) == "dark" ? "dark" : "light"; } catch { }
        }
        return session;
    }
    static UiSession Session(string nonce)
    {
        var host = Norm(Path.GetDirectoryName(Self));
        // The running copy must sit directly under the temp folder, in a folder named with the
        // prefix and 32 hex digits, the Guid "N" format StartUi uses.
        if (!Same(Path.GetDirectoryName(host), Path.GetTempPath()) || !Regex.IsMatch(Path.GetFileName(host), "^Mindyne-Uninstall-[a-f0-9]{32}$")) throw new IOException("Invalid UI host directory");
        NoLink(host);
        var text = File.ReadAllText(Path.Combine(host, "ui-session.json")); if (text.Length > 8192) throw new IOException("Oversized UI session");
        var session = new JavaScriptSerializer().Deserialize<UiSession>(text);
        // The token must equal the nonce from the command line, and the stored root must match the
        // Root taken from the third argument.
        if (session == null || session.token != nonce || session.product != Product || session.appId != AppId || !Same(session.root, Root)) throw new IOException("Invalid UI authorization");
        return session;
    }
    static void StartUi(Manifest m)
    {
        // A new GUID folder per run keeps separate uninstall attempts apart.
        var temp = Path.GetTempPath(); var host = Path.Combine(temp, "Mindyne-Uninstall-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(host); var copy = Path.Combine(host, "Uninstall.exe"); var nonce = Guid.NewGuid().ToString("N"); File.Copy(Self, copy); File.WriteAllText(Path.Combine(host, "ui-session.json"), new JavaScriptSerializer().Serialize(NewSession(nonce)));
        // The root is passed as Norm returns it, without a trailing backslash, so the closing
        // quote is not escaped.
        var psi = new ProcessStartInfo(copy, "--host " + nonce + " \"" + Norm(Root) + "\"") { UseShellExecute = false };
        // Not awaited: this process returns at once, and the UI then runs from the temp copy
        // rather than from Root.
        Process.Start(psi);
    }
    static void HostUi(Manifest m, string nonce)
    {
        // Authorization happens before the mutex or any file staging.
        Session(nonce);
        var installed = Path.GetDirectoryName(Self);
        // The Local mutex allows one host per session; WaitOne(0) doesn't block, so a second host
        // just returns.
        using (var once = new Mutex(false, "Local\\Mindyne-Uninstall-" + AppId))
        {
            var owned = false;
            try
            {
                // An abandoned mutex still counts as acquired.
                try { owned = once.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
                if (!owned) return;
                foreach (var rel in m.files)
                {
                    var payload = rel.Replace('/', '\\');
                    var ext = Path.GetExtension(rel).ToLowerInvariant();
                    // Runtime files are top-level .dll/.bin/.dat/.pak files, .pak files under
                    // locales, and one JSON file; e.g. "locales/de.pak" becomes "locales\de.pak"
                    // and is copied, while "resources/app.asar" is not.
                    var runtime = payload.IndexOf('\\') < 0 && new[] { ".dll", ".bin", ".dat", ".pak" }.Contains(ext);
                    runtime = runtime || (payload.StartsWith("locales\\", StringComparison.OrdinalIgnoreCase) && ext == ".pak") || payload == "vk_swiftshader_icd.json";
                    if (runtime)
                    {
                        var dest = Path.Combine(installed, payload); Directory.CreateDirectory(Path.GetDirectoryName(dest)); File.Copy(Owned(rel), dest, true);
                    }
                }
                // The packaged executable is copied under a new name, and the uninstall archive is
                // installed as resources\app.asar, so the copy loads the uninstall UI as its app.
                var exe = Path.Combine(installed, "Mindyne Uninstall UI.exe"); File.Copy(Owned("Mindyne.exe"), exe, true); Directory.CreateDirectory(Path.Combine(installed, "resources")); File.Copy(Owned("resources\\uninstall-ui.asar"), Path.Combine(installed, "resources", "app.asar"), true);
                // The native frame module is optional, but Owned still refuses a link.
                var frame = Owned("resources\\window-frame.node"); if (File.Exists(frame)) File.Copy(frame, Path.Combine(installed, "resources", "window-frame.node"), true);
                var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = installed };
                // Removing these inherited variables stops the child from running as plain Node or
                // picking up injected options or logging settings.
                foreach (var variable in new[] { "ELECTRON_RUN_AS_NODE", "NODE_OPTIONS", "ELECTRON_ENABLE_LOGGING", "ELECTRON_ENABLE_STACK_DUMPING" }) psi.EnvironmentVariables.Remove(variable);
                // A nonzero exit becomes an error, which Main shows as the failure message.
                using (var p = Process.Start(psi)) { p.WaitForExit(); if (p.ExitCode != 0) throw new IOException("Uninstall UI could not start"); }
            }
            finally
            {
                // The mutex is released only when acquired; cleanup runs even after a failure.
                if (owned) once.ReleaseMutex(); CleanHost(installed);
            }
        }
    }
    static void CleanHost(string dir)
    {
        NoLink(dir);
        foreach (var path in Directory.EnumerateFileSystemEntries(dir))
        {
            // Skips the running copy, which can't delete itself, and skips links without following
            // them; folders are removed only once empty, and per-entry errors are swallowed, so
            // cleanup is best effort.
            if (!Same(path, Self) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) try { if (Directory.Exists(path)) { CleanHost(path); if (!Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path, false); } else DeleteFile(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    static string[] Words()
    {
        // Four messages per language: confirm, close the app, failure, done; Main uses only index
        // 2, and unknown codes fall back to English.
        switch (Lang())
        {
            case "ru": return new[] { "Удалить приложение? Переписки и настройки останутся на компьютере.", "Сначала закройте приложение и повторите удаление.", "Не удалось удалить приложение. Закройте его и попробуйте снова.", "Приложение удалено. Переписки и настройки сохранены." };
            case "uk": return new[] { "Видалити застосунок? Розмови й налаштування залишаться.", "Спочатку закрийте застосунок і повторіть видалення.", "Не вдалося видалити. Закрийте застосунок і повторіть.", "Застосунок видалено. Розмови й налаштування збережено." };
            case "pl": return new[] { "Odinstalować aplikację? Rozmowy i ustawienia zostaną zachowane.", "Najpierw zamknij aplikację i ponów próbę.", "Nie można odinstalować. Zamknij aplikację i spróbuj ponownie.", "Aplikacja odinstalowana. Rozmowy i ustawienia zachowano." };
            case "fr": return new[] { "Désinstaller l’application ? Les conversations et réglages seront conservés.", "Fermez d’abord l’application et réessayez.", "Désinstallation impossible. Fermez l’application et réessayez.", "Application désinstallée. Conversations et réglages conservés." };
            case "ro": return new[] { "Dezinstalezi aplicația? Conversațiile și setările vor fi păstrate.", "Închide aplicația și reîncearcă.", "Dezinstalarea a eșuat. Închide aplicația și reîncearcă.", "Aplicație dezinstalată. Conversațiile și setările au fost păstrate." };
            case "zh": return new[] { "卸载应用？聊天记录和设置将保留。", "请先关闭应用，然后重试。", "无法卸载。请关闭应用后重试。", "已卸载应用。聊天记录和设置已保留。" };
            case "ko": return new[] { "앱을 제거할까요? 대화와 설정은 보존됩니다.", "앱을 닫은 후 다시 시도하세요.", "제거하지 못했습니다. 앱을 닫고 다시 시도하세요.", "앱이 제거되었습니다. 대화와 설정은 보존되었습니다." };
            case "ja": return new[] { "アプリを削除しますか？会話と設定は保持されます。", "アプリを閉じて再試行してください。", "削除できません。アプリを閉じて再試行してください。", "アプリを削除しました。会話と設定は保持されています。" };
            case "es": return new[] { "¿Desinstalar la aplicación? Se conservarán las conversaciones y los ajustes.", "Cierra primero la aplicación y reintenta.", "No se pudo desinstalar. Cierra la aplicación y reintenta.", "Aplicación desinstalada. Conversaciones y ajustes conservados." };
            case "de": return new[] { "App deinstallieren? Gespräche und Einstellungen bleiben erhalten.", "Schließe zuerst die App und versuche es erneut.", "Deinstallation fehlgeschlagen. Schließe die App und versuche es erneut.", "App deinstalliert. Gespräche und Einstellungen wurden behalten." };
            default: return new[] { "Uninstall the app? Conversations and settings will be kept.", "Close the app first, then try uninstalling again.", "Could not uninstall. Close the app and try again.", "App uninstalled. Conversations and settings were kept." };
        }
    }
    static void Register(Manifest m)
    {
        // Runs only from the copy inside Root, with the main executable present.
        if (!Same(Path.GetDirectoryName(Self), Root) || !File.Exists(Owned("Mindyne.exe"))) throw new IOException("Registration must run from installed application");
        // Creates or opens the key, so a rerun overwrites the values.
        using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
        {
            key.SetValue("DisplayName", Product);
            key.SetValue("DisplayVersion", m.version);
            key.SetValue("Publisher", "Fentavia");
            key.SetValue("InstallLocation", Root);
            key.SetValue("DisplayIcon", "\"" + Owned("Mindyne.exe") + "\",0");
            key.SetValue("UninstallString", "\"" + Owned("Uninstall.exe") + "\"");
            // Size is in KB; a zero or negative record value is written as 1.
            key.SetValue("EstimatedSize", Math.Max(1, m.estimatedKb), RegistryValueKind.DWord);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            // These flags make Windows offer only uninstall for the entry.
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }
    static void VerifyPayload(Manifest m)
    {
        foreach (var p in m.files)
        {
            // The two setup JSON files are exempt; the first other missing entry throws with its
            // name.
            if (p == "setup-preferences.json" || p == "setup-onboarding.json") continue;
            if (!File.Exists(Owned(p))) throw new IOException("Missing packaged file: " + p);
        }
    }
    static void DropShortcut(string file)
    {
        // Returns before creating any COM object when no shortcut exists.
        if (!File.Exists(file)) return;
        var t = Type.GetTypeFromProgID("WScript.Shell"); var shell = Activator.CreateInstance(t); object link = null;
        // Deletes the shortcut only when its target is this install's main executable, so
        // shortcuts to other copies stay.
        try { link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { file }); var target = Convert.ToString(link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null)); if (!string.IsNullOrEmpty(target) && Same(target, Owned("Mindyne.exe"))) File.Delete(file); }
        finally { if (link != null) Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell); }
    }
    static void DeleteFile(string file)
    {
        // AV/indexers may briefly hold a just-closed executable. Retry only filesystem I/O
        // errors, never a broad authorization failure or an access-control denial.
        for (var attempt = 0; ; attempt++)
        {
            // Up to 31 attempts 100 ms apart, about 3 seconds, then rethrows; a file that is
            // already gone is not an error, so reruns after a partial removal proceed.
            try { File.Delete(file); break; }
            catch (IOException) { if (attempt >= 30) throw; Thread.Sleep(100); }
        }
    }
    static void Remove(Manifest m)
    {
        // Checks by process name, before any file is touched.
        if (Process.GetProcessesByName("Mindyne").Length > 0) throw new AppRunning();
        // Total counts every entry, including the two kept back, so the running count stays below
        // total until the final line.
        var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase); int done = 0; var total = m.files.Length;
        foreach (var rel in m.files)
        {
            var file = Owned(rel);
            // Owned runs before this skip, so even kept entries are validated and link-checked.
            if (rel == "Uninstall.exe" || rel == Record) continue;
            DeleteFile(file);
            if (ReportProgress) Console.WriteLine(new JavaScriptSerializer().Serialize(new { progress = ++done, total = total }));
            // Records each folder between the file and Root; e.g. "resources/x/y.pak" adds
            // Root\resources\x and Root\resources.
            for (var d = Path.GetDirectoryName(file); !Same(d, Root); d = Path.GetDirectoryName(d)) touched.Add(d);
        }
        DropShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Mindyne.lnk"));
        DropShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Mindyne.lnk"));
        Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
        // The record and uninstaller go last, after the registry key, so an earlier failure leaves
        // both in place for another attempt.
        DeleteFile(Owned(Record)); DeleteFile(Owned("Uninstall.exe"));
        // Longest paths first removes children before parents; non-empty folders stay.
        foreach (var d in touched.OrderByDescending(d => d.Length)) if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d, false);
        // Root goes only when empty, so files not in the record are kept.
        if (Directory.Exists(Root) && !Directory.EnumerateFileSystemEntries(Root).Any()) Directory.Delete(Root, false);
        if (ReportProgress) Console.WriteLine(new JavaScriptSerializer().Serialize(new { progress = total, total = total }));
    }
    /// <summary>
    /// Defaults to the running executable's folder.
    /// </summary>
    static string Root = Path.GetDirectoryName(Self);
    [STAThread]
    internal static int Main(string[] args)
    {
        // Only host and remove modes take Root from the argument; this must run before Words and
        // Read, which both read from Root.
        if (args.Length == 3 && (args[0] == "--host" || args[0] == "--remove-authorized")) Root = Path.GetFullPath(args[2]);
        Application.EnableVisualStyles();
        // Loaded before the try so the failure handler can show index 2.
        var t = Words();
        // Every failure is appended to a temp log; remove mode prints "busy", "files" or
        // "invalid"; the no-argument and host modes show a warning; the exit code is 2.
        try
        {
            var m = Read();
            if (args.Length == 1 && args[0] == "--register") { Register(m); return 0; }
            if (args.Length == 1 && args[0] == "--verify") { VerifyPayload(m); return 0; }
            if (args.Length == 3 && args[0] == "--host") { HostUi(m, args[1]); return 0; }
            if (args.Length == 3 && args[0] == "--remove-authorized") { Session(args[1]); ReportProgress = true; Remove(m); return 0; }
            // Any other argument set, or a no-argument run from a copy outside Root, is refused.
            if (args.Length != 0 || !Same(Path.GetDirectoryName(Self), Root)) throw new IOException("Run the installed uninstaller");
            StartUi(m); return 0;
        }
        catch (Exception ex) { try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "Mindyne-uninstall.log"), DateTime.UtcNow + " " + ex + Environment.NewLine); } catch { } if (args.Length > 0 && args[0] == "--remove-authorized") Console.WriteLine(new JavaScriptSerializer().Serialize(new { error = ex is AppRunning ? "busy" : ReportProgress ? "files" : "invalid" })); if (args.Length == 0 || (args.Length > 0 && args[0] == "--host")) MessageBox.Show(t[2], Product, MessageBoxButtons.OK, MessageBoxIcon.Warning); return 2; }
    }
}
