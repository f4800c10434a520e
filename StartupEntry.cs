using System;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;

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
