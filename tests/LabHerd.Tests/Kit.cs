using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// One window system, one thread at a time: the tests drive real forms.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the program as a user would: a fresh settings folder, the main window shown and its
/// events pumped, controls found by their text, and message boxes answered.
/// </summary>
internal static class Kit
{
    static readonly BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>The checkout's root folder (the one holding LabHerd.slnx).</summary>
    public static readonly string Root = FindRoot();
    /// <summary>The llama.cpp stand-in folder, as the README's build command makes it.</summary>
    public static string LlamaDir { get { return Path.Combine(Root, "build", "llama-cpp"); } }
    public static string LicenseServerExe { get { return Path.Combine(Root, "build", "license-server", "license-server.exe"); } }
    public static string WinToolsDir { get { return Path.Combine(Root, "stubs", "windows"); } }

    /// <summary>Every message box text shown since the last Start, in order.</summary>
    public static readonly List<string> Dialogs = new List<string>();
    /// <summary>The answer to a message box, given its text: OK (also Yes) or Cancel (also No).</summary>
    public static Func<string, DialogResult> Answer = s => DialogResult.OK;
    /// <summary>Sees any other modal form first; returns true when it dealt with it (else it is cancelled).</summary>
    public static Func<Form, bool> OnDialog = f => false;

    static string FindRoot()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (d != null && !File.Exists(Path.Combine(d, "LabHerd.slnx")))
            d = Path.GetDirectoryName(d);
        return d ?? Directory.GetCurrentDirectory();
    }

    /// <summary>A new empty folder under the system's temp folder.</summary>
    public static string TempDir(string name)
    {
        string d = Path.Combine(Path.GetTempPath(), "labherd-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>The settings folder of the last Start (its LabHerd subfolder holds settings.ini).</summary>
    public static string ConfigHome { get; private set; }
    public static string CfgDir { get { return Path.Combine(ConfigHome, "LabHerd"); } }

    /// <summary>
    /// Starts the main window as the program does, with a fresh settings folder (or the given one),
    /// holding settingsIni as settings.ini when given. Returns once the Shown start-up has run.
    /// </summary>
    public static MainForm Start(string settingsIni = null, string configHome = null)
    {
        ConfigHome = configHome ?? TempDir("cfg");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        Directory.CreateDirectory(CfgDir);
        if (settingsIni != null) File.WriteAllText(Path.Combine(CfgDir, "settings.ini"), settingsIni);
        Dialogs.Clear();
        Answer = s => DialogResult.OK;
        OnDialog = f => false;
        var form = new MainForm();
        bool shown = false;
        form.Shown += (s, e) => shown = true;
        var t = new Timer { Interval = 50 };
        t.Tick += (s, e) => Watch();
        form.FormClosed += (s, e) => t.Dispose();
        t.Start();
        form.Show();
        Until(() => shown, 20000);
        Pump(200);
        return form;
    }

    /// <summary>Closes the window as the user does (its closing handler runs), answering what it asks.</summary>
    public static void Close(MainForm f)
    {
        if (f.IsDisposed) return;
        f.Close();
        Pump(100);
        if (!f.IsDisposed) f.Dispose();
        // The window's own 2 s timer outlives it here (in the program, the process ends with it):
        // tier 0 makes its pool work a no-op for the tests that follow.
        Set(f, "tier", 0);
    }

    static bool watching;
    static void Watch()
    {
        if (watching) return;
        watching = true;
        try
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f.IsDisposed || !f.Visible) continue;
                if (f.GetType().Name == "MessageBoxForm")
                {
                    string text = Get<string>(f, "msgbox_text") ?? string.Empty;
                    if (Dialogs.Count == 0 || Dialogs[Dialogs.Count - 1] != text || f.Tag == null)
                    {
                        if (f.Tag == null) Dialogs.Add(text);
                        f.Tag = "seen";
                    }
                    bool yes = Answer(text) == DialogResult.OK;
                    var b = Get<MessageBoxButtons>(f, "msgbox_buttons");
                    bool yesNo = b == MessageBoxButtons.YesNo || b == MessageBoxButtons.YesNoCancel;
                    f.DialogResult = yes ? (yesNo ? DialogResult.Yes : DialogResult.OK) : (yesNo ? DialogResult.No : DialogResult.Cancel);
                }
                else if (f.Modal && !OnDialog(f))
                    f.DialogResult = DialogResult.Cancel;
            }
        }
        finally { watching = false; }
    }

    /// <summary>Runs the window's events for about ms milliseconds.</summary>
    public static void Pump(int ms)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        do
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
        } while (DateTime.Now < end);
    }

    /// <summary>Runs the window's events until cond holds (true) or ms pass (false).</summary>
    public static bool Until(Func<bool> cond, int ms = 15000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end)
        {
            Application.DoEvents();
            if (cond()) return true;
            System.Threading.Thread.Sleep(10);
        }
        return cond();
    }

    /// <summary>Every control below root, depth first.</summary>
    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (Control k in All(c)) yield return k;
        }
    }

    /// <summary>The text with its runs of white space made one space, trimmed.</summary>
    public static string Norm(string s)
    {
        return System.Text.RegularExpressions.Regex.Replace(s ?? string.Empty, @"\s+", " ").Trim();
    }

    /// <summary>The first control below root whose text is text (white space folded), else null.</summary>
    public static T Find<T>(Control root, string text) where T : Control
    {
        return All(root).OfType<T>().FirstOrDefault(c => Norm(c.Text) == Norm(text));
    }

    /// <summary>Clicks the button, link, check box or radio button with that text, as a user does.</summary>
    public static void Click(Control root, string text)
    {
        Control c = All(root).FirstOrDefault(x => Norm(x.Text) == Norm(text) && (x is ButtonBase || x is LinkLabel));
        if (c == null) throw new InvalidOperationException("No control with the text '" + text + "'");
        Click(c);
    }

    public static void Click(Control c)
    {
        if (c is Button) ((Button)c).PerformClick();
        else if (c is RadioButton) ((RadioButton)c).Checked = true;
        else if (c is CheckBox) ((CheckBox)c).Checked = !((CheckBox)c).Checked;
        else if (c is LinkLabel) Call(c, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(((LinkLabel)c).Links.Count > 0 ? ((LinkLabel)c).Links[0] : new LinkLabel.Link()));
        else Call(c, "OnClick", EventArgs.Empty);
        Pump(50);
    }

    static MemberInfo Member(Type t, string name)
    {
        for (; t != null; t = t.BaseType)
        {
            MemberInfo m = (MemberInfo)t.GetField(name, Any | BindingFlags.DeclaredOnly) ?? t.GetProperty(name, Any | BindingFlags.DeclaredOnly);
            if (m != null) return m;
        }
        throw new MissingMemberException(name);
    }

    /// <summary>A field or property of o (any access), or a static one when o is a Type.</summary>
    public static T Get<T>(object o, string name)
    {
        Type t = o as Type ?? o.GetType();
        object target = o is Type ? null : o;
        MemberInfo m = Member(t, name);
        object v = m is FieldInfo ? ((FieldInfo)m).GetValue(target) : ((PropertyInfo)m).GetValue(target, null);
        return (T)v;
    }

    public static void Set(object o, string name, object value)
    {
        Type t = o as Type ?? o.GetType();
        object target = o is Type ? null : o;
        MemberInfo m = Member(t, name);
        if (m is FieldInfo) ((FieldInfo)m).SetValue(target, value);
        else ((PropertyInfo)m).SetValue(target, value, null);
    }

    /// <summary>Calls a method of o (any access) whose parameters take args; o may be a Type for a static one.</summary>
    public static object Call(object o, string name, params object[] args)
    {
        Type t = o as Type ?? o.GetType();
        object target = o is Type ? null : o;
        for (; t != null; t = t.BaseType)
        {
            foreach (MethodInfo m in t.GetMethods(Any | BindingFlags.DeclaredOnly).Where(x => x.Name == name))
            {
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length < args.Length || ps.Skip(args.Length).Any(p => !p.IsOptional)) continue;
                bool fits = true;
                for (int i = 0; i < args.Length; i++)
                    if (args[i] != null ? !ps[i].ParameterType.IsInstanceOfType(args[i]) : ps[i].ParameterType.IsValueType) fits = false;
                if (!fits) continue;
                object[] all = args.Concat(ps.Skip(args.Length).Select(p => p.DefaultValue)).ToArray();
                try { return m.Invoke(target, all); }
                catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            }
        }
        throw new MissingMethodException(name);
    }

    /// <summary>The text of the status line at the bottom of the window.</summary>
    public static string Status(MainForm f)
    {
        return Get<Label>(f, "lStatus").Text;
    }
}
