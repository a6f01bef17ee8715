/*
 * Tests drive the setup window's model card and the GGUF reader underneath it, using model files
 * each test writes itself with GgufFile in fresh folders from Kit.TempDir. The window tests start
 * a MainForm and call its OpenModel through Kit.Call, then read labels, grids, sliders and fields
 * by control name. Each of them closes the form in finally, so a failed assertion still tears the
 * window down. The reader tests call Gguf.Read, Look, Parts and FirstPart directly and compare
 * every parsed count, size and offset with what the writer put in. Several tests rename, copy
 * over, delete or truncate files between calls to see what the reader and the card make of damaged
 * or incomplete sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Setup's "Your model" card (OpenModel, ScanFiles, FixParts, the MTP and vision switches) and the
/// GGUF reader's rules underneath it. Every model file is written by the test (GgufFile).
/// </summary>
public class ModelTests
{
    /// <summary>
    /// Each call starts a fresh form, so no test sees another test's model. goPlace goes to
    /// OpenModel unchanged, and the short pump runs before any control is read.
    /// </summary>
    static MainForm Open(string path, bool goPlace = false)
    {
        MainForm f = Kit.Start();
        Kit.Call(f, "OpenModel", path, goPlace);
        Kit.Pump(50);
        return f;
    }

    // the grid's rows as "column 0 | column 1 | column 3"
    static List<string> Rows(MainForm f, string grid)
    {
        // The last cell is taken rather than a fixed index, so grids with different column counts
        // read the same way. For gParts that last cell is the share text, as in "Experts | 0.0 |
        // 50% of them".
        return Kit.Get<DataGridView>(f, grid).Rows.Cast<DataGridViewRow>()
            .Select(r => r.Cells[0].Value + " | " + r.Cells[1].Value + " | " + r.Cells[r.Cells.Count - 1].Value).ToList();
    }

    static string Text(MainForm f, string name) { return Kit.Get<Control>(f, name).Text; }

    [Fact]
    public void OpenModelShowsWhatTheFileSays()
    {
        string dir = Kit.TempDir("open");
        // The writer returns the paths of all parts, and [0] is the only file when no parts count
        // is given.
        string path = GgufFile.Model(Path.Combine(dir, "moe.gguf"), "qwen3moe", layers: 6, moe: true, name: "Tiny MoE", ctx: 32768)[0];
        MainForm f = Open(path, true);
        try
        {
            Assert.Equal("Tiny MoE  -  0.0 GB", Text(f, "lModelHead"));
            // Only moe: true is set, so the 4 experts and 2 used come from the writer's defaults,
            // and that 2 of 4 is the "50% of them" in the parts grid below.
            Assert.Equal("6 layers  -  mixture of experts (2 of 4 experts used per token)  -  1 file(s)  -  context up to 32K", Text(f, "lModelBody"));
            List<string> parts = Rows(f, "gParts");
            Assert.Contains(parts, r => r.StartsWith("Layer cores (attention, norms, shared expert)"));
            Assert.Contains("Experts | 0.0 | 50% of them", parts);
            // the trained 32K is the Soft mark: steps past it count as stretched
            Assert.Equal(4, Kit.Get<Slider>(f, "sCtx").Soft);
            Assert.StartsWith("Model drive:  ", Text(f, "lDrive"));
            // the plan has one row per block, its experts from the _exps tensors
            var plan = Kit.Get<List<LayerPlan>>(f, "Plan");
            Assert.Equal(6, plan.Count);
            // ExpAll counts three expert tensors of 64 x 128 x 4 Q8_0 elements and ExpDown only
            // the down one, given as 128 x 64 x 4. Both shapes hold the same element count, so
            // ExpDown is one third of ExpAll here.
            Assert.Equal(3 * GgufFile.Size(GgufFile.Q8_0, 64, 128, 4), plan[0].ExpAll);
            Assert.Equal(GgufFile.Size(GgufFile.Q8_0, 128, 64, 4), plan[0].ExpDown);
            Assert.StartsWith("Model read.", Kit.Status(f));
        }
        finally { Kit.Close(f); }
    }

    [Fact]
    public void CheckFilesSortsPartsAndNeighbours()
    {
        string dir = Kit.TempDir("scan");
        List<string> p = GgufFile.Model(Path.Combine(dir, "big.gguf"), layers: 8, moe: true, parts: 4);
        // part 3 under another name, its content also copied over part 2, part 4 gone
        File.Move(p[2], Path.Combine(dir, "stray.gguf"));
        File.Copy(Path.Combine(dir, "stray.gguf"), p[1], true);
        File.Delete(p[3]);
        GgufFile.Mmproj(Path.Combine(dir, "proj.gguf"));
        GgufFile.Write(Path.Combine(dir, "head.gguf"), new object[] { "general.architecture", "llama" }, new[] { GgufFile.T("blk.0.nextn.eh_proj.weight", GgufFile.F32, 64, 8) });
        GgufFile.Write(Path.Combine(dir, "small.gguf"), new object[] { "general.architecture", "llama" }, new[] { GgufFile.T("token_embd.weight", GgufFile.F32, 64, 8) });
        // This is a text file with a .gguf name, and no row in the expected list below mentions
        // it.
        File.WriteAllText(Path.Combine(dir, "notes.gguf"), "not a model");
        // p[2] was moved away above, so this opens a path that no longer exists. The card still
        // lands on part 1, as the tModel check shows.
        MainForm f = Open(p[2]);
        try
        {
            Assert.Equal(p[0], Text(f, "tModel"));
            // All Part rows share the empty sort key, and OrderBy is stable, so they keep their
            // grid order. The other rows sort by text, so the check does not depend on the order
            // in which the window lists neighbouring files.
            Assert.Equal(new[] {
                "Part 1 of 4 | big-00001-of-00004.gguf | OK",
                "Part 2 of 4 | big-00002-of-00004.gguf | WRONG PART (inside it says part 3)",
                "Part 3 of 4 | stray.gguf | NEEDS NAME FIX",
                "Part 4 of 4 | big-00004-of-00004.gguf | MISSING",
                "MTP head | head.gguf | can be used",
                "Other model | small.gguf | could be a draft model (Tune)",
                "Vision (mmproj) | proj.gguf | can be used" }, Rows(f, "gFiles").OrderBy(r => r.StartsWith("Part") ? "" : r).ToArray());
            Assert.Equal("1 part(s) need a name fix: press Fix part names.\r\n1 part(s) missing: download them again.", Text(f, "lFileNote"));
            Assert.True(Kit.Get<Button>(f, "bFix").Enabled);
            // two parts of four: the table is incomplete, so the plan falls back to the file sizes
            Assert.False(Kit.Get<ModelInfo>(f, "model").TensorsOk);
            // Only the files named part 1 and part 2 remain in the set, hence 2 file(s). With no
            // ctx given to the writer, the card shows 8K.
            Assert.Equal("8 layers  -  mixture of experts (2 of 4 experts used per token)  -  2 file(s)  -  context up to 8K", Text(f, "lModelBody"));
        }
        finally { Kit.Close(f); }
    }

    [Fact]
    public void FixPartNamesLinksThemAndReopens()
    {
        string dir = Kit.TempDir("fix");
        List<string> p = GgufFile.Model(Path.Combine(dir, "m.gguf"), layers: 4, parts: 3);
        string odd = Path.Combine(dir, "downloaded (2).gguf");
        File.Move(p[1], odd);
        MainForm f = Open(p[0]);
        try
        {
            Assert.Contains("Part 2 of 3 | downloaded (2).gguf | NEEDS NAME FIX", Rows(f, "gFiles"));
            Kit.Click(f, "Fix part names");
            // Both names exist afterwards, so the odd file stays beside its new name. On reopening
            // it is listed as part of another set and is not used.
            Assert.Contains(Kit.Dialogs, d => d.Contains("downloaded (2).gguf  ->  m-00002-of-00003.gguf"));
            Assert.True(File.Exists(p[1]) && File.Exists(odd));
            Assert.Equal(new[] { "Part 1 of 3 | m-00001-of-00003.gguf | OK", "Part 2 of 3 | m-00002-of-00003.gguf | OK", "Part 3 of 3 | m-00003-of-00003.gguf | OK",
                "Part of another set | downloaded (2).gguf | not used" }, Rows(f, "gFiles"));
            // Nothing is left to fix, so the button turns off. With all three parts found, the
            // tensor table is complete again.
            Assert.False(Kit.Get<Button>(f, "bFix").Enabled);
            Assert.True(Kit.Get<ModelInfo>(f, "model").TensorsOk);
        }
        finally { Kit.Close(f); }
    }

    [Fact]
    public void MtpAndVisionSwitchesFollowTheFiles()
    {
        string dir = Kit.TempDir("mtp");
        string path = GgufFile.Model(Path.Combine(dir, "m.gguf"), layers: 8)[0];
        string mtp = Path.Combine(dir, "m-mtp.gguf"), proj = Path.Combine(dir, "mmproj-m.gguf");
        GgufFile.Write(mtp, new object[] { "general.architecture", "llama" }, new[] { GgufFile.T("blk.0.nextn.eh_proj.weight", GgufFile.F32, 64, 8) });
        GgufFile.Mmproj(proj);
        MainForm f = Open(path);
        try
        {
            CheckBox kMtp = Kit.Get<CheckBox>(f, "kMtp"), kVision = Kit.Get<CheckBox>(f, "kVision");
            Assert.True(kMtp.Enabled && kVision.Enabled);
            Assert.Equal("Use MTP speed-up  (MTP file found)", kMtp.Text);
            Assert.Equal("Use vision / pictures  (mmproj found)", kVision.Text);
            Kit.Click(kMtp);
            // Checking MTP selects the second speculative mode and puts the MTP file in tDraft,
            // and unchecking it below returns cSpec to index 0.
            Assert.Equal(1, Kit.Get<ComboBox>(f, "cSpec").SelectedIndex);
            Assert.Equal(mtp, Text(f, "tDraft"));
            Kit.Click(kVision);
            // Args returns the command line as a list, so the projector path is the item right
            // after --mmproj.
            List<string> args = (List<string>)Kit.Call(f, "Args", false);
            Assert.Equal(proj, args[args.IndexOf("--mmproj") + 1]);
            Kit.Click(kMtp);
            Assert.Equal(0, Kit.Get<ComboBox>(f, "cSpec").SelectedIndex);
            // without the files both switch off; NextN layers inside the model turn MTP back on
            File.Delete(mtp); File.Delete(proj);
            // With nextn: 1 the model's own layers carry NextN tensors, so MTP stays usable after
            // the side file is deleted.
            path = GgufFile.Model(Path.Combine(dir, "n.gguf"), "glm4moe", layers: 5, moe: true, nextn: 1)[0];
            File.Delete(Path.Combine(dir, "m.gguf"));
            Kit.Call(f, "OpenModel", path, false);
            Assert.False(kVision.Enabled || kVision.Checked);
            Assert.True(kMtp.Enabled);
            Assert.Equal("Use MTP speed-up  (built into the model)", kMtp.Text);
            Assert.Contains("MTP layers | built into the model (1) | can be used", Rows(f, "gFiles"));
            // Five layers with one NextN layer give four plan rows, so the NextN layer is left out
            // of the plan.
            Assert.Equal(4, Kit.Get<List<LayerPlan>>(f, "Plan").Count);
        }
        finally { Kit.Close(f); }
    }

    // Files that are no model, one cut short and one that is gone: the reader finds nothing in
    // them, and the window opens them as empty. An mmproj is looked at for what it is.
    [Fact]
    public void NonGgufAndCutShortFilesOpenAsEmpty()
    {
        // The projector goes into its own folder, so it is not among the files beside junk.gguf
        // that the card lists.
        string dir = Kit.TempDir("bad"), proj = Path.Combine(Kit.TempDir("proj"), "proj.gguf");
        string junk = Path.Combine(dir, "junk.gguf"), bin = Path.Combine(dir, "bin.gguf"), gone = Path.Combine(dir, "gone.gguf");
        File.WriteAllText(junk, "this is not a model file at all");
        File.WriteAllBytes(bin, new byte[] { 0x47, 0x47, 0x55, 0x46, 3, 0, 0, 0, 255, 255, 255, 255, 255, 255, 255, 127 });
        string cut = GgufFile.Model(Path.Combine(dir, "cut.gguf"), layers: 2)[0];
        // Dropping the last 100 bytes is enough to make Look return null and Read find no layers
        // or tensors. Bytes still reports the shortened length.
        long keep = new FileInfo(cut).Length - 100;
        GgufFile.Cut(cut, keep);
        GgufFile.Mmproj(proj);
        Gguf.Peek p = Gguf.Look(proj);
        Assert.Equal("clip", p.Arch);
        // A single file that belongs to no split set reports SplitNo -1.
        Assert.Equal(-1, p.SplitNo);
        Assert.False(p.NextnTensors);
        Assert.Null(Gguf.Look(bin));
        Assert.Null(Gguf.Look(gone));
        Assert.Null(Gguf.Look(cut));
        ModelInfo g = Gguf.Read(gone);
        // A file that does not exist reads as an empty model rather than an exception: zero parts
        // and bytes, no tensor table and an empty arch.
        Assert.Equal(new object[] { 0, 0L, false, string.Empty }, new object[] { g.Parts, g.Bytes, g.TensorsOk, g.Arch });
        ModelInfo m = Gguf.Read(cut);
        Assert.False(m.TensorsOk);
        Assert.Equal(keep, m.Bytes);
        Assert.Equal(0, m.Layers);
        Assert.Empty(m.Tensors);
        // a helper reading its parts hears why
        Assert.ThrowsAny<Exception>(() => Gguf.ReadPart(cut, new ModelInfo { Path = cut }, false));
        MainForm f = Open(junk);
        try
        {
            // With no name inside the file, the head shows the file name, and 0.0 GB is the short
            // file's size.
            Assert.Equal("junk.gguf  -  0.0 GB", Text(f, "lModelHead"));
            Assert.Equal("0 layers  -  dense model  -  1 file(s)  -  context up to ?", Text(f, "lModelBody"));
            Assert.Empty(Rows(f, "gParts"));
            // the files beside it are no models to offer
            Assert.Equal(new[] { "Model | junk.gguf | OK (one file)" }, Rows(f, "gFiles"));
            Kit.Call(f, "OpenModel", cut, false);
            Assert.Equal("cut.gguf  -  0.0 GB", Text(f, "lModelHead"));
            Assert.False(Kit.Get<ModelInfo>(f, "model").TensorsOk);
            Assert.StartsWith("Model read.", Kit.Status(f));
        }
        finally { Kit.Close(f); }
    }

    // ----- the reader's rules -----

    [Fact]
    public void MetadataOfEveryValueType()
    {
        string path = Path.Combine(Kit.TempDir("kv"), "kv.gguf");
        // Each key uses a different GGUF value type: unsigned and signed integers of every width,
        // float, double, bool, arrays and a nested array. Values are read in sequence, so the
        // reader has to step over every one, including the 5000-entry tokenizer arrays, to reach
        // the keys and tensor info after them.
        GgufFile.Write(path, new object[] {
            "general.architecture", "x", "general.name", "Ünï name", "x.block_count", (byte)5, "x.nextn_predict_layers", (sbyte)1,
            "x.attention.head_count", new[] { 0, 32, 16, 32 }, "x.attention.head_count_kv", (short)8, "x.attention.key_length", 192,
            "x.attention.value_length", 128u, "x.embedding_length", (ulong)4096, "x.context_length", 163840L, "x.expert_count", (ushort)64,
            "x.expert_used_count", (ushort)6, "x.rope.freq_base", 1e6f, "x.norm_eps", 1e-6, "x.flag", true,
            "tokenizer.ggml.tokens", Enumerable.Range(0, 5000).Select(i => "tok" + i).ToArray(), "tokenizer.ggml.scores", new float[5000],
            "tokenizer.ggml.token_type", new int[5000], "x.nested", new[] { new[] { "a" }, new[] { "b", "c" } } },
            new[] { GgufFile.T("blk.0.ffn_up_exps.weight", GgufFile.F16, 32, 8, 64) });
        ModelInfo m = Gguf.Read(path);
        Assert.True(m.TensorsOk);
        // Every integer width comes back as a plain int, and the per-layer head_count array comes
        // out as the single value 32.
        Assert.Equal(new object[] { "x", "Ünï name", 5, 1, 32, 8, 192, 128, 4096, 163840, 64, 6 },
            new object[] { m.Arch, m.Name, m.Layers, m.NextN, m.Heads, m.KvHeads, m.KeyLen, m.ValLen, m.Embd, m.CtxTrain, m.Experts, m.ExpertsUsed });
        Assert.Equal("blk.0.ffn_up_exps.weight", m.Tensors.Single().Name);
        Assert.True(m.IsMoE);
        // without the keys: no NextN, KV heads as heads, experts from the expert tensor's third dimension
        GgufFile.Write(path, new object[] { "general.architecture", "y", "y.attention.head_count", 4u }, new[] { GgufFile.T("blk.0.ffn_up_exps.weight", GgufFile.F16, 32, 8, 16) });
        m = Gguf.Read(path);
        Assert.Equal(new[] { 0, 4, 16, 0 }, new[] { m.NextN, m.KvHeads, m.Experts, m.ExpertsUsed });
        // A missing general.name gives an empty string, not null.
        Assert.Equal(string.Empty, m.Name);
    }

    [Fact]
    public void TensorKindAndLayer()
    {
        string path = Path.Combine(Kit.TempDir("kind"), "k.gguf");
        string[] names = { "token_embd.weight", "blk.0.attn_q.weight", "blk.0.ffn_gate_inp.weight", "blk.0.exp_probs_b.bias", "blk.1.ffn_down.weight",
            "blk.1.ffn_gate_exps.weight", "blk.12.ffn_gate_up_exps.weight", "blk.1.ffn_down_shexp.weight", "blk.2.nextn.eh_proj.weight",
            "blk.15.attn_norm.weight", "per_layer_token_embd.weight", "blk.1.engram.table", "output_norm.weight", "output.weight", "rope_freqs.weight" };
        GgufFile.Write(path, new object[] { "general.architecture", "z", "z.block_count", 16u, "z.nextn_predict_layers", 1u },
            names.Select(n => GgufFile.T(n, GgufFile.F32, 32, 2)).ToArray());
        ModelInfo m = Gguf.Read(path);
        Assert.Equal(names, m.Tensors.Select(t => t.Name));
        // With block_count 16 and nextn_predict_layers 1, block 15 is the NextN block, so
        // blk.15.attn_norm is Output with no layer, as is any name containing nextn, such as
        // blk.2.nextn.eh_proj. The router input and exp_probs_b stay Core and the shared expert is
        // Shared. per_layer_token_embd and the engram table are BigTable.
        Assert.Equal(new[] { "Embed -1", "Core 0", "Core 0", "Core 0", "Core 1", "Experts 1", "Experts 12", "Shared 1", "Output -1",
            "Output -1", "BigTable -1", "BigTable -1", "Output -1", "Output -1", "Other -1" }, m.Tensors.Select(t => t.Kind + " " + t.Layer));
        // Each tensor is 32 x 2 F32, or 256 bytes. Four are Output (the nextn projection, the
        // blk.15 norm, output_norm and output) and two are BigTable.
        Assert.Equal(4 * 256.0, m.Sum(Cat.Output));
        Assert.Equal(2 * 256.0, m.Sum(Cat.BigTable));
    }

    [Fact]
    public void ExactSizesAndAlignedOffsets()
    {
        string dir = Kit.TempDir("align");
        foreach (uint align in new uint[] { 0, 64 })
        {
            string path = Path.Combine(dir, "a" + align + ".gguf");
            var kv = new List<object> { "general.architecture", "llama" };
            if (align > 0) kv.AddRange(new object[] { "general.alignment", align });
            var ts = new[] { GgufFile.T("a.weight", GgufFile.Q4_K, 512, 3), GgufFile.T("b.weight", GgufFile.Q6_K, 256, 1, 1, 2),
                             GgufFile.T("c.weight", GgufFile.Q4_0, 96), GgufFile.T("d.weight", GgufFile.F16, 7, 3) };
            long data = GgufFile.Write(path, kv.ToArray(), ts);
            // A file without general.alignment uses 32, so the align-0 pass checks the default.
            int a = align > 0 ? (int)align : 32;
            Assert.Equal(0, data % a);
            List<TensorInfo> read = Gguf.Read(path).Tensors;
            // Worked sizes: Q4_K 512 x 3 is 6 blocks of 256 at 144 bytes, or 864. Q6_K holds 512
            // elements in 2 blocks of 210 bytes, or 420. Q4_0 96 is 3 blocks of 18, or 54. F16 7 x
            // 3 is 21 x 2, or 42.
            Assert.Equal(new long[] { 864, 420, 54, 42 }, read.Select(t => t.NBytes));
            Assert.Equal(new long[] { 512, 3 }, read[0].Ne);
            long at = data;
            byte[] all = File.ReadAllBytes(path);
            for (int k = 0; k < read.Count; k++)
            {
                Assert.Equal(at, read[k].Offset);
                // the bytes there are this tensor's (the writer's pattern), first and last
                Assert.Equal((byte)(k * 13 + 1), all[read[k].Offset]);
                Assert.Equal((byte)((read[k].NBytes - 1) * 7 + k * 13 + 1), all[read[k].Offset + read[k].NBytes - 1]);
                // Each next offset is this one's size rounded up to the alignment. With 32, 864
                // stays 864, 420 becomes 448 and 54 becomes 64. With 64, 864 becomes 896.
                at += (read[k].NBytes + a - 1) / a * a;
            }
        }
    }

    [Fact]
    public void SplitPartsInOrderAndMissingParts()
    {
        string dir = Kit.TempDir("split");
        List<string> p = GgufFile.Model(Path.Combine(dir, "s.gguf"), layers: 5, moe: true, parts: 3);
        // Parts returns the whole set in order from any member, here from the third part.
        Assert.Equal(p, Gguf.Parts(p[2]));
        Assert.Equal(p[0], Gguf.FirstPart(p[1]));
        ModelInfo m = Gguf.Read(p[0]);
        Assert.True(m.TensorsOk);
        Assert.Equal(3, m.Parts);
        Assert.Equal(p.Sum(x => new FileInfo(x).Length), m.Bytes);
        // The max Layer of 4 below shows that blocks are numbered from 0 across all parts.
        Assert.Equal(5 * 13 + 3, m.Tensors.Count);
        Assert.Equal(p, m.Tensors.Select(t => t.File).Distinct());
        Assert.Equal(4, m.Tensors.Max(t => t.Layer));
        // one file of the set is shown for what it is
        Gguf.Peek k = Gguf.Look(p[1]);
        // SplitNo is counted from 0, so the second file gives 1. SplitTensors, 68, is the whole
        // set's tensor count, the same 5*13 + 3 as above, not just this file's.
        Assert.Equal(new[] { 1, 3, 68 }, new[] { k.SplitNo, k.SplitCount, k.SplitTensors });
        Assert.Equal(new FileInfo(p[1]).Length, k.Bytes);

        File.Delete(p[1]);
        // With the middle file gone, Parts skips the hole, and Read keeps Layers from the metadata
        // but marks the table incomplete.
        Assert.Equal(new[] { p[0], p[2] }, Gguf.Parts(p[0]));
        m = Gguf.Read(p[0]);
        Assert.False(m.TensorsOk);
        Assert.Equal(2, m.Parts);
        Assert.Equal(5, m.Layers);
        File.Delete(p[0]);
        // Once part 1 is gone too, a surviving part is its own first part and the whole of its
        // set, as a single unsplit file also is below.
        Assert.Equal(p[2], Gguf.FirstPart(p[2]));
        Assert.Equal(new[] { p[2] }, Gguf.Parts(p[2]));
        string one = GgufFile.Model(Path.Combine(dir, "one.gguf"), layers: 1)[0];
        Assert.Equal(one, Gguf.FirstPart(one));
        Assert.Equal(new[] { one }, Gguf.Parts(one));
    }
}
