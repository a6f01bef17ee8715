// TEMPORARY compile skeleton, to be replaced by the real class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Windows.Forms;

class ModelInfo {
    public string Path, Name = string.Empty, Arch = string.Empty; public int Layers, NextN, Experts, ExpertsUsed, Heads, KvHeads, KeyLen, ValLen, Embd, CtxTrain, Parts; public long Bytes; public bool TensorsOk;
    public bool IsMoE { get { return Experts > 0; } } public double GiB { get { return Bytes / 1073741824.0; } }
    public List<TensorInfo> Tensors = new List<TensorInfo>(); public double Sum(Cat c) { return 0; }
}
