// Stand-in for the LabHerd licence server (the `license_server=` address in settings.ini).
// The real server cannot be had here, so this one knows no key at all: it answers every
// `POST <prefix>/api/?a=<action>` as a licence server answers for a key it does not know,
// with a refusal that Lic.Call reads as definite: {"ok":false,"status":...,"message":...}.
// It never sends a token, so nothing it says can unlock the Pro tier.
// Usage: license-server.exe <port> [host]   (host defaults to 127.0.0.1; loopback only)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class Program
{
    static int Main(string[] args)
    {
        int port;
        string host = args.Length > 1 ? args[1] : "127.0.0.1";
        if (args.Length < 1 || !int.TryParse(args[0], out port) || port < 1 || port > 65535)
        { Console.Error.WriteLine("usage: license-server.exe <port> [host]"); return 2; }
        if (!host.StartsWith("127.")) { Console.Error.WriteLine("error: this stand-in listens on loopback (127.x.x.x) only"); return 2; }
        HttpListener l = new HttpListener();
        l.Prefixes.Add("http://" + host + ":" + port + "/");
        try { l.Start(); }
        catch (Exception e) { Console.Error.WriteLine("error: cannot listen on " + host + ":" + port + ": " + e.Message); return 1; }
        Console.WriteLine("license server stand-in listening on http://" + host + ":" + port + "/ (refuses every key)");
        while (true)
        {
            HttpListenerContext c;
            try { c = l.GetContext(); } catch { return 0; }
            try { Answer(c); } catch (Exception e) { Console.Error.WriteLine("request failed: " + e.Message); }
        }
    }

    static void Answer(HttpListenerContext c)
    {
        HttpListenerRequest q = c.Request;
        string action = q.QueryString["a"] ?? string.Empty, body;
        using (StreamReader r = new StreamReader(q.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
        Dictionary<string, object> reply;
        int code = 200;
        if (q.HttpMethod != "POST" || !q.Url.AbsolutePath.TrimEnd('/').EndsWith("/api"))
        { code = 404; reply = Refuse("not_found", "Nothing here: the licence API is POST .../api/?a=<action>."); }
        else
        {
            Dictionary<string, object> req = null;
            try { req = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>; } catch { }
            object k; string key = req != null && req.TryGetValue("key", out k) && k != null ? Convert.ToString(k) : string.Empty;
            string norm = Regex.Replace(key.ToUpperInvariant(), "[^A-Z0-9]", string.Empty);
            if (req == null) reply = Refuse("bad_request", "That is not a request this license server understands.");
            else if (action == string.Empty) reply = Refuse("bad_request", "No action given.");
            else if (norm.Length != 22 || !norm.StartsWith("LH")) reply = Refuse("bad_key", "That is not a license key. A key looks like LH-XXXXX-XXXXX-XXXXX-XXXXX.");
            else reply = Refuse("unknown_key", "License key " + key + " was not found. Check the key, or buy one at the license page.");
        }
        c.Response.StatusCode = code;
        byte[] b = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(reply));
        c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.OutputStream.Close();
        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + q.HttpMethod + " " + q.Url.PathAndQuery + " -> " + reply["status"]);
    }

    static Dictionary<string, object> Refuse(string status, string message)
    {
        return new Dictionary<string, object> { { "ok", false }, { "status", status }, { "message", message } };
    }
}
