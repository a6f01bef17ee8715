// Part of the llama.cpp stand-in (see Program.cs): reads what the stand-in needs from a GGUF model,
// the header's key/values and each tensor's name and size (the distance to the next tensor's data).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

class Tensor { public string Name, File; public long Offset, Size; public int Layer = -1; }

class Model {
    public string Path, Arch = string.Empty;
    public Dictionary<string, object> Meta = new Dictionary<string, object>();
    public List<Tensor> Tensors = new List<Tensor>();
    public List<string> Parts = new List<string>();
    public long Bytes { get { return Tensors.Sum(t => t.Size); } }

    public long Int(string key, long dflt) {
        object v; if (!Meta.TryGetValue(key.Replace("{arch}", Arch), out v)) return dflt;
        if (v is object[]) { var a = (object[])v; return a.Length > 0 ? Convert.ToInt64(a.Max(x => Convert.ToInt64(x))) : dflt; }
        try { return Convert.ToInt64(v); } catch { return dflt; }
    }
    public int Layers { get { return (int)Int("{arch}.block_count", Tensors.Count == 0 ? 0 : Tensors.Max(t => t.Layer) + 1); } }

    /// Reads the file given by -m and, for a split model ("-00001-of-00003.gguf"), its other parts.
    public static Model Open(string path) {
        var m = new Model { Path = path };
        var sp = Regex.Match(path, @"^(.*)-(\d{5})-of-(\d{5})\.gguf$", RegexOptions.IgnoreCase);
        if (sp.Success) for (int i = 1; i <= int.Parse(sp.Groups[3].Value); i++) m.Parts.Add(sp.Groups[1].Value + "-" + i.ToString("00000") + "-of-" + sp.Groups[3].Value + ".gguf");
        else m.Parts.Add(path);
        foreach (var p in m.Parts) {
            if (!File.Exists(p)) throw new Exception("failed to open " + p + ": No such file or directory");
            m.ReadPart(p);
        }
        return m;
    }

    void ReadPart(string path) {
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var r = new BinaryReader(fs)) {
            if (fs.Length < 24 || r.ReadUInt32() != 0x46554747) throw new Exception("invalid magic characters in " + path + " (not a GGUF file)");
            uint ver = r.ReadUInt32();
            if (ver < 2 || ver > 3) throw new Exception("unsupported GGUF version " + ver);
            long nt = r.ReadInt64(), nkv = r.ReadInt64();
            for (long i = 0; i < nkv; i++) { string k = Str(r); object v = Val(r, r.ReadUInt32()); if (!Meta.ContainsKey(k)) Meta[k] = v; }
            object a; if (Meta.TryGetValue("general.architecture", out a)) Arch = a.ToString();
            var list = new List<Tensor>();
            for (long i = 0; i < nt; i++) {
                var t = new Tensor { Name = Str(r), File = path };
                uint nd = r.ReadUInt32(); for (int d = 0; d < nd; d++) r.ReadInt64();
                r.ReadUInt32(); t.Offset = r.ReadInt64();
                var lm = Regex.Match(t.Name, @"^blk\.(\d+)\.");
                if (lm.Success) t.Layer = int.Parse(lm.Groups[1].Value);
                list.Add(t);
            }
            long align = Math.Max(1, Int("general.alignment", 32));
            long data = (fs.Position + align - 1) / align * align;
            list = list.OrderBy(t => t.Offset).ToList();
            for (int i = 0; i < list.Count; i++) {
                long end = i + 1 < list.Count ? list[i + 1].Offset : fs.Length - data;
                list[i].Size = Math.Max(0, end - list[i].Offset); list[i].Offset += data;
            }
            Tensors.AddRange(list);
        }
    }

    static string Str(BinaryReader r) { long n = r.ReadInt64(); if (n < 0 || n > 1 << 24) throw new Exception("bad GGUF string"); return Encoding.UTF8.GetString(r.ReadBytes((int)n)); }

    static object Val(BinaryReader r, uint t) {
        switch (t) {
            case 0: return r.ReadByte(); case 1: return r.ReadSByte(); case 2: return r.ReadUInt16(); case 3: return r.ReadInt16();
            case 4: return r.ReadUInt32(); case 5: return r.ReadInt32(); case 6: return r.ReadSingle(); case 7: return r.ReadByte() != 0;
            case 8: return Str(r); case 10: return r.ReadUInt64(); case 11: return r.ReadInt64(); case 12: return r.ReadDouble();
            case 9: {
                uint at = r.ReadUInt32(); long n = r.ReadInt64(); var arr = new object[n];
                for (long i = 0; i < n; i++) arr[i] = Val(r, at);
                return arr;
            }
            default: throw new Exception("bad GGUF value type " + t);
        }
    }
}
