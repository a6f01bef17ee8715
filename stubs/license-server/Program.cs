// Stand-in for the LabHerd licence server (the `license_server=` address in settings.ini).
// The real server cannot be had here, so this one knows no key at all: it answers every
// request as a licence server answers for a key it does not know, with one refusal that
// Lic.Call reads as definite: {"ok":false,"status":...,"message":...}.
// It never sends a token, so nothing it says can unlock the Pro tier.
// Usage: license-server.exe <port>   (listens on 127.0.0.1)
using System;
using System.IO;
using System.Net;
using System.Text;

static class Program
{
    const string Refusal = "{\"ok\":false,\"status\":\"unknown_key\",\"message\":\"The license key was not found. Check the key, or buy one at the license page.\"}";

    static int Main(string[] args)
    {
        int port;
        if (args.Length < 1 || !int.TryParse(args[0], out port))
        { Console.Error.WriteLine("usage: license-server.exe <port>"); return 2; }
        HttpListener l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        try { l.Start(); }
        catch (Exception e) { Console.Error.WriteLine("error: cannot listen on 127.0.0.1:" + port + ": " + e.Message); return 1; }
        Console.WriteLine("license server stand-in listening on http://127.0.0.1:" + port + "/ (refuses every key)");
        byte[] b = Encoding.UTF8.GetBytes(Refusal);
        while (true)
        {
            HttpListenerContext c;
            try { c = l.GetContext(); } catch { return 0; }
            try
            {
                c.Request.InputStream.CopyTo(Stream.Null);
                c.Response.ContentType = "application/json; charset=utf-8";
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.OutputStream.Close();
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery + " -> refused");
            }
            catch (Exception e) { Console.Error.WriteLine("request failed: " + e.Message); }
        }
    }
}
