using System;

/// <summary>
/// Process entry point; the exit code is whatever Uninstall.Main returns.
/// </summary>
internal static class StartupEntry
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread, so Main must carry this
    /// attribute.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        return Uninstall.Main(args);
    }
}
