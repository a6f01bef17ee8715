/*
 * Handles licensing: a machine fingerprint, key formatting, an owner-key test, verification of
 * signed license tokens and calls to the license server. Call posts the key, this PC's MachineId
 * and a name through the replaceable Post delegate, then turns the JSON reply into an Answer whose
 * Token is the string Read later checks. Read accepts a token only if it passes four checks: its
 * RSA signature matches the embedded public key, its version is 1, it names this machine, and the
 * current time lies between two days before its check time and its expiry. MachineId is computed
 * once and then cached in a static field.
 */
using System;using System.Collections.Generic;using System.Drawing;using System.Drawing.Drawing2D;using System.Web.Script.Serialization;using System.Windows.Forms;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text;using Microsoft.Win32;using System.IO;using System.Linq;using System.ComponentModel;using System.Diagnostics;using System.Threading;using System.Net;using System.Drawing.Text;using System.Text.RegularExpressions;using System.Reflection;

static class Lic
{
    // Raw RSA public key only.
    const string PublicKeyXml = "<RSAKeyValue><Modulus>1KvqdOfQ2iiqmleRXcDs7g16tGABm3L/fUuNFwyLP4HI0uES7uXhz+JSJIsKhk3xvq0x+op6Q9BVN2ubvqXxJctT1YS8Jn1/aYbP/uy0L4p4fVn3N6y/D9bR7FCcVNIem1qH+mGB5S5LCliQDZKiYgocOKYUtPXCaNURFC6UO4tBCEVXGXR3yUwYuAhpmVt3hJ6cEiytF132U1hYpirWBZqGiVtYv4jjUsjNB0tT+HFk9TMrlucfzhIvcfjKQaWGvoxi7h/rUBaWTgCymoBfUbNnPw12ZoafKucOnFe94eH21gIXyweQrPPIK/8RZ4kgW0eplRPULes7y2rXi7ntdQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>
    /// Base address used by Call. It can be changed at run time, while DefaultServer stays fixed.
    /// </summary>
    public static string Server = "https://licensing.example/license/";
    public const string DefaultServer = "https://licensing.example/license/";

    /// <summary>
    /// Call sends through this delegate, which can be reassigned. By default it is HttpPost, taking
    /// a URL and a JSON body and returning the reply text.
    /// </summary>
    public static Func<string, string, string> Post = HttpPost;

    /// <summary>
    /// Fields filled from a verified token payload. The long fields are Unix times in seconds.
    /// </summary>
    public class Token
    {
        public long Lic, PaidUntil, Checked, Expires;
        public string Last4, Plan, Status, Machine;
        public int Seats;
    }

    /// <summary>
    /// Result of Call. Reached means a readable JSON object came back, and Definite marks a refusal
    /// from the server as opposed to a network or parse failure. The strings start empty, so
    /// readers need no null checks.
    /// </summary>
    public class Answer
    {
        public bool Ok, Reached, Definite;
        public string Message = string.Empty, Token = string.Empty, Status = string.Empty, Notice = string.Empty, BuyUrl = string.Empty, Update = string.Empty;
        public long PaidUntil, NextCheck;
    }

    static string machine;

    /// <summary>
    /// Unix time in seconds, the unit used by every time in tokens and answers.
    /// </summary>
    public static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }
    public static DateTime When(long t) { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(t).ToLocalTime(); }

    /// <summary>
    /// Uppercases the key and drops every character outside A-Z and 0-9, so "lh-abcde 12345"
    /// becomes "LHABCDE12345".
    /// </summary>
    public static string NormKey(string k) { return Regex.Replace((k ?? string.Empty).ToUpperInvariant(), @"[^A-Z0-9]", string.Empty); }
    public static bool LooksLikeKey(string k) { string n = NormKey(k); return n.Length == 22 && n.StartsWith("LH"); }
    /// <summary>
    /// A 22-character key is regrouped as "LH-" plus four dash-joined blocks of five, taken from
    /// offsets 2, 7, 12 and 17. Any other length is returned trimmed and otherwise unchanged.
    /// </summary>
    public static string PrettyKey(string k)
    { string n = NormKey(k); return n.Length != 22 ? (k ?? string.Empty).Trim() : "LH-" + n.Substring(2, 5) + "-" + n.Substring(7, 5) + "-" + n.Substring(12, 5) + "-" + n.Substring(17, 5); }

    // ------- machine id -------
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool GetVolumeInformation(string root, System.Text.StringBuilder name, int nameLen, out uint serial, out uint maxComp, out uint flags, System.Text.StringBuilder fs, int fsLen);

    /// <summary>
    /// Hashes the Windows MachineGuid from the 64-bit registry view together with the system
    /// drive's volume serial, as eight hex digits. Each is read under its own catch, so one failure
    /// still leaves the other, and the computer name is used only when both are empty. The result
    /// is 64 lowercase hex characters, stored in machine for later calls.
    /// </summary>
    public static string MachineId()
    {
        if (machine != null) return machine;
        string mg = string.Empty, vol = string.Empty;
        try { using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                if (k != null) mg = Convert.ToString(k.GetValue("MachineGuid")); } catch {}
        try { uint s, m2, f; string root = Path.GetPathRoot(Environment.SystemDirectory);
            if (GetVolumeInformation(root, new System.Text.StringBuilder(261), 261, out s, out m2, out f, new System.Text.StringBuilder(261), 261))
                vol = s.ToString("X8"); } catch {}
        if (mg == string.Empty && vol == string.Empty) mg = Environment.MachineName;
        using (SHA256 h = SHA256.Create())
            machine = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes("LabHerdMachine/v1|" + mg.ToLowerInvariant() + "|" + vol))).Replace("-", string.Empty).ToLowerInvariant();
        return machine;
    }

    const string OwnerHash = "4311c22da2cd9d735773678ba69b5e3763381dd64b0683e4da2b433cef1e6e4e"; // sha256("TelnoTecOwner/v1|" + key)
    public static bool IsOwnerKey(string s)
    {
        // Accepts 64 hex digits regardless of case, spaces or dashes, hashes them with a fixed
        // prefix and compares the result with OwnerHash.
        string k = Regex.Replace((s ?? string.Empty).Trim().ToLowerInvariant(), @"[\s-]", string.Empty);
        if (!Regex.IsMatch(k, @"^[0-9a-f]{64}$")) return false;
        using (SHA256 h = SHA256.Create())
        {
            string d = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes("TelnoTecOwner/v1|" + k))).Replace("-", string.Empty).ToLowerInvariant();
            // Every character difference is ORed into diff, so the loop always runs all 64 steps
            // and only a full match leaves zero.
            int diff = 0; for (int i = 0; i < 64; i++) diff |= d[i] ^ OwnerHash[i]; return diff == 0;
        }
    }

    /// <summary>
    /// Converts base64url to bytes by restoring + and / and padding with = to a multiple of four,
    /// so a 6-character segment gets two.
    /// </summary>
    static byte[] B64u(string s) { s = s.Replace('-', '+').Replace('_', '/'); while (s.Length % 4 != 0) s += "="; return Convert.FromBase64String(s); }

    /// <summary>
    /// Builds a provider that holds only the public key above, falling back to the default provider
    /// if the one built from these CSP parameters cannot be made. PersistKeyInCsp false keeps the
    /// imported key from staying in a key container after use.
    /// </summary>
    static RSACryptoServiceProvider Rsa()
    {
        RSACryptoServiceProvider r;
        try { r = new RSACryptoServiceProvider(new CspParameters(24)); } catch { r = new RSACryptoServiceProvider(); }
        r.PersistKeyInCsp = false; r.FromXmlString(PublicKeyXml); return r;
    }

    // ------- token: payload.signature, verified against the public key above -------
    static long L(Dictionary<string, object> d, string k) { object o; return d.TryGetValue(k, out o) && o != null ? Convert.ToInt64(o) : 0; }
    /// <summary>
    /// L and S return 0 or an empty string when a payload field is missing or null.
    /// </summary>
    static string S(Dictionary<string, object> d, string k) { object o; return d.TryGetValue(k, out o) && o != null ? Convert.ToString(o) : string.Empty; }

    /// <summary>
    /// Returns the token when every check passes; otherwise it returns null and puts the reason in
    /// why.
    /// </summary>
    public static Token Read(string token, out string why)
    {
        why = string.Empty;
        // Bad base64, a payload that is not a JSON object, and similar faults all end in the catch
        // below.
        try
        {
            // A token is a base64url payload and a base64url signature, joined by one dot.
            string[] parts = (token ?? string.Empty).Split('.');
            if (parts.Length != 2) { why = "no license token"; return null; }
            byte[] data = B64u(parts[0]), sig = B64u(parts[1]); bool ok;
            // The signature is checked over the raw payload bytes with SHA-256 before the payload
            // is parsed at all.
            using (RSACryptoServiceProvider rsa = Rsa()) ok = rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sig);
            if (!ok) { why = "the license token is not genuine"; return null; }
            var d = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(data)) as Dictionary<string, object>;
            var t = new Token { Lic = L(d, "lic"), PaidUntil = L(d, "pu"), Checked = L(d, "chk"), Expires = L(d, "exp"),
                Last4 = S(d, "k4"), Plan = S(d, "plan"), Status = S(d, "st"), Machine = S(d, "mh"), Seats = (int)L(d, "seats") };
            if (L(d, "v") != 1) { why = "unknown token version"; return null; }
            // The token must carry this PC's fingerprint, compared regardless of case.
            if (!string.Equals(t.Machine, MachineId(), StringComparison.OrdinalIgnoreCase)) { why = "the license was registered on a different PC"; return null; }
            long now = Now;
            // A token past its expiry is refused, and the reason quotes the last time it was
            // checked.
            if (now > t.Expires) { why = "it has not been checked with the license server since " + When(t.Checked).ToString("d MMM yyyy"); return null; }
            // 172800 seconds is two days, so a clock more than two days behind the last server
            // check is treated as wrong.
            if (now < t.Checked - 172800) { why = "this PC's clock is wrong"; return null; }
            return t;
        }
        catch { why = "the license token could not be read"; return null; }
    }

    // ------- server call -------
    static string HttpPost(string url, string json)
    {
        try { ServicePointManager.SecurityProtocol |= (SecurityProtocolType)(3072 | 12288); } catch { try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch {} } // TLS 1.3 first where the OS has it, 1.2 floor everywhere
        using (WebClient wc = new WebClient())
        {
            wc.Headers[HttpRequestHeader.UserAgent] = "LabHerd/5.9";
            wc.Headers[HttpRequestHeader.ContentType] = "application/json";
            wc.Encoding = Encoding.UTF8;
            try { return wc.UploadString(url, "POST", json); }
            catch (WebException e)
            {   // a 4xx answer still carries the server's reason in the body
                HttpWebResponse resp = e.Response as HttpWebResponse;
                // A failure with no HTTP response, such as a failed connection, is rethrown
                // unchanged.
                if (resp == null) throw;
                // A reply body is passed back as the answer only if it begins with { after leading
                // whitespace; otherwise the original exception is rethrown.
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) { string b = r.ReadToEnd(); if (b.TrimStart().StartsWith("{")) return b; }
                throw;
            }
        }
    }

    /// <summary>
    /// Never throws. A send failure or an unreadable reply comes back as an Answer with Reached
    /// false and a message.
    /// </summary>
    public static Answer Call(string action, string key, string pcName)
    {
        Answer a = new Answer();
        string body;
        try
        {
            // The key is sent in its pretty form, so every spelling NormKey accepts reaches the
            // server the same way.
            string req = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "key", PrettyKey(key) }, { "machine", MachineId() }, { "name", pcName ?? string.Empty }, { "version", "5.9" } });
            // TrimEnd leaves exactly one slash whether or not Server ends in one, and the action
            // goes in the query string.
            body = Post(Server.TrimEnd('/') + "/api/?a=" + action, req);
        }
        catch (Exception e)
        {
            a.Message = "Could not reach the license server (" + e.Message.TrimEnd('.') + "). Check the internet connection; LabHerd tries again later.";
            return a; // Reached=false: keep the stored license valid
        }
        try
        {
            var d = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
            // A reply that is not a JSON object is treated as unreadable.
            if (d == null) throw new Exception();
            // Ok is true only when the reply's ok field is the boolean true.
            a.Reached = true; object ok; a.Ok = d.TryGetValue("ok", out ok) && ok is bool && (bool)ok;
            a.Message = S(d, "message"); a.Token = S(d, "token"); a.Status = S(d, "status");
            a.Notice = S(d, "notice"); a.BuyUrl = S(d, "buy_url"); a.Update = S(d, "update");
            a.PaidUntil = L(d, "paid_until"); a.NextCheck = L(d, "next_check");
            // A failure counts as definite when the server gave a status, when the action was
            // release, or when the message contains "not found" or starts with "That is not".
            a.Definite = !a.Ok && (a.Status != string.Empty || action == "release" || a.Message.Contains("not found") || a.Message.StartsWith("That is not"));
        }
        catch { a.Reached = false; a.Message = "The license server sent an answer LabHerd could not read. It tries again later."; }
        return a;
    }
}
