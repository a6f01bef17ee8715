// Test helper: writes small but well-formed GGUF v3 files from a test (no binary test data is committed).
//
//   GgufFile.Model(path, arch: "llama", layers: 4, moe: false, nextn: 0, parts: 1)
//       a model: general.* keys, {arch}.block_count/context_length/embedding_length/attention.head_count(_kv)/
//       key_length/value_length (+ expert_count/expert_used_count for MoE, nextn_predict_layers when nextn > 0),
//       tensors token_embd.weight, blk.N.attn_*, blk.N.ffn_* (MoE: ffn_gate_inp, ffn_*_exps, ffn_*_shexp),
//       blk.N.nextn.* for the last nextn blocks, output_norm.weight, output.weight. With parts > 1 it writes
//       "<path without .gguf>-0000k-of-0000N.gguf" (split.no/split.count/split.tensors.count, metadata only in
//       part 1, like llama-gguf-split). Returns the files written, in part order.
//   GgufFile.Mmproj(path)                 a vision projector (general.architecture = "clip").
//   GgufFile.Write(path, kv, tensors)     any file: kv = { key, value, key, value, ... } where the value's CLR type
//       picks the GGUF type (byte u8, sbyte i8, ushort u16, short i16, uint u32, int i32, float f32, bool, string,
//       ulong u64, long i64, double f64, arrays of those = array); tensors = GgufFile.T(name, ggmlType, ne...).
//       general.alignment in kv (uint) sets the alignment (default 32). Returns the absolute data-section offset.
//   GgufFile.Cut(path, keep)               truncates the file to keep bytes (a download cut short).
//   GgufFile.Size(type, ne...)             exact ggml byte size of a tensor (types F32 F16 Q4_0 Q8_0 Q4_K Q6_K ...).
// Tensor data bytes are a fixed pattern (index and position), so hashes of the data are deterministic.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public static class GgufFile
{
    public const int F32 = 0, F16 = 1, Q4_0 = 2, Q8_0 = 8, Q4_K = 12, Q6_K = 14, BF16 = 30;

    public class Tensor { public string Name; public int Type; public long[] Ne; }

    public static Tensor T(string name, int type, params long[] ne) { return new Tensor { Name = name, Type = type, Ne = ne }; }

    // ggml type id -> (block size, bytes per block)
    static readonly Dictionary<int, int[]> Blocks = new Dictionary<int, int[]> {
        { 0, new[] { 1, 4 } }, { 1, new[] { 1, 2 } }, { 2, new[] { 32, 18 } }, { 3, new[] { 32, 20 } }, { 6, new[] { 32, 22 } },
        { 7, new[] { 32, 24 } }, { 8, new[] { 32, 34 } }, { 10, new[] { 256, 84 } }, { 11, new[] { 256, 110 } },
        { 12, new[] { 256, 144 } }, { 13, new[] { 256, 176 } }, { 14, new[] { 256, 210 } }, { 23, new[] { 256, 136 } },
        { 24, new[] { 1, 1 } }, { 26, new[] { 1, 4 } }, { 30, new[] { 1, 2 } }, { 39, new[] { 32, 17 } } };

    public static long Size(int type, params long[] ne)
    {
        int[] b = Blocks[type];
        long n = ne[0] / b[0] * b[1];
        for (int i = 1; i < ne.Length; i++) n *= ne[i];
        return n;
    }

    public static long Write(string path, object[] kv, IList<Tensor> tensors)
    {
        int align = 32;
        for (int i = 0; i + 1 < kv.Length; i += 2) if ((string)kv[i] == "general.alignment") align = Convert.ToInt32(kv[i + 1]);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write(Encoding.ASCII.GetBytes("GGUF")); w.Write(3u); w.Write((ulong)tensors.Count); w.Write((ulong)(kv.Length / 2));
            for (int i = 0; i + 1 < kv.Length; i += 2) { Str(w, (string)kv[i]); w.Write(TypeOf(kv[i + 1])); Val(w, kv[i + 1]); }
            long rel = 0; var offs = new List<long>();
            foreach (Tensor t in tensors)
            {
                Str(w, t.Name); w.Write((uint)t.Ne.Length);
                foreach (long d in t.Ne) w.Write((ulong)d);
                w.Write((uint)t.Type); w.Write((ulong)rel); offs.Add(rel);
                rel = Up(rel + Size(t.Type, t.Ne), align);
            }
            long data = Up(w.BaseStream.Position, align);
            w.Write(new byte[data - w.BaseStream.Position]);
            for (int k = 0; k < tensors.Count; k++)
            {
                w.BaseStream.Position = data + offs[k];
                long n = Size(tensors[k].Type, tensors[k].Ne);
                var buf = new byte[n];
                for (long j = 0; j < n; j++) buf[j] = (byte)(j * 7 + k * 13 + 1);
                w.Write(buf);
            }
            w.Write(new byte[data + rel - w.BaseStream.Position]);
            return data;
        }
    }

    public static List<string> Model(string path, string arch = "llama", int layers = 4, bool moe = false, int nextn = 0, int parts = 1,
                                     string name = "Test Model", int ctx = 8192, int type = Q8_0)
    {
        const int embd = 64, ff = 128, vocab = 256, heads = 4, kvh = 2, hd = 16, nexp = 4;
        var ts = new List<Tensor> { T("token_embd.weight", type, embd, vocab) };
        for (int l = 0; l < layers; l++)
        {
            string b = "blk." + l + ".";
            ts.Add(T(b + "attn_norm.weight", F32, embd));
            ts.Add(T(b + "attn_q.weight", type, embd, heads * hd)); ts.Add(T(b + "attn_k.weight", type, embd, kvh * hd));
            ts.Add(T(b + "attn_v.weight", type, embd, kvh * hd)); ts.Add(T(b + "attn_output.weight", type, heads * hd, embd));
            ts.Add(T(b + "ffn_norm.weight", F32, embd));
            if (moe)
            {
                ts.Add(T(b + "ffn_gate_inp.weight", F32, embd, nexp));
                ts.Add(T(b + "ffn_gate_exps.weight", type, embd, ff, nexp)); ts.Add(T(b + "ffn_up_exps.weight", type, embd, ff, nexp));
                ts.Add(T(b + "ffn_down_exps.weight", type, ff, embd, nexp));
                ts.Add(T(b + "ffn_gate_shexp.weight", type, embd, ff)); ts.Add(T(b + "ffn_up_shexp.weight", type, embd, ff));
                ts.Add(T(b + "ffn_down_shexp.weight", type, ff, embd));
            }
            else
            {
                ts.Add(T(b + "ffn_gate.weight", type, embd, ff)); ts.Add(T(b + "ffn_up.weight", type, embd, ff));
                ts.Add(T(b + "ffn_down.weight", type, ff, embd));
            }
            if (l >= layers - nextn)
            {
                ts.Add(T(b + "nextn.eh_proj.weight", type, 2 * embd, embd));
                ts.Add(T(b + "nextn.enorm.weight", F32, embd)); ts.Add(T(b + "nextn.hnorm.weight", F32, embd));
            }
        }
        ts.Add(T("output_norm.weight", F32, embd)); ts.Add(T("output.weight", type, embd, vocab));
        var kv = new List<object> { "general.architecture", arch, "general.name", name, "general.alignment", 32u,
            arch + ".block_count", (uint)layers, arch + ".context_length", (uint)ctx, arch + ".embedding_length", (uint)embd,
            arch + ".feed_forward_length", (uint)ff, arch + ".attention.head_count", (uint)heads, arch + ".attention.head_count_kv", (uint)kvh,
            arch + ".attention.key_length", (uint)hd, arch + ".attention.value_length", (uint)hd,
            "tokenizer.ggml.model", "gpt2", "tokenizer.ggml.tokens", Enumerable.Range(0, vocab).Select(i => "t" + i).ToArray() };
        if (moe) kv.AddRange(new object[] { arch + ".expert_count", (uint)nexp, arch + ".expert_used_count", 2u });
        if (nextn > 0) kv.AddRange(new object[] { arch + ".nextn_predict_layers", (uint)nextn });
        var files = new List<string>();
        if (parts <= 1) { Write(path, kv.ToArray(), ts); files.Add(path); return files; }
        string stem = path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase) ? path.Substring(0, path.Length - 5) : path;
        int per = (ts.Count + parts - 1) / parts;
        for (int k = 0; k < parts; k++)
        {
            var split = new object[] { "split.no", (ushort)k, "split.count", (ushort)parts, "split.tensors.count", ts.Count };
            string f = stem + "-" + (k + 1).ToString("00000") + "-of-" + parts.ToString("00000") + ".gguf";
            Write(f, (k == 0 ? kv.Concat(split) : split).ToArray(), ts.Skip(k * per).Take(per).ToList());
            files.Add(f);
        }
        return files;
    }

    public static void Mmproj(string path)
    {
        Write(path, new object[] { "general.architecture", "clip", "general.name", "Test mmproj", "clip.has_vision_encoder", true,
            "clip.vision.embedding_length", 64u, "clip.vision.block_count", 1u },
            new[] { T("v.patch_embd.weight", F16, 14, 14, 3, 64), T("v.blk.0.attn_q.weight", F16, 64, 64), T("mm.0.weight", F16, 64, 64) });
    }

    public static void Cut(string path, long keep)
    {
        using (var f = new FileStream(path, FileMode.Open)) f.SetLength(keep);
    }

    static long Up(long x, int a) { return (x + a - 1) / a * a; }

    static void Str(BinaryWriter w, string s) { byte[] b = Encoding.UTF8.GetBytes(s); w.Write((ulong)b.Length); w.Write(b); }

    static readonly Type[] Types = { typeof(byte), typeof(sbyte), typeof(ushort), typeof(short), typeof(uint), typeof(int), typeof(float),
                                     typeof(bool), typeof(string), typeof(Array), typeof(ulong), typeof(long), typeof(double) };

    static uint TypeOf(object v) { return v is Array ? 9u : (uint)Array.IndexOf(Types, v.GetType()); }

    static void Val(BinaryWriter w, object v)
    {
        switch (v)
        {
            case string s: Str(w, s); break;
            case bool b: w.Write((byte)(b ? 1 : 0)); break;
            case Array a:
                Type et = a.GetType().GetElementType();
                w.Write(et.IsArray ? 9u : (uint)Array.IndexOf(Types, et)); w.Write((ulong)a.Length);
                foreach (object e in a) Val(w, e);
                break;
            case byte x: w.Write(x); break; case sbyte x: w.Write(x); break; case ushort x: w.Write(x); break; case short x: w.Write(x); break;
            case uint x: w.Write(x); break; case int x: w.Write(x); break; case float x: w.Write(x); break; case ulong x: w.Write(x); break;
            case long x: w.Write(x); break; case double x: w.Write(x); break;
            default: throw new ArgumentException("no GGUF type for " + v.GetType());
        }
    }
}
