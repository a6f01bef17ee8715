/*
 * Checks Setup's findings: the GPU grid filled from the device list llama-server prints, the
 * replan when a GPU is ticked off or its GB/s edited, the ROCm folder check and search, the RAM,
 * cores and drive speed read from this machine, and the Hw.Shell and Rocm helpers beneath them.
 * Devices points LLAMA_STANDIN_DEVICES at a chosen list and WithGpus opens a window after Find
 * GPUs, so every test that uses them clears the variable in finally. RocmDir builds an empty
 * folder tree with only the file names the checks look for.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

/// <summary>Page 1 Setup: GPUs, ROCm folder, this PC, drive speed; and the host probes they rest on.</summary>
public class SetupTests
{
    /// <summary>
    /// Only existence matters, so each file holds one character; parent folders are made first.
    /// </summary>
    static string Touch(string dir, string name)
    {
        var f = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        File.WriteAllText(f, "x");
        return f;
    }

    /// <summary>A TheRock-like folder: bin\hipblas.dll and rocBLAS kernels for the given targets.</summary>
    static string RocmDir(string root, params string[] gfx)
    {
        var d = Path.Combine(root, "TheRock");
        Touch(d, Path.Combine("bin", "hipblas.dll"));
        foreach (var g in gfx)
        {
            // Two files per target; the targets are later read back from these names.
            Touch(d, Path.Combine("bin", "rocblas", "library", "TensileLibrary_lazy_" + g + ".dat"));
            Touch(d, Path.Combine("bin", "rocblas", "library", "Kernels.so-000-" + g + ".hsaco"));
        }
        return d;
    }

    /// <summary>Points the llama-server stand-in at a device list of its own (none when lines is empty).</summary>
    static string Devices(params string[] lines)
    {
        var f = Path.Combine(Kit.TempDir("devices"), "devices.txt");
        // With no lines the file is empty, and Find GPUs reports no GPU.
        File.WriteAllLines(f, lines);
        Environment.SetEnvironmentVariable("LLAMA_STANDIN_DEVICES", f);
        return f;
    }

    static MainForm WithGpus()
    {
        // "build 6543" becomes the llama build number; each GPU line is name | description | total
        // MiB | free MiB.
        Devices("build 6543", "ROCm0 | AMD Radeon PRO V620 | 30704 | 30000", "ROCm1 | NVIDIA GeForce RTX 3090 | 24576 | 23000");
        try
        {
            var f = Kit.Start();
            Kit.Get<TextBox>(f, "tLlama").Text = Kit.LlamaDir;
            Kit.Click(f, "Find GPUs");
            return f;
        }
        catch { Environment.SetEnvironmentVariable("LLAMA_STANDIN_DEVICES", null); throw; }
    }

    /// <summary>
    /// The first cell is the Use tick box, so it is skipped and the rest read as text.
    /// </summary>
    static string[] Row(DataGridViewRow r) { return r.Cells.Cast<DataGridViewCell>().Skip(1).Select(c => Convert.ToString(c.Value)).ToArray(); }

    // job 1: Find GPUs fills the grid from llama.cpp's device list
    [Fact]
    public void FindGpusFillsTheGrid()
    {
        var f = WithGpus();
        try
        {
            var grid = Kit.Get<DataGridView>(f, "gGpu");
            Assert.Equal(2, grid.Rows.Count);
            // 30704 MiB is 29.98 GB, shown as 30; 30000 MiB is 29.30, shown 29.3; the last column
            // is GB/s.
            Assert.Equal(new[] { "ROCm0", "AMD Radeon PRO V620", "30", "29.3", "512" }, Row(grid.Rows[0]));
            Assert.Equal(new[] { "ROCm1", "NVIDIA GeForce RTX 3090", "24", "22.5", "936" }, Row(grid.Rows[1]));
            Assert.True(grid.Rows.Cast<DataGridViewRow>().All(r => (bool)r.Cells[0].Value));
            Assert.Equal(6543, Kit.Get<int>(f, "llamaBuild"));
            // 54 GB is the two totals, 30 plus 24.
            Assert.StartsWith("Found 2 GPU(s) with 54 GB.", Kit.Status(f));
            // One lane per GPU plus RAM and the drive.
            Assert.Equal(4, Kit.Get<System.Collections.IList>(f, "lanes").Count);      // two GPUs, RAM, drive

            var tLlama = Kit.Get<TextBox>(f, "tLlama");
            tLlama.Text = Kit.TempDir("nollama");
            Kit.Click(f, "Find GPUs");
            // A folder without llama-server.exe keeps the old rows.
            Assert.Equal("llama-server.exe is not in that folder.", Kit.Status(f));
            Assert.Equal(2, grid.Rows.Count);

            Devices();
            tLlama.Text = Kit.LlamaDir;
            Kit.Click(f, "Find GPUs");
            Assert.StartsWith("llama.cpp found no GPU (CPU + RAM only).", Kit.Status(f));
            Assert.Equal(0, grid.Rows.Count);
        }
        finally { Kit.Close(f); Environment.SetEnvironmentVariable("LLAMA_STANDIN_DEVICES", null); }
    }

    // job 2: ticking a GPU off re-plans on the rest; a GB/s edit is kept only when positive
    [Fact]
    public void ChoosingGpusReplans()
    {
        var f = WithGpus();
        try
        {
            Kit.Call(f, "OpenModel", GgufFile.Model(Path.Combine(Kit.TempDir("model"), "m.gguf"))[0], false);
            var grid = Kit.Get<DataGridView>(f, "gGpu");
            var gpus = Kit.Get<System.Collections.IList>(f, "gpus");
            Kit.Call(f, "Status", "before");
            grid.Rows[0].Cells[0].Value = false;
            // Pump lets the cell change event run before the checks.
            Kit.Pump(50);
            Assert.False(Kit.Get<bool>(gpus[0], "Use"));
            Assert.Equal(3, Kit.Get<System.Collections.IList>(f, "lanes").Count);
            // A status other than "before" proves placing ran again.
            Assert.NotEqual("before", Kit.Status(f));                  // placed again
            Assert.Equal(4, Kit.Get<System.Collections.IList>(f, "Plan").Count);

            // Cells[5] is the GB/s column; 700 is kept.
            grid.Rows[1].Cells[5].Value = "700";
            Assert.Equal(700.0, Kit.Get<double>(gpus[1], "BwGBs"));
            grid.Rows[1].Cells[5].Value = "0";
            grid.Rows[1].Cells[5].Value = "-5";
            // 0 and -5 are rejected, so 700 stays.
            Assert.Equal(700.0, Kit.Get<double>(gpus[1], "BwGBs"));
        }
        finally { Kit.Close(f); Environment.SetEnvironmentVariable("LLAMA_STANDIN_DEVICES", null); }
    }

    // job 3: Browse takes a folder only with hipblas.dll; Find ROCm finds one next to llama.cpp
    [Fact]
    public void RocmFolderIsCheckedAndFound()
    {
        var root = Kit.TempDir("rocm");
        var rock = RocmDir(root, "gfx1100", "gfx1030");
        Directory.CreateDirectory(Path.Combine(root, "llama"));
        var f = Kit.Start();
        try
        {
            var tRocm = Kit.Get<TextBox>(f, "tRocm");
            // what Browse does with the folder picked
            tRocm.Text = Kit.TempDir("norocm");
            // The same check Browse runs on the chosen folder.
            Kit.Call(f, "RocmCheck", true);
            Assert.StartsWith("That ROCm folder has no hipblas.dll", Kit.Status(f));
            tRocm.Text = rock;
            Kit.Call(f, "RocmCheck", true);
            // The targets are listed in sorted order, whatever order they were created in.
            Assert.Contains("ROCm folder OK: hipBLAS + rocBLAS for gfx1030, gfx1100.", Kit.Status(f));

            tRocm.Text = string.Empty;
            Kit.Get<TextBox>(f, "tLlama").Text = Path.Combine(root, "llama");
            Kit.Click(f, "Find ROCm");
            // Find ROCm starts from the llama.cpp folder and finds the sibling TheRock, which
            // holds bin.
            Assert.Equal(rock, tRocm.Text);                        // the bin folder's parent
            Assert.Equal(Path.Combine(rock, "bin"), Kit.Call(f, "RocmBin"));
        }
        finally { Kit.Close(f); }
    }

    // job 4: the start-up scan reads this machine; threads and keep-free RAM follow it
    [Fact]
    public void ThisPcComesFromThisMachine()
    {
        var f = Kit.Start();
        try
        {
            // MemTotal is in kB; dividing twice by 1024 gives GB, for example 16384000 kB is 15.6.
            double kb = double.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s*(\d+)").Groups[1].Value);
            double total = Kit.Get<double>(f, "ramTotal"), free = Kit.Get<double>(f, "ramFree");
            Assert.Equal(kb / 1024 / 1024, total, 2);
            Assert.InRange(free, 0.01, total);
            // Distinct socket,core pairs from lscpu count physical cores, not threads.
            int cores = Hw.Shell("lscpu", "-p=SOCKET,CORE", null, 10000).Split('\n').Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith("#")).Distinct().Count();
            Assert.Equal(cores, Kit.Get<int>(f, "cores"));
            Assert.Equal("RAM: " + total.ToString("0") + " GB (" + free.ToString("0") + " GB free now)", Kit.Norm(Kit.Get<Label>(f, "lHwRam").Text));
            Assert.Equal("Processor: " + cores + " cores / " + Environment.ProcessorCount + " threads", Kit.Norm(Kit.Get<Label>(f, "lHwCpu").Text));
            Assert.Equal(cores, (int)Kit.Get<NumericUpDown>(f, "nThreads").Value);
            // 8% of RAM kept free, held to 6..16 GB: 64 GB gives 5.12, raised to 6; 128 gives 10;
            // 256 gives 20.48, cut to 16.
            Assert.Equal((decimal)Math.Round(Math.Max(6, Math.Min(16, total * 0.08))), Kit.Get<NumericUpDown>(f, "nKeepRam").Value);
        }
        finally { Kit.Close(f); }
    }

    // job 5: Measure reads the model's largest part and sets the drive speed
    [Fact]
    public void MeasureSetsTheDriveSpeed()
    {
        var f = Kit.Start();
        try
        {
            Kit.Click(f, "All settings");                       // This PC is shown there
            Kit.Click(f, "Measure");
            Assert.StartsWith("Pick a model first", Kit.Status(f));

            var parts = GgufFile.Model(Path.Combine(Kit.TempDir("disk"), "m.gguf"), layers: 8, parts: 2);
            // 4 << 20 is 4194304 bytes, appended so the second part is the largest.
            using (var s = new FileStream(parts[1], FileMode.Append)) s.Write(new byte[4 << 20], 0, 4 << 20);   // the largest part
            Kit.Call(f, "OpenModel", parts[0], false);
            var n = Kit.Get<NumericUpDown>(f, "nDiskBw");
            // Set to 1.0 so a measured change is visible.
            n.Value = 1.0m;
            Kit.Click(f, "Measure");
            var m = Regex.Match(Kit.Status(f), @"^Your drive reads ([\d.]+) GB/s\.$");
            Assert.True(m.Success, Kit.Status(f));
            double v = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            // The box holds the reading held to 0.05..20, within 0.01.
            Assert.InRange((double)n.Value, Math.Max(0.05, Math.Min(20, v)) - 0.01, Math.Max(0.05, Math.Min(20, v)) + 0.01);
            Assert.NotEqual(1.0m, n.Value);
        }
        finally { Kit.Close(f); }
    }

    [Fact]
    public void ShellJoinsBothStreamsAndGivesEmptyOnFailure()
    {
        var both = Hw.Shell("sh", "-c \"echo to-out; echo to-err 1>&2\"", null, 10000);
        Assert.Contains("to-out", both);
        Assert.Contains("to-err", both);
        // A program that cannot start gives an empty string, not an exception.
        Assert.Equal(string.Empty, Hw.Shell("no-such-program-here", "--version", null, 10000));
        var sw = Stopwatch.StartNew();
        // The 500 ms limit ends the wait with an empty string even though "early" was printed; the
        // stopwatch shows the 20 s sleep was not awaited.
        Assert.Equal(string.Empty, Hw.Shell("sh", "-c \"echo early; sleep 20\"", null, 500));
        Assert.True(sw.ElapsedMilliseconds < 5000);
        // with a ROCm folder, the program sees it first in PATH and rocBLAS pointed at it
        var rock = RocmDir(Kit.TempDir("rocm"), "gfx1030");
        var bin = Path.Combine(rock, "bin");
        // The fifth argument is the ROCm bin folder, which sets the environment checked on the
        // next lines.
        var env = Hw.Shell("sh", "-c \"echo $PATH; echo $ROCBLAS_TENSILE_LIBPATH; echo $HIP_PATH\"", null, 10000, bin).Split('\n');
        Assert.StartsWith(bin + Path.PathSeparator, env[0]);
        Assert.Equal(Path.Combine(bin, "rocblas", "library"), env[1].Trim());
        Assert.Equal(rock, env[2].Trim());
        // PATH is not among Rocm.Vars; Hw.Shell prepends the bin folder itself.
        Assert.DoesNotContain(Rocm.Vars(bin), kv => kv.Key == "PATH");
    }

    [Fact]
    public void RocmFolderRules()
    {
        var root = Kit.TempDir("rocm");
        var rock = RocmDir(root, "gfx1030", "gfx90a", "gfx1100");
        Assert.Equal(Path.Combine(rock, "bin"), Rocm.Bin(rock));
        // Either the root or its bin folder gives the same bin; a folder without hipblas.dll,
        // empty text or a missing path gives null.
        Assert.Equal(Path.Combine(rock, "bin"), Rocm.Bin(Path.Combine(rock, "bin")));
        Assert.Null(Rocm.Bin(root));
        Assert.Null(Rocm.Bin(""));
        Assert.Null(Rocm.Bin(Path.Combine(root, "missing")));
        // Names sort ordinally, so gfx90a comes after gfx1100 because '1' is below '9'.
        Assert.Equal(new[] { "gfx1030", "gfx1100", "gfx90a" }, Rocm.Targets(Path.Combine(rock, "bin")).ToArray());
        var bare = Path.GetDirectoryName(Touch(root, Path.Combine("bare", "hipblas.dll")));
        // A bin with only hipblas.dll has no targets.
        Assert.Empty(Rocm.Targets(bare));
        // the AMD build of llama.cpp needs one, unless it ships hipBLAS itself
        var llama = Path.GetDirectoryName(Touch(root, Path.Combine("llama", "ggml-hip.dll")));
        // ggml-hip.dll alone means the AMD build needs a ROCm folder; once hipblas.dll sits beside
        // it, it does not.
        Assert.True(Rocm.Needed(llama));
        Touch(llama, "hipblas.dll");
        Assert.False(Rocm.Needed(llama));
    }
}
