// TEMPORARY compile skeleton, to be replaced by the real class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Windows.Forms;

class PoolAgent {
    public string BindIp, AppSha, Version; public int Port = 47900;
    public Func<string> Key, Name; public Action<string> Log; public Func<Dictionary<string, object>> Status;
    public Func<string, string, Dictionary<string, object>, Dictionary<string, object>> Control; public Func<string, string> Chat, Hash;
    public void Start() { } public void Stop() { }
}
