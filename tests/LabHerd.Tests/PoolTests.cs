/*
 * Runs the pool feature end to end inside one test process. Each rig is a window started through
 * Kit, given one loopback network card and the shared key, then put into helper or master mode by
 * clicking its buttons, so every window runs its own pool agent on its own address. Wire-level
 * rules are checked straight through PoolAgent and PoolClient, while window state is read from
 * private fields and labels by name through Kit's reflection helpers. Answers arrive on background
 * threads, so most checks poll with Kit.Until instead of asserting at once. Every test ends
 * through Done, which empties each rig list before switching the windows off and closing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Page 5 "Expert", the pool (issue 7): two rigs in one test process on loopback addresses, the
/// master on 127.0.0.1 and the helper on 127.0.0.2, each with its own window and pool agent.
/// </summary>
public class PoolTests
{
    /// <summary>
    /// Both keys are well formed and differ, so giving a rig OtherKey makes it act as a rig from
    /// another pool. Tests compare against these exact texts.
    /// </summary>
    const string Key = "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-FFFFF", OtherKey = "ZZZZZ-YYYYY-XXXXX-WWWWW-VVVVV-TTTTT";

    /// <summary>A window on Expert whose two network-card lists hold only a loopback "card" with ip.</summary>
    static MainForm Rig(string name, string ip, string more = "")
    {
        // Kit.Start takes settings as name=value lines separated by CRLF. The text in more is
        // appended as it is, so callers pass whole lines ending in CRLF, such as "tModel=...\r\n".
        MainForm f = Kit.Start("view=all\r\ntLlama=" + Kit.LlamaDir + "\r\n" + more);
        Kit.Call(f, "ShowPage", 4);
        var nic = new PoolNet.Nic { Ip = ip, Name = "loopback test card", Bps = 10000000000L, Speed = "10 Gb/s" };
        foreach (string c in new[] { "cNicReq", "cNicXfer" })
        {
            ComboBox cb = Kit.Get<ComboBox>(f, c);
            // Clearing first drops the cards found at start-up, so selecting index 0 leaves the
            // loopback card as the only choice.
            cb.Items.Clear(); cb.Items.Add(nic); cb.SelectedIndex = 0;
        }
        // Other rigs report this name, which is why the tests expect "rigB" and "rigA" in statuses
        // and labels.
        Kit.Get<TextBox>(f, "tRigName").Text = name;
        Kit.Get<TextBox>(f, "tPoolKey").Text = Key;
        return f;
    }

    /// <summary>
    /// The helper rig, rigB on 127.0.0.2. Because Rig already set a valid key, the click starts its
    /// agent on port 47900.
    /// </summary>
    static MainForm Helper() { MainForm h = Rig("rigB", "127.0.0.2"); Kit.Click(h, "HELPER (slave)"); return h; }

    /// <summary>The master: Pro by reflection (the test of a Pro job sets the tier itself).</summary>
    static MainForm Master(string more = "")
    {
        MainForm m = Rig("rigA", "127.0.0.1", more);
        // Writes the private tier field directly. Without it, the MASTER click opens the licence
        // dialog and falls back to Not in a pool, as HelperRoleStartsAndStopsTheAgent shows.
        Kit.Set(m, "tier", 2);
        Kit.Click(m, "MASTER");
        return m;
    }

    /// <summary>
    /// Accepts nulls and disposed windows, because tests create their rigs inside try and may fail
    /// before both exist.
    /// </summary>
    static void Done(params MainForm[] fs)
    {
        // No rigs left to call (an agent already gone would start a search by broadcast), and Not
        // in a pool: the window's own timers outlive it in a test process.
        foreach (MainForm f in fs.Where(x => x != null && !x.IsDisposed)) Kit.Get<System.Collections.IList>(f, "rigs").Clear();
        // Answer is set to OK first, so any confirmation raised by switching off or closing is
        // accepted instead of waiting for a click.
        foreach (MainForm f in fs.Where(x => x != null && !x.IsDisposed)) { Kit.Answer = s => DialogResult.OK; Kit.Get<RadioButton>(f, "rOff").Checked = true; Kit.Close(f); }
    }

    /// <summary>Clicks the button with that text that is not the pool steps' button (it may show the same text).</summary>
    static void Press(MainForm f, string text)
    {
        // bStep is excluded because its text follows the next pool step, and
        // PoolStepsFollowTheStateAndDoTheNextStep shows it reading "New key", the same as the real
        // button. First throws when nothing matches, which fails the test at that step.
        Kit.Click(Kit.All(f).First(b => (b is ButtonBase) && Kit.Norm(b.Text) == text && b != Kit.Get<Button>(f, "bStep")));
    }

    /// <summary>
    /// ToList copies the window's rigs list, so callers can use IndexOf and LINQ on a fixed list
    /// while the window changes its own.
    /// </summary>
    static List<object> Rigs(MainForm m) { return Kit.Get<System.Collections.IList>(m, "rigs").Cast<object>().ToList(); }
    /// <summary>
    /// Reads a member of a rig entry by name as text, so numeric members compare as strings, for
    /// example Role as "0".
    /// </summary>
    static string Field(object o, string n) { return Convert.ToString(Kit.Get<object>(o, n)); }

    /// <summary>Adds the rig at ip on the master's page and waits for its status answer.</summary>
    static object Add(MainForm m, string ip)
    {
        Kit.Get<TextBox>(m, "tAddIp").Text = ip;
        Press(m, "Add by IP");
        // The entry must already be in rigs right after the click. Adding puts it there before the
        // status answer arrives.
        object r = Rigs(m).First(x => Field(x, "Ip") == ip);
        // Polls until Status leaves "asking...". On failure, the last status seen becomes the
        // assert message.
        Assert.True(Kit.Until(() => Field(r, "Status") != "asking..."), Field(r, "Status"));
        return r;
    }

    static string Call(string ip, string key, string cmd, object args = null, int ms = 5000)
    {
        // Every call goes to pool port 47900. ms is the reply timeout, which the slow chat check
        // lowers to 1000 to get "no reply within 1 s".
        return PoolClient.Call(ip, 47900, key, cmd, args, ms);
    }

    static string Error(Func<string> call)
    {
        // Returns the message of whatever the call threw. A call that succeeds reaches the throw
        // below, which sits outside the try and so fails the test.
        try { call(); } catch (Exception e) { return e.Message; }
        throw new Exception("no error");
    }

    // ---------- rules of the wire ----------

    [Fact]
    public void WrongKeyRefusedBothWaysAndNoAnswerOnlyForAnUnreachableRig()
    {
        // Chat sleeps 3 s before echoing the body. That is longer than the 1000 ms timeout used
        // for the chat call below, so that call must time out.
        var agent = new PoolAgent { BindIp = "127.0.0.2", Key = () => Key, Name = () => "rigB", Version = "5.9",
            Status = () => new Dictionary<string, object> { { "name", "rigB" } },
            Chat = b => { Thread.Sleep(3000); return b; } };
        agent.Start();
        var fake = new TcpListener(IPAddress.Parse("127.0.0.3"), 47900);
        fake.Start();
        try
        {
            // With the right key, status returns the agent's Status dictionary as JSON, and
            // PoolNet.S reads its "name".
            Assert.Equal("rigB", PoolNet.S(PoolNet.Parse(Call("127.0.0.2", Key, "status")), "name"));
            // The agent refuses another key ...
            string e = Error(() => Call("127.0.0.2", OtherKey, "status"));
            Assert.Contains("pool key", e);
            // A refused key is reported as a key problem, not as "No answer", so the two cases can
            // be told apart.
            Assert.False(e.StartsWith("No answer"));
            // ... and the asker refuses an answer that does not prove its key.
            new Thread(() =>
            {
                using (TcpClient c = fake.AcceptTcpClient())
                {
                    NetworkStream s = c.GetStream();
                    // The fake sends a greeting line and reads the request, allowing up to 1 << 20
                    // bytes. It then replies with 64 zeros before a body saying ok:true, and Call
                    // must still reject that answer.
                    PoolNet.WriteLine(s, "LabHerd 1 00ff");
                    PoolNet.ReadLine(s, 1 << 20);
                    PoolNet.WriteLine(s, new string('0', 64) + " {\"ok\":true,\"data\":\"{}\"}");
                    // Keeps the connection open for a moment, so the reply is read before the
                    // socket closes.
                    Thread.Sleep(500);
                }
            }) { IsBackground = true }.Start();
            Assert.Contains("answered with a different pool key", Error(() => Call("127.0.0.3", Key, "status")));
            // Unknown commands, slow answers and unreachable rigs.
            Assert.Contains("Unknown command", Error(() => Call("127.0.0.2", Key, "claim")));
            string slow = Error(() => Call("127.0.0.2", Key, "chat", new Dictionary<string, object> { { "body", "x" } }, 1000));
            // The exact text fixes the format: command, ip:port, and the timeout in whole seconds.
            Assert.Equal("chat on 127.0.0.2:47900: no reply within 1 s.", slow);
            // Nothing listens on 127.0.0.4. Among these checks, only this one is expected to start
            // with "No answer".
            Assert.StartsWith("No answer", Error(() => Call("127.0.0.4", Key, "status")));
            // No key on the agent: refused with a text naming the pool key.
            agent.Key = () => "";
            Assert.Contains("pool key", Error(() => Call("127.0.0.2", Key, "status")));
        }
        finally { agent.Stop(); fake.Stop(); }
    }

    [Fact]
    public void DiscoveryListsAnOtherKeyRigAsNotTrusted()
    {
        var agent = new PoolAgent { BindIp = "127.0.0.2", Key = () => Key, Name = () => "rigB", Version = "5.9", AppSha = "abc" };
        agent.Start();
        try
        {
            var to = new[] { IPAddress.Parse("127.0.0.2") };
            // Discover asks the listed addresses on port 47901 and waits 800 ms. A rig with
            // another key is still listed, with Trusted false and its ip, pool port, name, version
            // and AppSha filled in.
            RigFound other = PoolClient.Discover(OtherKey, 800, to, 47901).Single();
            Assert.False(other.Trusted);
            Assert.Equal(new object[] { "127.0.0.2", 47900, "rigB", "5.9", "abc" }, new object[] { other.Ip, other.Port, other.Name, other.Ver, other.AppSha });
            // An address with no agent gives an empty list, not an error.
            Assert.Empty(PoolClient.Discover(Key, 500, new[] { IPAddress.Parse("127.0.0.5") }, 47901));
        }
        finally { agent.Stop(); }
    }

    // ---------- jobs ----------

    static DataGridView Grid(MainForm m) { return Kit.Get<DataGridView>(m, "gRigs"); }
    static string[] Roles(MainForm m) { return Kit.Get<string[]>(typeof(MainForm), "Roles"); }
    static void Role(MainForm m, object r, int role)
    {
        // Column 7 of gRigs is the role cell. Grid rows follow the order of rigs, so IndexOf finds
        // the row. Pumping messages lets the grid's change handler act as it would on a user's
        // choice. Judging from the tests, role 0 releases, role 1 claims a helper and role 2 makes
        // a sub-agent.
        Grid(m).Rows[Rigs(m).IndexOf(r)].Cells[7].Value = Roles(m)[role];
        Kit.Pump(50);
    }

    [Fact]
    public void PoolKeyNewCopyShowAndKeyId()
    {
        MainForm f = Kit.Start();
        try
        {
            Kit.Call(f, "ShowPage", 4);
            TextBox t = Kit.Get<TextBox>(f, "tPoolKey");
            // The box is empty here, so New key fills it without asking, and Kit.Dialogs stays
            // empty.
            Press(f, "New key");
            string key = t.Text;
            // Six groups of five digits or capital letters joined by dashes, 35 characters in all.
            Assert.Matches("^[0-9A-Z]{5}(-[0-9A-Z]{5}){5}$", key);
            Assert.Empty(Kit.Dialogs);
            // Once a key exists, New key asks first. Cancel keeps the old key and OK replaces it.
            Kit.Answer = s => DialogResult.Cancel;
            Press(f, "New key");
            Assert.Equal(key, t.Text);
            Kit.Answer = s => DialogResult.OK;
            Press(f, "New key");
            Assert.NotEqual(key, t.Text);
            Assert.Contains("Make a new pool key? Every rig must then get the new key.", Kit.Dialogs);
            Assert.True(t.UseSystemPasswordChar);
            Press(f, "Show");
            Assert.False(t.UseSystemPasswordChar);
            Press(f, "Copy");
            Assert.Equal(t.Text, Clipboard.GetText());
            // The Key ID in the steps: the same for the same key however it is typed.
            string id = (string)Kit.Call(f, "KeyId");
            // KeyId is six hex digits taken from the key. Retyping the key with spaces, no dashes
            // and lower case gives the same id, as the check after the retype proves.
            Assert.Matches("^[0-9A-F]{6}$", id);
            Kit.Call(f, "UpdatePoolSteps");
            Assert.Contains("Key ID " + id, Kit.Get<List<Label>>(f, "lSteps")[0].Text);
            t.Text = " " + t.Text.Replace("-", " ").ToLowerInvariant();
            Assert.Equal(id, Kit.Call(f, "KeyId"));
            // The rig name is what the pool sees.
            Assert.Equal(Environment.MachineName, Kit.Get<TextBox>(f, "tRigName").Text);
        }
        finally { Done(f); }
    }

    [Fact]
    public void HelperRoleStartsAndStopsTheAgent()
    {
        MainForm f = Rig("rigB", "127.0.0.2");
        // Bound only later in this test, to occupy the helper's address and pool port.
        var taken = new TcpListener(IPAddress.Parse("127.0.0.2"), 47900);
        try
        {
            RadioButton off = Kit.Get<RadioButton>(f, "rOff");
            // "too-short" is not a valid key, so the first HELPER click is refused with "Set a
            // pool key first" and the radio falls back to Off.
            Kit.Get<TextBox>(f, "tPoolKey").Text = "too-short";
            // The window's 2 s timer shows the HELPER banner and covers while the message is up.
            Kit.Answer = s => { Kit.Call(f, "UpdateHelperBanner"); return DialogResult.OK; };
            Kit.Click(f, "HELPER (slave)");
            Assert.True(off.Checked);
            Assert.Contains(Kit.Dialogs, s => s.StartsWith("Set a pool key first"));
            Assert.False(Kit.Get<Panel>(f, "helperBanner").Visible || Kit.Get<List<Panel>>(f, "overlays").Any(o => o.Visible));
            Kit.Get<TextBox>(f, "tPoolKey").Text = Key;
            Kit.Click(f, "HELPER (slave)");
            Assert.True(PoolNet.CanConnect("127.0.0.2", 47900, 1000));
            Assert.Equal("HELPER on 127.0.0.2:47900. Waiting for a master to claim this rig.", Kit.Get<Label>(f, "lShare").Text);
            Kit.Click(f, "Not in a pool");
            Assert.False(PoolNet.CanConnect("127.0.0.2", 47900, 1000));
            Assert.Equal("Not in a pool.", Kit.Get<Label>(f, "lShare").Text);
            // From HELPER, MASTER without a licence and, on Pro, MASTER after the key was cut both
            // fall back to Not in a pool and stop the agent.
            Kit.Click(f, "HELPER (slave)");
            // Closes the licence dialog when it appears and returns true to say it was handled.
            // tier was never set here, so MASTER asks for a licence and falls back.
            Kit.OnDialog = d => { if (d.GetType().Name != "LicenseForm") return false; d.Close(); return true; };
            Kit.Click(f, "MASTER");
            Kit.OnDialog = d => false;
            Assert.False(PoolNet.CanConnect("127.0.0.2", 47900, 1000));
            Assert.Equal("Not in a pool.", Kit.Get<Label>(f, "lShare").Text);
            Kit.Click(f, "HELPER (slave)");
            Kit.Get<TextBox>(f, "tPoolKey").Text = "too-short";
            // tier 2 lets MASTER go ahead, but the cut key still drops the rig to Off. tier goes
            // back to 0 at once.
            Kit.Set(f, "tier", 2);
            Kit.Click(f, "MASTER");
            Kit.Set(f, "tier", 0);
            Assert.True(off.Checked);
            Assert.False(PoolNet.CanConnect("127.0.0.2", 47900, 1000));
            Kit.Get<TextBox>(f, "tPoolKey").Text = Key;
            // A port already taken.
            taken.Start();
            Kit.Click(f, "HELPER (slave)");
            Assert.Contains(Kit.Dialogs, s => s.StartsWith("Could not join the pool: "));
            Assert.True(off.Checked);
            taken.Stop();
        }
        finally { taken.Stop(); Done(f); }
    }

    [Fact]
    public void NetworkCardListsAndWarnings()
    {
        MainForm f = Kit.Start();
        try
        {
            Kit.Call(f, "ShowPage", 4);
            ComboBox req = Kit.Get<ComboBox>(f, "cNicReq"), xfer = Kit.Get<ComboBox>(f, "cNicXfer");
            List<PoolNet.Nic> nics = PoolNet.Nics();
            // The request list holds exactly the cards PoolNet.Nics finds, in the same order. The
            // transfer list holds the same number of cards.
            Assert.Equal(nics.Select(n => n.Ip), req.Items.OfType<PoolNet.Nic>().Select(n => n.Ip));
            Assert.Equal(nics.Count, xfer.Items.OfType<PoolNet.Nic>().Count());
            Assert.All(nics, n => Assert.StartsWith(n.Ip + " ", n.ToString()));
            var slow = new PoolNet.Nic { Ip = "127.0.0.1", Name = "slow", Bps = 1000000000L, Speed = "1 Gb/s" };
            var fast = new PoolNet.Nic { Ip = "127.0.0.2", Name = "fast", Bps = 10000000000L, Speed = "10 Gb/s" };
            foreach (ComboBox c in new[] { req, xfer }) { c.Items.Clear(); c.Items.Add(slow); c.Items.Add(fast); }
            // Selecting fires the handler that rewrites lNetWarn. With both lists on the 1 Gb/s
            // card, it shows both the speed warning and the shared-card warning.
            req.SelectedIndex = 0; xfer.SelectedIndex = 0;
            string warn = Kit.Get<Label>(f, "lNetWarn").Text;
            Assert.Contains("runs at 1 Gb/s. 10 Gb/s or more is recommended", warn);
            Assert.Contains("Requests and helper traffic share one card.", warn);
            // Moving transfers to the 10 Gb/s card replaces both warnings with the single "Good
            // setup" line.
            xfer.SelectedIndex = 1;
            Assert.Equal("Requests: 1 Gb/s, models + helpers: 10 Gb/s on a separate card. Good setup.", Kit.Get<Label>(f, "lNetWarn").Text);
        }
        finally { Done(f); }
    }

    [Fact]
    public void AddByIpRefreshTestAndRemove()
    {
        MainForm h = null, m = null;
        try
        {
            h = Helper();
            m = Master();
            object r = Add(m, "127.0.0.2");
            // An unclaimed helper that answered with the same key.
            Assert.Equal("helper, free", Field(r, "Status"));
            DataGridView g = Grid(m);
            // Cells 0 to 3 hold the name, the ip and two checks. Cell 3 is the key check, which
            // turns to "different" after the key change below.
            Assert.Equal(new object[] { "rigB", "127.0.0.2", "same", "OK" }, Enumerable.Range(0, 4).Select(i => g.Rows[0].Cells[i].Value).ToArray());
            Assert.Contains("RAM", Convert.ToString(g.Rows[0].Cells[4].Value));
            // Test: the report names each check.
            g.CurrentCell = g.Rows[0].Cells[0];
            Press(m, "Test");
            Assert.True(Kit.Until(() => Kit.Dialogs.Any(s => s.Contains("Everything answers."))), string.Join("\n", Kit.Dialogs));
            string rep = Kit.Dialogs.Last();
            Assert.Contains("OK   pool port 47900 on 127.0.0.2 is open", rep);
            Assert.Contains("OK   finding it (port 47901): it answers as rigB, same pool key", rep);
            Assert.Contains("OK   the app answers: rigB, mode helper, version 5.9", rep);
            // Refresh: another key on the helper now.
            Kit.Get<TextBox>(h, "tPoolKey").Text = OtherKey;
            Press(m, "Refresh");
            Assert.True(Kit.Until(() => Field(r, "Status").Contains("pool key")), Field(r, "Status"));
            Assert.Equal("different", Grid(m).Rows[0].Cells[3].Value);
            // Remove selected.
            Grid(m).Rows[0].Selected = true;
            Press(m, "Remove selected");
            Assert.Empty(Rigs(m));
        }
        finally { Done(m, h); }
    }

    [Fact]
    public void RoleCellClaimsReleasesAndMarksSubAgents()
    {
        MainForm h = null, m = null;
        try
        {
            h = Helper();
            m = Master();
            object r = Add(m, "127.0.0.2");
            Role(m, r, 1);
            Assert.True(Kit.Until(() => Field(r, "Status").StartsWith("my helper")), Field(r, "Status"));
            // The helper names its master by name and ip, and starts out lending nothing.
            Assert.True(Kit.Until(() => Kit.Get<Label>(h, "lShare").Text == "HELPER of MASTER rigA (127.0.0.1). Lending: nothing yet."), Kit.Get<Label>(h, "lShare").Text);
            Assert.StartsWith("HELPER of MASTER rigA", Kit.Get<Label>(h, "lBanner1").Text);
            Assert.Contains("This rig is a HELPER of MASTER rigA", Kit.Get<List<Panel>>(h, "overlays")[0].Controls[0].Text);
            // Not used releases it.
            Role(m, r, 0);
            Assert.True(Kit.Until(() => Field(r, "Status") == "released"));
            // An empty claimIp is how the helper records that no master holds it.
            Assert.True(Kit.Until(() => Kit.Get<string>(h, "claimIp") == ""));
            // Release from master, on the helper.
            Role(m, r, 1);
            Assert.True(Kit.Until(() => Kit.Get<Button>(h, "bRelease").Visible));
            Press(h, "Release from master");
            // Release is immediate on the helper, but the master only learns of it on Refresh.
            Assert.Equal("", Kit.Get<string>(h, "claimIp"));
            Press(m, "Refresh");
            Assert.True(Kit.Until(() => Field(r, "Status") == "helper, free"), Field(r, "Status"));
            // A helper that another master holds refuses the claim.
            Role(m, r, 0);
            // Writing claimIp and claimName directly makes the helper act as if another master
            // holds it. The refused claim leaves the role at "0".
            Kit.Set(h, "claimIp", "127.0.0.9"); Kit.Set(h, "claimName", "Boss");
            Role(m, r, 1);
            Assert.True(Kit.Until(() => Field(r, "Status").Contains("already helps master Boss (127.0.0.9)")), Field(r, "Status"));
            Assert.Equal("0", Field(r, "Role"));
            // Sub-agent: the rig answers chat, so Ask a rig lists it.
            Role(m, r, 2);
            // A sub-agent joins the Ask a rig list as its name, two spaces and its ip in brackets.
            Assert.Contains("rigB  (127.0.0.2)", Kit.Get<ComboBox>(m, "cSendRig").Items.Cast<object>().Select(Convert.ToString));
        }
        finally { Done(m, h); }
    }

    [Fact]
    public void PlanReachesTheHelperAndVerifyModelsComparesHashes()
    {
        // The copy goes into lib right away, but the helper only looks there once tLibrary points
        // at it, so it first reports no copy.
        string model = Path.Combine(Kit.TempDir("pool-model"), "pool-model.gguf"), lib = Kit.TempDir("pool-lib"), copy = Path.Combine(lib, "pool-model.gguf");
        GgufFile.Model(model);
        File.Copy(model, copy);
        MainForm h = null, m = null;
        try
        {
            h = Helper();
            m = Master("tModel=" + model + "\r\n");
            object r = Add(m, "127.0.0.2");
            Role(m, r, 1);
            // The plan sync: the helper's banner shows the master's model and whether it has its own copy.
            Label b2 = Kit.Get<Label>(h, "lBanner2");
            Assert.True(Kit.Until(() => b2.Text.Contains("my copy: NO - my part comes over the network")), b2.Text);
            Assert.StartsWith("Model: pool-model.gguf (", b2.Text);
            Assert.True(Kit.Until(() => Field(r, "ModelCopy") == "no copy - its part goes over the network"), Field(r, "ModelCopy"));
            Kit.Get<TextBox>(h, "tLibrary").Text = lib;
            // MarkSync makes the plan go out again, so the helper checks its new library and both
            // sides update.
            Kit.Call(m, "MarkSync");
            Assert.True(Kit.Until(() => b2.Text.Contains("my copy: yes, in my Model library")), b2.Text);
            Assert.True(Kit.Until(() => Field(r, "ModelCopy") == "has it - loads its part itself"), Field(r, "ModelCopy"));
            // Verify models: the same file, then another one under that name, then none.
            Press(m, "Verify models (SHA-256)");
            Assert.True(Kit.Until(() => Field(r, "Status") == "model files match (SHA-256)"), Field(r, "Status"));
            Assert.True(Kit.Until(() => Kit.Get<TextBox>(m, "tPoolLog").Text.Contains("rigB: model files match (SHA-256)")));
            File.WriteAllText(copy, "not the model");
            Press(m, "Verify models (SHA-256)");
            Assert.True(Kit.Until(() => Field(r, "Status") == "model files DIFFER"), Field(r, "Status"));
            File.Delete(copy);
            Press(m, "Verify models (SHA-256)");
            Assert.True(Kit.Until(() => Field(r, "Status") == "0 match, 1 missing"), Field(r, "Status"));
        }
        finally { Done(m, h); }
    }

    /// <summary>A sub-agent rig: an agent whose chat answers with its name and what it was asked.</summary>
    static PoolAgent SubAgent(string name, string ip)
    {
        // Chat parses the request, takes the content of messages[0] and answers in the
        // chat-completions shape with a timings rate of 12.5. For example, "hi there" sent to subC
        // comes back as "subC read: hi there", which shows which rig answered.
        var a = new PoolAgent { BindIp = ip, Key = () => Key, Name = () => name, Version = "5.9",
            Status = () => new Dictionary<string, object> { { "name", name }, { "mode", "off" }, { "version", "5.9" } },
            Chat = body => PoolNet.Json(new Dictionary<string, object> {
                { "choices", new object[] { new Dictionary<string, object> { { "message", new Dictionary<string, object> { { "role", "assistant" },
                    { "content", name + " read: " + PoolNet.S((Dictionary<string, object>)((object[])PoolNet.Parse(body)["messages"])[0], "content") } } } } } },
                { "timings", new Dictionary<string, object> { { "predicted_per_second", 12.5 } } } }) };
        a.Start();
        return a;
    }

    static string Http(string path, string body, string key, out int code)
    {
        var w = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8090" + path);
        // GET when body is null, otherwise POST with a JSON body. The bearer header is added only
        // when key is given.
        w.Method = body == null ? "GET" : "POST"; w.Timeout = 10000;
        if (key != null) w.Headers["Authorization"] = "Bearer " + key;
        if (body != null) { byte[] b = Encoding.UTF8.GetBytes(body); w.ContentType = "application/json"; using (var s = w.GetRequestStream()) s.Write(b, 0, b.Length); }
        try { using (var r = (HttpWebResponse)w.GetResponse()) { code = (int)r.StatusCode; return new StreamReader(r.GetResponseStream()).ReadToEnd(); } }
        catch (WebException e) when (e.Response != null) { code = (int)((HttpWebResponse)e.Response).StatusCode; return new StreamReader(e.Response.GetResponseStream()).ReadToEnd(); }
    }

    static string Answer(string json)
    {
        // Reads choices[0].message.content from a chat-completions reply.
        var c = (Dictionary<string, object>)((object[])PoolNet.Parse(json)["choices"])[0];
        return PoolNet.S((Dictionary<string, object>)c["message"], "content");
    }

    [Fact]
    public void AskARigAndTheRouterReachSubAgents()
    {
        // Sub-agent subB: a rig running its model (the llama-server stand-in); subC: an agent alone.
        string model = Path.Combine(Kit.TempDir("pool-model"), "pool-model.gguf");
        GgufFile.Model(model);
        var free = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 lets the system pick a free port. The port is read and released so subB's
        // server can take it through nPort.
        free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        PoolAgent c = SubAgent("subC", "127.0.0.3");
        MainForm b = null, m = null;
        try
        {
            b = Rig("subB", "127.0.0.2", "tModel=" + model + "\r\nnPort=" + port + "\r\n");
            Kit.Click(b, "HELPER (slave)");
            Kit.Call(b, "StartServer");
            // StartServer launches subB's model server, and readyNow turns true once it serves.
            // The wait allows up to 20 s.
            Assert.True(Kit.Until(() => Kit.Get<bool>(b, "readyNow"), 20000));
            m = Rig("rigA", "127.0.0.1");
            // The key the 8090 API demands as a bearer token, which is why "sk-wrong" gets 401
            // below.
            Kit.Get<TextBox>(m, "tApiKey").Text = "sk-pool";
            Kit.Set(m, "tier", 2);
            Kit.Click(m, "MASTER");
            object rb = Add(m, "127.0.0.2"), rc = Add(m, "127.0.0.3");
            Role(m, rb, 2); Role(m, rc, 2);
            // Ask a rig: the prompt goes over the pool to the sub-agent's own server.
            Kit.Get<ComboBox>(m, "cSendRig").SelectedIndex = 1;
            Kit.Get<TextBox>(m, "tPrompt").Text = "hello pool";
            Press(m, "Send");
            TextBox ans = Kit.Get<TextBox>(m, "tAnswer");
            Assert.True(Kit.Until(() => ans.Text.Contains("tok/s]")), ans.Text);
            // The reply text, a blank line, then a bracket with the rig's name, the time with one
            // decimal and the token rate.
            Assert.Matches(@"^Pool hello\.\r\n\r\n\[subB, \d+\.\d s   [\d.]+ tok/s\]$", ans.Text);
            // The one API on 8090.
            Kit.Click(m, "Serve one API for my sub-agent rigs (port 8090)");
            Assert.StartsWith("API for all sub-agents: http://127.0.0.1:8090/v1", Kit.Get<Label>(m, "lRouter").Text);
            int code;
            string models = Http("/v1/models", null, "sk-pool", out code);
            Assert.Equal(200, code);
            // Each sub-agent is listed as "rig:" plus its name, in the order the rigs were added.
            Assert.Equal(new[] { "rig:subB", "rig:subC" }, ((object[])PoolNet.Parse(models)["data"]).Select(x => PoolNet.S((Dictionary<string, object>)x, "id")));
            string ask = "{\"model\":\"rig:subC\",\"messages\":[{\"role\":\"user\",\"content\":\"hi there\"}]}";
            Assert.Equal("subC read: hi there", Answer(Http("/v1/chat/completions", ask, "sk-pool", out code)));
            string any = "{\"messages\":[{\"role\":\"user\",\"content\":\"hi there\"}]}";
            // With no model named, two requests get one answer from each rig. A set of two
            // distinct answers means the router sent them to different rigs.
            var who = new HashSet<string>(Enumerable.Range(0, 2).Select(i => Answer(Http("/v1/chat/completions", any, "sk-pool", out code))));
            Assert.Equal(new HashSet<string> { "There hi.", "subC read: hi there" }, who);
            Http("/v1/models", null, "sk-wrong", out code);
            Assert.Equal(401, code);
            // Setting both roles back to 0 empties the router, so it answers 503 with the text
            // checked next.
            Role(m, rb, 0); Role(m, rc, 0);
            Assert.Contains("No sub-agent rigs are connected.", Http("/v1/chat/completions", any, "sk-pool", out code));
            Assert.Equal(503, code);
        }
        finally
        {
            c.Stop();
            // subB's server process is killed if StopServer leaves it running. Errors are
            // swallowed so Done always runs.
            if (b != null) { try { Kit.Call(b, "StopServer"); } catch { } var p = Kit.Get<System.Diagnostics.Process>(b, "proc"); try { if (p != null && !p.HasExited) p.Kill(); } catch { } }
            Done(m, b);
        }
    }

    [Fact]
    public void PoolStepsFollowTheStateAndDoTheNextStep()
    {
        MainForm f = Rig("rigA", "127.0.0.1");
        try
        {
            // An empty key with tier 2 starts the steps at step 1. UpdatePoolSteps refreshes bStep
            // and the lSteps lines from the window state.
            Kit.Get<TextBox>(f, "tPoolKey").Text = "";
            Kit.Set(f, "tier", 2);
            Kit.Call(f, "UpdatePoolSteps");
            Button next = Kit.Get<Button>(f, "bStep");
            List<Label> lines = Kit.Get<List<Label>>(f, "lSteps");
            Assert.Equal("New key", next.Text);
            Assert.StartsWith("→   1.  Make a pool key", lines[0].Text);
            Kit.Click(next);
            // A new key is 35 characters with dashes. After PoolNet.Normal it is 30, so Normal
            // drops the five dashes.
            Assert.Equal(30, PoolNet.Normal(Kit.Get<TextBox>(f, "tPoolKey").Text).Length);
            Assert.StartsWith("✓   1.  Pool key set.", lines[0].Text);
            Assert.Equal("Make this the MASTER", next.Text);
            Kit.Click(next);
            // The second step click makes this rig the master, which opens the pool port on its
            // address.
            Assert.True(PoolNet.CanConnect("127.0.0.1", 47900, 1000));
            Assert.StartsWith("✓   2.  This rig is the MASTER", lines[1].Text);
            Assert.Equal("Find rigs", next.Text);
        }
        finally { Done(f); }
    }

    [Fact]
    public void AppFingerprintAndActivityLog()
    {
        MainForm f = Rig("rigB", "127.0.0.2");
        try
        {
            string sha = PoolNet.FileSha256(Application.ExecutablePath, null);
            // appSha is worked out in the background, so the test waits until it matches the hash
            // of the running executable.
            Assert.True(Kit.Until(() => Kit.Get<string>(f, "appSha") == sha));
            Assert.Equal("This app's SHA-256:\r\n" + sha, Kit.Get<Label>(f, "lAppSha").Text);
            Press(f, "Copy SHA-256");
            Assert.Equal(sha, Clipboard.GetText());
            Kit.Click(f, "HELPER (slave)");
            Assert.True(Kit.Until(() => Kit.Get<TextBox>(f, "tPoolLog").Text.Contains("HELPER mode on 127.0.0.2:47900")));
            // Pool log lines are also written to activity.log in the config folder.
            Assert.Contains("HELPER mode on 127.0.0.2:47900", File.ReadAllText(Path.Combine(Kit.CfgDir, "activity.log")));
        }
        finally { Done(f); }
    }

    // ---------- lending (the rpc-server stand-in) ----------

    static int Remote(MainForm m) { return Kit.Get<List<Gpu>>(m, "gpus").Count(g => g.Remote); }

    /// <summary>The helper claimed, lending its GPUs and RAM, and the master's llama.cpp seeing them.</summary>
    static object Connected(MainForm h, MainForm m)
    {
        object r = Add(m, "127.0.0.2");
        Role(m, r, 1);
        Assert.True(Kit.Until(() => Field(r, "Status").StartsWith("my helper")), Field(r, "Status"));
        // Ticks column 6 of the helper's row before Connect / apply. The next step waits up to 30
        // s for three remote devices, CUDA0, CUDA1 and RAM, as LendConnectAndDisconnect shows.
        Grid(m).Rows[Rigs(m).IndexOf(r)].Cells[6].Value = true;
        Kit.Pump(50);
        Press(m, "Connect / apply");
        Assert.True(Kit.Until(() => Remote(m) == 3, 30000), Field(r, "Status") + " | " + Kit.Status(m));
        return r;
    }

    static void Watch(MainForm m)
    {
        // Runs one watchdog round by hand and waits for watchBusy to clear, then pumps so the
        // window updates. The watchdog test counts these rounds.
        Kit.Call(m, "Watchdog");
        Assert.True(Kit.Until(() => !Kit.Get<bool>(m, "watchBusy")));
        Kit.Pump(100);
    }

    static void Kill(MainForm h)
    {
        // rpcProc is the helper's lending process. It is killed so it does not outlive the test.
        var p = h == null ? null : Kit.Get<System.Diagnostics.Process>(h, "rpcProc");
        try { if (p != null && !p.HasExited) p.Kill(); } catch { }
    }

    [Fact]
    public void LendConnectAndDisconnect()
    {
        MainForm h = null, m = null;
        try
        {
            h = Helper();
            m = Master();
            object r = Connected(h, m);
            Assert.Equal("127.0.0.2:50052", Field(r, "Rpc"));
            Assert.Equal("lending CUDA0 + CUDA1 + RAM", Field(r, "Status"));
            var rpc = Kit.Get<System.Diagnostics.Process>(h, "rpcProc");
            Assert.False(rpc.HasExited);
            Assert.True(Kit.Until(() => Kit.Get<Label>(h, "lShare").Text == "HELPER of MASTER rigA (127.0.0.1). Lending: CUDA0,CUDA1,RAM."), Kit.Get<Label>(h, "lShare").Text);
            // The helper's address and port reach the master's command line as an --rpc argument.
            Assert.Contains("--rpc 127.0.0.2:50052", (string)Kit.Call(m, "CommandLine", true));
            Press(m, "Disconnect");
            // Disconnect removes the remote devices and ends the helper's process. Rpc goes back
            // to empty.
            Assert.True(Kit.Until(() => Remote(m) == 0 && rpc.HasExited));
            Assert.Equal("", Field(r, "Rpc"));
        }
        finally { Kill(h); Done(m, h); }
    }

    [Fact]
    public void WatchdogDropsAHelperThatStopsAnsweringAndTakesItBack()
    {
        MainForm h = null, m = null;
        try
        {
            h = Helper();
            m = Master();
            object r = Connected(h, m);
            // The helper stops answering the master (another key: refused, never "No answer").
            Kit.Get<TextBox>(h, "tPoolKey").Text = OtherKey;
            Watch(m);
            // The first missed round only retries and keeps Rpc.
            Assert.Equal("OFFLINE - retrying", Field(r, "Status"));
            Assert.Equal("127.0.0.2:50052", Field(r, "Rpc"));
            Watch(m);
            // The second missed round drops the helper. Rpc moves to DroppedRpc and the remote
            // devices leave the plan.
            Assert.Equal("OFFLINE - dropped out, the pool runs without it", Field(r, "Status"));
            Assert.Equal("127.0.0.2:50052", Field(r, "DroppedRpc"));
            Assert.True(Kit.Until(() => Remote(m) == 0));
            // Back: it rejoins and the plan grows again.
            Kit.Get<TextBox>(h, "tPoolKey").Text = Key;
            // With the key restored, one round brings the same address back from DroppedRpc into
            // Rpc.
            Watch(m);
            Assert.Equal("127.0.0.2:50052", Field(r, "Rpc"));
            Assert.True(Kit.Until(() => Remote(m) == 3));
            Assert.Contains("rigB is back - re-planning with it.", Kit.Get<TextBox>(m, "tPoolLog").Text);
        }
        finally { Kill(h); Done(m, h); }
    }

    [Fact]
    public void PrimeAsksTheHelperToReadItsPartFromItsOwnCopy()
    {
        string model = Path.Combine(Kit.TempDir("pool-model"), "pool-model.gguf"), lib = Kit.TempDir("pool-lib");
        GgufFile.Model(model, moe: true);
        MainForm h = null, m = null;
        try
        {
            h = Rig("rigB", "127.0.0.2");
            Kit.Get<TextBox>(h, "tLibrary").Text = lib;
            Kit.Click(h, "HELPER (slave)");
            m = Master("tModel=" + model + "\r\n");
            Connected(h, m);
            // Spread and AutoPlace build a plan that uses the helper's devices, which
            // HelpersInPlan confirms.
            Kit.Click(m, "Spread");
            Kit.Call(m, "AutoPlace");
            Assert.True((bool)Kit.Call(m, "HelpersInPlan"));
            TextBox log = Kit.Get<TextBox>(m, "tPoolLog");
            bool done = false;
            // PrimeHelpers runs the callback when it finishes, so done tells the test the log
            // lines are written.
            Kit.Call(m, "PrimeHelpers", (Action)(() => done = true));
            Assert.True(Kit.Until(() => done));
            Assert.Contains("Network optimizer: rigB has no copy of pool-model.gguf in its Model library", log.Text);
            File.Copy(model, Path.Combine(lib, "pool-model.gguf"));
            done = false;
            Kit.Call(m, "PrimeHelpers", (Action)(() => done = true));
            Assert.True(Kit.Until(() => done));
            Assert.Contains("Network optimizer: rigB: its part (0 GB) comes from its own copy", log.Text);
            // Only a local layer's experts moved onto the helper: it is primed again.
            var used = (List<Gpu>)Kit.Call(m, "Used");
            // Takes the first plan entry whose core is not on a remote GPU, either unplaced or
            // local, and places its experts on the first remote GPU. That changes the helper's
            // part, so NeedPrime turns true.
            m.Plan.First(x => x.CoreAt < 0 || !used[x.CoreAt].Remote).ExpAt = used.FindIndex(g => g.Remote);
            Assert.True((bool)Kit.Call(m, "NeedPrime"));
        }
        finally { Kill(h); Done(m, h); }
    }
}
