using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// The ROCm (TheRock) folder that llama.cpp's AMD (HIP) build loads hipBLAS and rocBLAS from.
/// Nothing is installed: the folder is only put first in the PATH of the programs started.
/// </summary>
static class Rocm
{
    /// <summary>
    /// The folder holding hipblas.dll: f itself or f\bin. Null when there is none.
    /// </summary>
    public static string Bin(string f)
    {
        if (string.IsNullOrWhiteSpace(f)) return null;
        try
        {
            f = f.Trim();
            if (File.Exists(Path.Combine(f, "hipblas.dll"))) return f;
            var b = Path.Combine(f, "bin");
            return File.Exists(Path.Combine(b, "hipblas.dll")) ? b : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// True for llama.cpp's AMD build (ggml-hip.dll) that does not ship hipBLAS itself.
    /// </summary>
    public static bool Needed(string d)
    {
        if (string.IsNullOrWhiteSpace(d)) return false;
        try { return File.Exists(Path.Combine(d, "ggml-hip.dll")) && Bin(d) == null; } catch { return false; }
    }

    /// <summary>
    /// Looks for a ROCm folder next to llama.cpp, in Desktop, Documents, Downloads and the drive
    /// roots, a few folders deep. Returns the first folder whose Bin is found (it may be a bin
    /// folder itself), or null.
    /// </summary>
    public static string Find(string d)
    {
        var roots = new List<KeyValuePair<string, int>>();
        Action<string, int> add = (r, depth) => { if (!string.IsNullOrWhiteSpace(r)) roots.Add(new KeyValuePair<string, int>(r.Trim(), depth)); };
        try { if (!string.IsNullOrWhiteSpace(d)) { add(d, 1); add(Path.GetDirectoryName(Path.GetFullPath(d.Trim())), 2); } } catch { }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var n in new[] { "Desktop", "Documents", "Downloads" }) add(string.IsNullOrEmpty(home) ? null : Path.Combine(home, n), 2);
        try { foreach (var v in DriveInfo.GetDrives()) if (v.DriveType == DriveType.Fixed && v.IsReady && (Path.DirectorySeparatorChar == '\\' || v.Name == "/")) add(v.Name, 1); } catch { }
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in roots)
        {
            // breadth first, so a folder near the root wins over a deeper one
            var level = new List<string> { r.Key };
            for (int depth = 0; depth <= r.Value && level.Count > 0; depth++)
            {
                var next = new List<string>();
                foreach (var f in level)
                {
                    if (!seen.Add(f)) continue;
                    if (Bin(f) != null) return f;
                    if (depth < r.Value) try { next.AddRange(Directory.GetDirectories(f)); } catch { }   // no access: skipped
                }
                level = next;
            }
        }
        return null;
    }

    /// <summary>
    /// The gfx targets (gfx1030, gfx90a ...) of the rocBLAS kernel files beside bin; empty when
    /// they can't be read.
    /// </summary>
    public static List<string> Targets(string b)
    {
        var t = new List<string>();
        if (string.IsNullOrEmpty(b)) return t;
        foreach (var lib in new[] { Path.Combine(b, "rocblas", "library"), Path.Combine(Path.GetDirectoryName(b.TrimEnd('\\', '/')) ?? b, "lib", "rocblas", "library") })
            try
            {
                if (Directory.Exists(lib))
                    foreach (var f in Directory.GetFiles(lib))
                        foreach (Match m in Regex.Matches(Path.GetFileName(f), @"gfx[0-9a-f]{3,4}(?![0-9a-z])", RegexOptions.IgnoreCase))
                            if (!t.Contains(m.Value.ToLowerInvariant())) t.Add(m.Value.ToLowerInvariant());
            }
            catch { }
        t.Sort(StringComparer.Ordinal);
        return t;
    }

    /// <summary>
    /// Puts bin first in the PATH of the program to start and sets Vars(bin). Does nothing
    /// without a bin folder.
    /// </summary>
    public static void Apply(ProcessStartInfo psi, string bin)
    {
        if (string.IsNullOrEmpty(bin)) return;
        var path = psi.EnvironmentVariables["PATH"];
        psi.EnvironmentVariables["PATH"] = string.IsNullOrEmpty(path) ? bin : bin + Path.PathSeparator + path;
        foreach (var kv in Vars(bin)) psi.EnvironmentVariables[kv.Key] = kv.Value;
    }

    /// <summary>
    /// The environment variables besides PATH that point rocBLAS and HIP at the folder.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string>> Vars(string bin)
    {
        var v = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(bin)) return v;
        var b = bin.TrimEnd('\\', '/');
        var root = Path.GetFileName(b).Equals("bin", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(b) : b;
        v["ROCBLAS_TENSILE_LIBPATH"] = Path.Combine(b, "rocblas", "library");
        v["HIP_PATH"] = root;
        v["ROCM_PATH"] = root;
        return v;
    }
}
