using System;
using System.Net;

// Stand-in for DevLauncher.exe, the installed app, whose program is not in this repository. It
// only does what the installer talks to: it listens on 127.0.0.1:47821, answers POST /api/quit
// with 200 and then exits.
static class Program {
    static void Main() {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:47821/");
        listener.Start();
        Console.WriteLine("DevLauncher (stand-in) started in " + Environment.CurrentDirectory);
        bool quit = false;
        while (!quit) {
            HttpListenerContext c = listener.GetContext();
            quit = c.Request.HttpMethod == "POST" && c.Request.Url.AbsolutePath == "/api/quit";
            c.Response.StatusCode = quit ? 200 : 404;
            c.Response.Close();
        }
        listener.Stop();
        Console.WriteLine("DevLauncher (stand-in) quits");
    }
}
