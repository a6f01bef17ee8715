using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>The licence window (LicenseForm) against the licence-server stand-in, and the rules in Lic.</summary>
public class LicenseTests
{
    const string Key = "LH-AAAAA-BBBBB-CCCCC-DDDDD";

    /// <summary>The licence-server stand-in on a free loopback port; Posts counts the calls it got.</summary>
    sealed class Server : IDisposable
    {
        public readonly string Url;
        readonly Process p;
        readonly List<string> lines = new List<string>();
        public Server()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/license/";
            p = Process.Start(new ProcessStartInfo(Kit.LicenseServerExe, new Uri(Url).Port.ToString()) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true });
            Assert.Contains("listening", p.StandardOutput.ReadLine());
            new Thread(() => { string l; while ((l = p.StandardOutput.ReadLine()) != null) lock (lines) lines.Add(l); }) { IsBackground = true }.Start();
        }
        public int Posts(string action) { lock (lines) return lines.Count(l => l.Contains("POST") && l.Contains("?a=" + action + " ")); }
        public void Dispose() { try { p.Kill(); p.WaitForExit(3000); } catch { } p.Dispose(); }
    }

    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }

    static string Ini(string server, bool withKey) { return "license_server=" + server + "\r\n" + (withKey ? "license=plain:LHL|" + Key + "|e30.c2ln\r\n" : string.Empty); }

    static string Texts(Control c) { return string.Join("\n", Kit.All(c).Select(x => x.Text)); }

    /// <summary>
    /// Clicks opener (the header's License button when null) and runs act inside the licence window it
    /// opens, from that window's own message loop, then closes it.
    /// </summary>
    static void InLicense(MainForm f, Action<Form> act, Control opener = null)
    {
        Exception err = null; bool ran = false;
        Kit.OnDialog = d =>
        {
            if (d.GetType().Name != "LicenseForm") return false;
            if (d.Tag == null) { d.Tag = "run"; d.BeginInvoke((Action)(() => { try { act(d); } catch (Exception e) { err = e; } ran = true; d.Close(); })); }
            return true;
        };
        try { Kit.Click(opener ?? Kit.Get<Button>(f, "bGoPro")); }
        finally { Kit.OnDialog = d => false; }
        Assert.True(ran, "the licence window did not open from " + (opener == null ? "bGoPro" : opener.Name + "/" + opener.Text));
        if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
    }

    static void Press(Form d, string button, string expect) { Kit.Click(d, button); Assert.True(Kit.Until(() => Texts(d).Contains(expect), 15000), "no '" + expect + "' in:\n" + Texts(d)); }

    static void Run(string ini, Action<MainForm> body)
    {
        MainForm f = Kit.Start(ini);
        try { body(f); }
        finally { Kit.Close(f); Lic.Server = Lic.DefaultServer; }
    }

    // job 1: the window opens from the header, the footer and Expert's Get a license, with the free text
    [Fact]
    public void OpensFromEveryPlaceWithTheFreeText()
    {
        Run(null, f =>
        {
            var openers = new List<Func<Control>> {
                () => Kit.Get<Button>(f, "bGoPro"), () => Kit.Get<LinkLabel>(f, "lFootPro"),
                () => { Kit.Call(f, "ShowPage", 4); return Kit.Find<Button>(Kit.Get<Panel>(f, "pgExpert"), "Get a license"); } };
            foreach (var o in openers)
            {
                Control c = o();
                InLicense(f, d => { Assert.Contains("Free version", Texts(d)); Assert.False(Kit.Find<Button>(d, "Check now").Enabled); }, c);
            }
        });
    }

    // job 2: a well-formed key gets the stand-in's refusal and the tier stays free; a malformed one never reaches the server
    [Fact]
    public void RegisterShowsTheRefusalAndStaysFree()
    {
        using (var s = new Server())
            Run(Ini(s.Url, false), f => InLicense(f, d =>
            {
                TextBox box = Kit.All(d).OfType<TextBox>().First();
                box.Text = " lh aaaaa bbbbb ccccc ddddd ";
                Press(d, "Register this PC", "The license key was not found");
                Assert.Equal(1, s.Posts("register"));
                Assert.Equal(1, Kit.Get<int>(f, "tier"));
                Assert.False(Kit.Get<bool>(f, "LicHasKey"));
                box.Text = "LH-12345-67890";
                Press(d, "Register this PC", "A key looks like LH-XXXXX-XXXXX-XXXXX-XXXXX");
                Kit.Pump(500);
                Assert.Equal(1, s.Posts("register"));
            }));
    }

    // job 3: Check now is refused (the token goes, the key is paused); Remove license releases it and clears the key
    [Fact]
    public void CheckNowAndRemoveRunAgainstTheServer()
    {
        using (var s = new Server())
            Run(Ini(s.Url, true), f =>
            {
                Assert.True(Kit.Until(() => s.Posts("check") == 1 && !Kit.Get<bool>(f, "licBusy")));
                InLicense(f, d =>
                {
                    Assert.Contains("is paused on this PC", Texts(d));
                    Press(d, "Check now", "was not found");
                    Assert.Equal(2, s.Posts("check"));
                    Assert.Equal(string.Empty, Kit.Get<string>(f, "licToken"));
                    Press(d, "Remove license from this PC", "The license is removed from this PC");
                    Assert.Equal(1, s.Posts("release"));
                    Assert.Contains("Free version", Texts(d));
                });
                Assert.Contains("Remove license " + Key + " from this PC?", Kit.Dialogs.Last());
                Assert.False(Kit.Get<bool>(f, "LicHasKey"));
                Assert.DoesNotContain("license=", File.ReadAllText(Path.Combine(Kit.CfgDir, "settings.ini")));
            });
    }

    // job 4: the start-up check and the timer's check reach the stand-in and leave the program free;
    // with no server, the stored licence stays and Check now says it could not reach the server
    [Fact]
    public void BackgroundCheckReachesTheServerAndStaysFree()
    {
        using (var s = new Server())
            Run(Ini(s.Url, true), f =>
            {
                Assert.True(Kit.Until(() => Kit.Status(f).Contains("License: The license key was not found")), Kit.Status(f));
                Assert.Equal(string.Empty, Kit.Get<string>(f, "licToken"));
                Kit.Set(f, "licLastTry", 0L);
                Kit.Call(Kit.Get<System.Windows.Forms.Timer>(f, "licTimer"), "OnTick", EventArgs.Empty);
                Assert.True(Kit.Until(() => s.Posts("check") == 2));
                Assert.Equal(1, Kit.Get<int>(f, "tier"));
            });
        Run(Ini("http://127.0.0.1:" + FreePort() + "/license/", true), f =>
        {
            Assert.True(Kit.Until(() => Kit.Get<long>(f, "licLastTry") > 0));
            Assert.Equal("e30.c2ln", Kit.Get<string>(f, "licToken"));
            Assert.Equal(1, Kit.Get<int>(f, "tier"));
            InLicense(f, d => Press(d, "Check now", "Could not reach the license server"));
        });
    }

    // job 5: MASTER on the free tier opens the licence window and falls back to Not in a pool
    [Fact]
    public void MasterOnTheFreeTierOpensTheLicense()
    {
        Run(null, f =>
        {
            bool opened = false;
            Kit.OnDialog = d => { if (d.GetType().Name != "LicenseForm") return false; opened = true; d.Close(); return true; };
            Kit.Click(Kit.Get<RadioButton>(f, "rMaster"));
            Kit.OnDialog = d => false;
            Assert.True(opened);
            Assert.True(Kit.Get<RadioButton>(f, "rOff").Checked);
            Assert.False(Kit.Get<RadioButton>(f, "rMaster").Checked);
        });
    }

    [Fact]
    public void KeysAreNormalisedAndChecked()
    {
        Assert.Equal("LHAAAAABBBBBCCCCCDDDDD", Lic.NormKey(" lh-aaaaa bbbbb_ccccc.ddddd "));
        Assert.True(Lic.LooksLikeKey("lhaaaaabbbbbcccccddddd"));
        Assert.False(Lic.LooksLikeKey("LH-AAAAA-BBBBB-CCCCC-DDDD"));
        Assert.False(Lic.LooksLikeKey("XH-AAAAA-BBBBB-CCCCC-DDDDD"));
        Assert.Equal(Key, Lic.PrettyKey("lh aaaaa bbbbb ccccc ddddd"));
        Assert.Equal("LH-123", Lic.PrettyKey("  LH-123 "));
        Assert.False(Lic.IsOwnerKey(new string('a', 64)));
    }

    static string B64u(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

    /// <summary>A token in the server's form whose signature is not the licence server's.</summary>
    static string Forged(string machine, long chk, long exp)
    {
        string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "v", 1 }, { "lic", 7 }, { "pu", exp }, { "chk", chk }, { "exp", exp },
            { "k4", "DDDD" }, { "plan", "pro" }, { "st", "active" }, { "mh", machine }, { "seats", 1 } });
        var sig = new byte[256]; new Random(1).NextBytes(sig);
        return B64u(Encoding.UTF8.GetBytes(json)) + "." + B64u(sig);
    }

    // The signature is checked first: a token for this PC, in date, is refused when it is not
    // signed by the licence server.
    [Fact]
    public void TokensWithoutTheServersSignatureAreRefused()
    {
        long now = Lic.Now; string why;
        string t = Forged(Lic.MachineId(), now, now + 86400 * 30);
        Assert.Null(Lic.Read(t, out why));
        Assert.Equal("the license token is not genuine", why);
        Assert.Null(Lic.Read("no-dot", out why)); Assert.Equal("no license token", why);
        Assert.Null(Lic.Read("!!.??", out why)); Assert.Equal("the license token could not be read", why);
        // an "ok" answer carrying such a token is turned into a refusal and nothing is stored
        var post = Lic.Post;
        Lic.Post = (u, j) => "{\"ok\":true,\"token\":\"" + t + "\"}";
        try
        {
            Run(null, f => InLicense(f, d =>
            {
                Kit.All(d).OfType<TextBox>().First().Text = Key;
                Press(d, "Register this PC", "The license server's answer is not genuine");
                Assert.Equal(1, Kit.Get<int>(f, "tier"));
                Assert.False(Kit.Get<bool>(f, "LicHasKey"));
            }));
        }
        finally { Lic.Post = post; }
    }
}
