using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Reads GGUF v2/v3 files (little-endian): the metadata, the tensor table and where each tensor's
/// data sits. Split models are sets of "name-0000k-of-0000N.gguf" files.
/// </summary>
static class Gguf
{
    /// <summary>
    /// A cheap look at one file's header. SplitNo is zero-based and -1 when the file is not a part.
    /// </summary>
    public class Peek
    {
        public string Arch = string.Empty;
        public int SplitNo = -1, SplitCount, SplitTensors;
        public bool NextnTensors;
        public long Bytes;
    }

    static readonly Regex SplitName = new Regex(@"^(.*)-(\d{5})-of-(\d{5})\.gguf$", RegexOptions.IgnoreCase);
    static readonly Regex Block = new Regex(@"^blk\.(\d+)\.");
    static readonly Regex ExpertName = new Regex(@"ffn_[a-z_]*_exps");

    // ggml type id -> values per block and bytes per block (0 for ids no longer in use)
    static readonly int[] BlockLen = { 1, 1, 32, 32, 0, 0, 32, 32, 32, 32, 256, 256, 256, 256, 256, 256, 256, 256, 256, 256, 32, 256, 256, 256, 1, 1, 1, 1, 1, 256, 1, 0, 0, 0, 256, 256, 0, 0, 0, 32, 64 };
    static readonly int[] BlockBytes = { 4, 2, 18, 20, 0, 0, 22, 24, 34, 36, 84, 110, 144, 176, 210, 292, 66, 74, 98, 50, 18, 110, 82, 136, 1, 2, 4, 8, 8, 56, 2, 0, 0, 0, 54, 66, 0, 0, 0, 17, 36 };

    public static Peek Look(string path)
    {
        try
        {
            Dictionary<string, object> kv = new Dictionary<string, object>();
            List<TensorInfo> ts = Parse(path, kv);
            return new Peek
            {
                Arch = Text(kv, "general.architecture"),
                SplitNo = kv.ContainsKey("split.no") ? Int(kv, "split.no") : -1,
                SplitCount = Int(kv, "split.count"),
                SplitTensors = Int(kv, "split.tensors.count"),
                NextnTensors = ts.Any(t => t.Name.Contains("nextn")),
                Bytes = new FileInfo(path).Length
            };
        }
        catch { return null; }
    }

    /// <summary>The first part of a split set when that file exists, otherwise the path itself.</summary>
    public static string FirstPart(string path)
    {
        try
        {
            Match m = SplitName.Match(path ?? string.Empty);
            if (!m.Success) return path;
            string first = m.Groups[1].Value + "-00001-of-" + m.Groups[3].Value + ".gguf";
            return File.Exists(first) ? first : path;
        }
        catch { return path; }
    }

    /// <summary>The existing files of the set, in part order; a single file lists itself.</summary>
    public static List<string> Parts(string path)
    {
        List<string> list = new List<string>();
        try
        {
            Match m = SplitName.Match(path);
            if (!m.Success) { if (File.Exists(path)) list.Add(path); return list; }
            int n = int.Parse(m.Groups[3].Value);
            for (int k = 1; k <= n; k++)
            {
                string f = m.Groups[1].Value + "-" + k.ToString("00000") + "-of-" + m.Groups[3].Value + ".gguf";
                if (File.Exists(f)) list.Add(f);
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Reads the model from its first part, then the tensors of every other part. Never throws:
    /// what cannot be read stays zero and TensorsOk stays false.
    /// </summary>
    public static ModelInfo Read(string path)
    {
        ModelInfo m = new ModelInfo { Path = path };
        List<string> parts = Parts(path);
        m.Parts = parts.Count;
        foreach (string f in parts)
            try { m.Bytes += new FileInfo(f).Length; }
            catch { }
        try
        {
            Dictionary<string, object> kv = Load(path, m, true);
            foreach (string f in parts.Where(x => x != path)) Load(f, m, false);
            Match sm = SplitName.Match(path);
            int want = Math.Max(Int(kv, "split.count"), sm.Success ? int.Parse(sm.Groups[3].Value) : 1), all = Int(kv, "split.tensors.count");
            m.TensorsOk = parts.Count == want && (all <= 0 || all == m.Tensors.Count);
            // without an expert_count key the expert tensors' third dimension gives it
            TensorInfo e = m.Tensors.FirstOrDefault(t => t.Kind == Cat.Experts && t.Ne.Length > 2);
            if (m.Experts <= 0 && e != null) m.Experts = (int)e.Ne[2];
        }
        catch { m.TensorsOk = false; }
        return m;
    }

    /// <summary>
    /// Appends this file's tensors to m.Tensors; with meta it also fills the model-level fields.
    /// Throws for a file it cannot read.
    /// </summary>
    public static void ReadPart(string path, ModelInfo m, bool meta) { Load(path, m, meta); }

    static Dictionary<string, object> Load(string path, ModelInfo m, bool meta)
    {
        Dictionary<string, object> kv = new Dictionary<string, object>();
        List<TensorInfo> ts = Parse(path, kv);
        if (meta)
        {
            string a = Text(kv, "general.architecture");
            m.Arch = a;
            m.Name = Text(kv, "general.name");
            m.Layers = Int(kv, a + ".block_count");
            m.NextN = Int(kv, a + ".nextn_predict_layers");
            m.Experts = Int(kv, a + ".expert_count");
            m.ExpertsUsed = Int(kv, a + ".expert_used_count");
            m.Heads = Int(kv, a + ".attention.head_count");
            // llama.cpp takes head_count_kv as head_count when it is absent
            m.KvHeads = kv.ContainsKey(a + ".attention.head_count_kv") ? Int(kv, a + ".attention.head_count_kv") : m.Heads;
            m.KeyLen = Int(kv, a + ".attention.key_length");
            m.ValLen = Int(kv, a + ".attention.value_length");
            m.Embd = Int(kv, a + ".embedding_length");
            m.CtxTrain = Int(kv, a + ".context_length");
        }
        foreach (TensorInfo t in ts)
        {
            string n = t.Name;
            Match b = Block.Match(n);
            t.Layer = b.Success ? int.Parse(b.Groups[1].Value) : -1;
            // Big tables and the NextN (MTP) blocks carry no layer number, so they never count into a core.
            if (n.Contains("engram") || n.StartsWith("per_layer_token_embd")) { t.Kind = Cat.BigTable; t.Layer = -1; }
            else if (b.Success && (n.Contains(".nextn.") || (m.NextN > 0 && t.Layer >= m.Layers - m.NextN))) { t.Kind = Cat.Output; t.Layer = -1; }
            else if (b.Success) t.Kind = ExpertName.IsMatch(n) ? Cat.Experts : n.Contains("_shexp") ? Cat.Shared : Cat.Core;
            else if (n.StartsWith("token_embd")) t.Kind = Cat.Embed;
            else if (n.StartsWith("output.") || n.StartsWith("output_norm")) t.Kind = Cat.Output;
            else t.Kind = Cat.Other;
        }
        m.Tensors.AddRange(ts);
        return kv;
    }

    /// <summary>
    /// Reads the header of one file: scalar metadata into kv (integers and bools as long, floats as
    /// double, strings; an integer array as its largest value) and the tensor table. Throws for a
    /// file that is not GGUF or is cut short.
    /// </summary>
    static List<TensorInfo> Parse(string path, Dictionary<string, object> kv)
    {
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16))
        using (BinaryReader r = new BinaryReader(fs))
        {
            long size = fs.Length;
            if (r.ReadUInt32() != 0x46554747) throw new InvalidDataException("not a GGUF file");
            uint ver = r.ReadUInt32();
            if (ver < 2 || ver > 3) throw new InvalidDataException("GGUF version " + ver);
            long nt = Count(r, size, 24), nkv = Count(r, size, 12);
            for (long i = 0; i < nkv; i++)
            {
                string key = Str(r, size);
                kv[key] = Value(r, size, r.ReadUInt32());
            }
            List<TensorInfo> ts = new List<TensorInfo>();
            for (long i = 0; i < nt; i++)
            {
                TensorInfo t = new TensorInfo { Name = Str(r, size), File = path };
                uint nd = r.ReadUInt32();
                if (nd > 8) throw new InvalidDataException("bad tensor dims");
                t.Ne = new long[nd];
                for (int d = 0; d < nd; d++) t.Ne[d] = (long)r.ReadUInt64();
                t.Type = (int)r.ReadUInt32();
                t.Offset = (long)r.ReadUInt64();
                ts.Add(t);
            }
            long align = kv.ContainsKey("general.alignment") ? Int(kv, "general.alignment") : 32;
            if (align <= 0) align = 32;
            long data = (fs.Position + align - 1) / align * align;
            List<TensorInfo> byOffset = ts.OrderBy(t => t.Offset).ToList();
            for (int i = 0; i < byOffset.Count; i++)
            {
                TensorInfo t = byOffset[i];
                long n;
                if (t.Type >= 0 && t.Type < BlockLen.Length && BlockLen[t.Type] > 0)
                {
                    n = t.Ne.Length > 0 ? t.Ne[0] / BlockLen[t.Type] * BlockBytes[t.Type] : BlockBytes[t.Type];
                    for (int d = 1; d < t.Ne.Length; d++) n *= t.Ne[d];
                }
                else n = (i + 1 < byOffset.Count ? byOffset[i + 1].Offset : size - data) - t.Offset;
                t.Offset += data;
                if (n < 0 || t.Offset + n > size) throw new EndOfStreamException("the file is cut short");
                t.NBytes = n;
            }
            return ts;
        }
    }

    static long Count(BinaryReader r, long size, int least)
    {
        ulong n = r.ReadUInt64();
        // every entry takes at least that many bytes, so a count past that is garbage
        if (n > (ulong)(size / least)) throw new InvalidDataException("bad count");
        return (long)n;
    }

    static string Str(BinaryReader r, long size)
    {
        ulong n = r.ReadUInt64();
        if (n > (ulong)(size - r.BaseStream.Position)) throw new EndOfStreamException("the file is cut short");
        return Encoding.UTF8.GetString(r.ReadBytes((int)n));
    }

    static readonly int[] FixedSize = { 1, 1, 2, 2, 4, 4, 4, 1, 0, 0, 8, 8, 8 };

    static object Value(BinaryReader r, long size, uint type)
    {
        switch (type)
        {
            case 0: return (long)r.ReadByte();
            case 1: return (long)r.ReadSByte();
            case 2: return (long)r.ReadUInt16();
            case 3: return (long)r.ReadInt16();
            case 4: return (long)r.ReadUInt32();
            case 5: return (long)r.ReadInt32();
            case 6: return (double)r.ReadSingle();
            case 7: return (long)r.ReadByte();
            case 8: return Str(r, size);
            case 10: return (long)r.ReadUInt64();
            case 11: return r.ReadInt64();
            case 12: return r.ReadDouble();
            case 9:
                uint et = r.ReadUInt32();
                long n = Count(r, size, 1);
                if (et < FixedSize.Length && FixedSize[et] > 0 && (et == 6 || et == 7 || et == 12 || n > 4096))
                {
                    // arrays of floats, bools or long integer lists (token types) are skipped unread
                    r.BaseStream.Seek(n * FixedSize[et], SeekOrigin.Current);
                    if (r.BaseStream.Position > size) throw new EndOfStreamException("the file is cut short");
                    return null;
                }
                if (et == 8)
                {
                    for (long i = 0; i < n; i++)
                    {
                        long len = (long)r.ReadUInt64();
                        if (len < 0 || len > size - r.BaseStream.Position) throw new EndOfStreamException("the file is cut short");
                        // short strings are read through the stream's buffer: a seek would drop it
                        if (len > 4096) r.BaseStream.Seek(len, SeekOrigin.Current);
                        else if (r.ReadBytes((int)len).Length != len) throw new EndOfStreamException("the file is cut short");
                    }
                    return null;
                }
                // a short integer array (per-layer head counts): its largest value
                long max = 0;
                for (long i = 0; i < n; i++) max = Math.Max(max, Convert.ToInt64(Value(r, size, et)));
                return max;
            default: throw new InvalidDataException("bad GGUF value type " + type);
        }
    }

    static string Text(Dictionary<string, object> kv, string key)
    {
        object v;
        return kv.TryGetValue(key, out v) && v is string ? (string)v : string.Empty;
    }

    static int Int(Dictionary<string, object> kv, string key)
    {
        object v;
        return kv.TryGetValue(key, out v) && v is long ? (int)Math.Min(int.MaxValue, Math.Max(int.MinValue, (long)v)) : 0;
    }
}
