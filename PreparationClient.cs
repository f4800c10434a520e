/*
 * Sends one JSON command line over a named pipe chosen by the token, then waits for a JSON reply
 * line and reports success as a bool. A bad token, a timeout, a closed pipe or any exception gives
 * false. For "close", it then waits up to one second for the replying process to exit, if that is
 * another process.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class PreparationClient
{
    public static bool Valid(string token)
    {
        // Needs exactly 32 lowercase hex characters, so uppercase or null fails.
        return token != null && Regex.IsMatch(token, "^[a-f0-9]{32}$");
    }

    public static bool Send(string token, string op, int pid = 0, string stage = null, int progress = -2)
    {
        if (!Valid(token)) return false;
        try
        {
            using (var pipe = new NamedPipeClientStream(".", "Almevex.Preparation." + token, PipeDirection.InOut))
            {
                pipe.Connect(250);
                var line = new JavaScriptSerializer().Serialize(new { op, pid, stage, progress }) + "\n";
                var bytes = Encoding.UTF8.GetBytes(line);
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
                var buffer = new byte[4096];
                int length = 0;
                var timeout = Stopwatch.StartNew();
                while (length < buffer.Length)
                {
                    // All reads share one 750 ms budget.
                    int remaining = 750 - (int)timeout.ElapsedMilliseconds;
                    if (remaining <= 0) return false;
                    var task = pipe.ReadAsync(buffer, length, buffer.Length - length);
                    // Zero bytes read means the server closed the pipe before sending a newline.
                    if (!task.Wait(remaining) || task.Result == 0) return false;
                    length += task.Result;
                    // Only bytes before the first newline are parsed. If no newline arrives within
                    // 4096 bytes, the loop ends and returns false.
                    int end = Array.IndexOf(buffer, (byte)10, 0, length);
                    if (end >= 0)
                    {
                        var reply = new JavaScriptSerializer().Deserialize<Reply>(Encoding.UTF8.GetString(buffer, 0, end));
                        if (reply == null || !reply.ok) return false;
                        if (op == "close" && reply.pid > 0 && reply.pid != Process.GetCurrentProcess().Id)
                        {
                            try
                            {
                                // A pid that no longer exists throws ArgumentException, which
                                // counts as already exited.
                                using (var owner = Process.GetProcessById(reply.pid))
                                    return owner.WaitForExit(1000);
                            }
                            catch (ArgumentException) { return true; }
                        }
                        return true;
                    }
                }
                return false;
            }
        }
        catch { return false; }
    }
    public class Reply { public bool ok { get; set; } public int pid { get; set; } }
}
