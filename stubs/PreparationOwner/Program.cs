// Stand-in for the preparation owner, the server side of the pipe "Almevex.Preparation.<token>"
// that PreparationClient talks to. Started with a token, it serves one connection after another:
// it prints each request line, answers {"ok":true,"pid":<its own process id>} and ends after
// answering a "close".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;

static class Program
{
    static int Main(string[] args)
    {
        var reply = Encoding.UTF8.GetBytes("{\"ok\":true,\"pid\":" + Process.GetCurrentProcess().Id + "}\n");
        for (var closed = false; !closed; )
            using (var pipe = new NamedPipeServerStream("Almevex.Preparation." + args[0], PipeDirection.InOut))
            {
                pipe.WaitForConnection();
                // One request line in, one reply line out; Mono has no WaitForPipeDrain, so Flush ends the reply.
                var line = new StreamReader(pipe, Encoding.UTF8).ReadLine(); if (line == null) continue; Console.WriteLine(line);
                closed = Convert.ToString(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line)["op"]) == "close";
                pipe.Write(reply, 0, reply.Length); pipe.Flush();
            }
        return 0;
    }
}
