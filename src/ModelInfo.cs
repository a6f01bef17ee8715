using System.Collections.Generic;

/// <summary>
/// What the GGUF header says about a model (Gguf.Read). Bytes is the size of all parts found;
/// TensorsOk is false when some part or tensor table could not be read.
/// </summary>
internal class ModelInfo
{
    public string Path, Name = string.Empty, Arch = string.Empty;
    public int Layers, NextN, Experts, ExpertsUsed, Heads, KvHeads, KeyLen, ValLen, Embd, CtxTrain, Parts;
    public long Bytes;
    public bool TensorsOk;
    public List<TensorInfo> Tensors = new List<TensorInfo>();

    public bool IsMoE { get { return Experts > 0 && (!TensorsOk || Sum(Cat.Experts) > 0); } }
    public double GiB { get { return Bytes / 1073741824.0; } }

    double[] sums;
    int summed = -1;

    /// <summary>Bytes of all tensors of one kind, kept until the tensor list changes.</summary>
    public double Sum(Cat c)
    {
        if (sums == null || summed != Tensors.Count)
        {
            sums = new double[7];
            foreach (TensorInfo t in Tensors) sums[(int)t.Kind] += t.NBytes;
            summed = Tensors.Count;
        }
        return sums[(int)c];
    }
}
