using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Probes of this PC: running a tool, RAM, cores, card and drive speeds. Each reads the Windows
/// source and, where that is absent (Mono on Linux), the Linux one.
/// </summary>
static class Hw
{
    static bool Win { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

    /// <summary>
    /// Runs exe with args and returns its stdout and stderr together, or "" on a timeout or any
    /// failure (a missing program included). Never null.
    /// </summary>
    public static string Shell(string exe, string args, string workDir, int timeoutMs, string rocmBin = null)
    {
        var sb = new StringBuilder();
        // not disposed: a killed process may still signal them after the return
        var outDone = new ManualResetEvent(false); var errDone = new ManualResetEvent(false);
        try
        {
            var psi = new ProcessStartInfo(exe, args ?? string.Empty) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            if (!string.IsNullOrEmpty(workDir) && Directory.Exists(workDir)) psi.WorkingDirectory = workDir;
            Rocm.Apply(psi, rocmBin);
            using (var p = new Process { StartInfo = psi })
            {
                p.OutputDataReceived += (s, e) => { if (e.Data == null) outDone.Set(); else lock (sb) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data == null) errDone.Set(); else lock (sb) sb.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return string.Empty; }
                // the streams may still hold the last lines; a child that keeps them open is not waited
                // for long (one handle at a time: WaitAll is refused on the STA UI thread)
                outDone.WaitOne(3000); errDone.WaitOne(3000);
                p.CancelOutputRead(); p.CancelErrorRead();
                lock (sb) return sb.ToString();
            }
        }
        catch { return string.Empty; }
    }

    [StructLayout(LayoutKind.Sequential)]
    class MemStatus { public uint Length = 64, Load; public ulong Total, Avail, TotalPage, AvailPage, TotalVirtual, AvailVirtual, AvailExtended; }
    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx([In, Out] MemStatus m);
    [DllImport("kernel32.dll")] static extern bool GetLogicalProcessorInformation(IntPtr buf, ref int len);

    /// <summary>
    /// Total and available RAM in GiB; 0, 0 when neither source can be read.
    /// </summary>
    public static void Ram(out double totalGB, out double freeGB)
    {
        totalGB = freeGB = 0;
        const double GiB = 1024.0 * 1024 * 1024;
        try
        {
            if (Win) { var m = new MemStatus(); if (GlobalMemoryStatusEx(m)) { totalGB = m.Total / GiB; freeGB = m.Avail / GiB; } return; }
            var mi = File.ReadAllText("/proc/meminfo");
            Func<string, double> kb = k => { var x = Regex.Match(mi, "^" + k + @":\s*(\d+)", RegexOptions.Multiline); return x.Success ? double.Parse(x.Groups[1].Value) * 1024 / GiB : 0; };
            totalGB = kb("MemTotal"); freeGB = kb("MemAvailable");
            if (freeGB == 0) freeGB = kb("MemFree");
        }
        catch { }
    }

    /// <summary>
    /// Physical cores; half the logical processors (at least 1) when they can't be counted.
    /// </summary>
    public static int PhysicalCores()
    {
        int n = 0;
        try
        {
            if (Win)
            {
                // SYSTEM_LOGICAL_PROCESSOR_INFORMATION: a ULONG_PTR mask, then the relationship
                // (0 = one processor core), padded to 24 bytes (32-bit) or 32 (64-bit)
                int len = 0; GetLogicalProcessorInformation(IntPtr.Zero, ref len);
                int size = IntPtr.Size == 8 ? 32 : 24;
                var buf = Marshal.AllocHGlobal(len);
                try { if (GetLogicalProcessorInformation(buf, ref len)) for (int o = 0; o + size <= len; o += size) if (Marshal.ReadInt32(buf, o + IntPtr.Size) == 0) n++; }
                finally { Marshal.FreeHGlobal(buf); }
            }
            else
            {
                // one "physical id" / "core id" pair per core, repeated for each of its threads
                n = Regex.Split(File.ReadAllText("/proc/cpuinfo"), @"\n\s*\n")
                    .Select(b => Regex.Match(b, @"physical id\s*:\s*(\d+)").Groups[1].Value + "/" + Regex.Match(b, @"core id\s*:\s*(\d+)").Groups[1].Value)
                    .Where(k => k != "/").Distinct().Count();
            }
        }
        catch { }
        return n > 0 ? n : Math.Max(1, Environment.ProcessorCount / 2);
    }

    // card name patterns and their memory bandwidth in GB/s; the first match wins, so the
    // longer names come before their shorter kin
    static readonly string[][] Bw = {
        new[] { @"5090", "1792" }, new[] { @"5080", "960" }, new[] { @"5070 ?Ti", "896" }, new[] { @"5070", "672" },
        new[] { @"4090", "1008" }, new[] { @"4080", "717" }, new[] { @"4070 ?Ti", "504" }, new[] { @"4070", "504" }, new[] { @"4060 ?Ti", "288" }, new[] { @"4060", "272" },
        new[] { @"3090 ?Ti", "1008" }, new[] { @"3090", "936" }, new[] { @"3080", "760" }, new[] { @"3070", "448" }, new[] { @"3060", "360" },
        new[] { @"2080 ?Ti", "616" }, new[] { @"2080", "448" }, new[] { @"2070", "448" }, new[] { @"1080 ?Ti", "484" }, new[] { @"Titan RTX", "672" },
        new[] { @"H100", "3350" }, new[] { @"A100", "1555" }, new[] { @"L40", "864" }, new[] { @"A6000|6000 Ada", "768" }, new[] { @"A5000", "768" }, new[] { @"A40\b", "696" },
        new[] { @"A4000", "448" }, new[] { @"V100", "900" }, new[] { @"P100", "732" }, new[] { @"P40", "347" }, new[] { @"\bT4\b", "320" }, new[] { @"M40", "288" },
        new[] { @"MI300", "5300" }, new[] { @"MI250", "3277" }, new[] { @"MI210", "1638" }, new[] { @"MI100", "1229" }, new[] { @"MI50|MI60|Radeon VII", "1024" },
        new[] { @"9070", "640" }, new[] { @"7900 ?XTX", "960" }, new[] { @"W7900|W7800", "864" }, new[] { @"7900 ?XT", "800" }, new[] { @"7900", "576" }, new[] { @"7800", "624" }, new[] { @"7700", "432" }, new[] { @"7600", "288" },
        new[] { @"6950", "576" }, new[] { @"V620|V520|W6800|W6900|6900|6800", "512" }, new[] { @"6750|6700", "384" }, new[] { @"6600", "224" },
    };

    /// <summary>
    /// Memory bandwidth in GB/s of a card, looked up by its name; 300 for a card not in the list.
    /// </summary>
    public static double GpuBandwidth(string d)
    {
        var hit = Bw.FirstOrDefault(b => Regex.IsMatch(d ?? string.Empty, b[0], RegexOptions.IgnoreCase));
        return hit != null ? double.Parse(hit[1], System.Globalization.CultureInfo.InvariantCulture) : 300;
    }

    /// <summary>
    /// Reads up to 1 GiB of the file in order and returns GB/s. On Windows it reads past the
    /// cache when the drive allows it.
    /// </summary>
    public static double ReadSpeed(string f)
    {
        const long Max = 1L << 30;
        var buf = new byte[4 << 20];
        Func<FileOptions, double> run = opt => {
            long got = 0; var sw = Stopwatch.StartNew();
            using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, opt))
            {
                // the last 1 GiB of a big file: the header just read when opening the model is not in it
                if (fs.Length > Max) fs.Position = (fs.Length - Max) & ~((long)buf.Length - 1);
                int r; while (got < Max && (r = fs.Read(buf, 0, buf.Length)) > 0) got += r;
            }
            return got / 1e9 / Math.Max(sw.Elapsed.TotalSeconds, 1e-6);
        };
        // 0x20000000 is FILE_FLAG_NO_BUFFERING; a drive that refuses it is read the plain way
        if (Win) try { return run((FileOptions)0x20000000); } catch { }
        return run(FileOptions.SequentialScan);
    }

    static readonly Dictionary<string, string> kinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// "kind|detail" of the drive holding path, e.g. "NVMe SSD|Samsung 990 PRO". Windows caches it
    /// per drive (PowerShell is slow); Linux reads /proc/mounts and /sys/block each time.
    /// </summary>
    public static string DriveKind(string p)
    {
        string root;
        try { root = Path.GetPathRoot(Path.GetFullPath(p)); } catch { return "Unknown|"; }
        if (Win && root.StartsWith(@"\\")) return "Network share|" + root.TrimEnd('\\');
        string k;
        lock (kinds) if (Win && kinds.TryGetValue(root, out k)) return k;
        k = "Unknown|";
        try
        {
            if (Win)
            {
                var dt = new DriveInfo(root).DriveType;
                if (dt == DriveType.Network) k = "Network share|" + root;
                else if (dt == DriveType.Removable) k = "USB drive|" + root;
                else
                {
                    var o = Shell("powershell", "-NoProfile -Command \"$d=Get-Partition -DriveLetter " + root[0] + " | Get-Disk; $p=Get-PhysicalDisk | ?{$_.DeviceId -eq $d.Number}; Write-Output ('' + $d.BusType + '|' + $p.MediaType + '|' + $d.FriendlyName)\"", null, 8000).Trim().Split('|');
                    if (o.Length >= 3)
                        k = (o[0] == "NVMe" ? "NVMe SSD" : o[0] == "USB" ? "USB drive" : o[1] == "HDD" ? "Hard disk" : o[1] == "SSD" ? (o[0] == "SATA" ? "SATA SSD" : "SSD") : "Unknown") + "|" + o[2];
                }
            }
            else
            {
                // the longest mount point holding the path, then its block device in /sys/block
                var full = Path.GetFullPath(p);
                var m = File.ReadAllLines("/proc/mounts").Select(l => l.Split(' ')).Where(x => x.Length > 2 && (full + "/").StartsWith(x[1].TrimEnd('/') + "/"))
                    .OrderByDescending(x => x[1].Length).FirstOrDefault();
                if (m != null && Regex.IsMatch(m[2], @"^(nfs|cifs|smb|9p|fuse\.sshfs)")) k = "Network share|" + m[0];
                else if (m != null && m[0].StartsWith("/dev/"))
                {
                    var dev = Path.GetFileName(m[0]);
                    var blk = Directory.GetDirectories("/sys/block").Select(Path.GetFileName).Where(b => dev.StartsWith(b)).OrderByDescending(b => b.Length).FirstOrDefault();
                    if (blk != null)
                    {
                        Func<string, string> rd = n => { var fn = Path.Combine("/sys/block", blk, n); return File.Exists(fn) ? File.ReadAllText(fn).Trim() : string.Empty; };
                        k = (rd("removable") == "1" ? "USB drive" : blk.StartsWith("nvme") ? "NVMe SSD" : rd("queue/rotational") == "1" ? "Hard disk" : "SATA SSD")
                            + "|" + (rd("device/model") != string.Empty ? rd("device/model") : blk);
                    }
                }
            }
        }
        catch { }
        if (Win) lock (kinds) kinds[root] = k;
        return k;
    }
}
