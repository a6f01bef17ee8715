/// <summary>
/// One tensor of one GGUF file. Offset is absolute in File; NBytes is ggml's exact data size.
/// Layer is the block number, or -1 outside the blocks.
/// </summary>
internal class TensorInfo
{
    public string Name = string.Empty, File = string.Empty;
    public int Layer = -1, Type;
    public Cat Kind;
    public long NBytes, Offset;
    public long[] Ne = new long[0];

    public long Bytes { get { return NBytes; } set { NBytes = value; } }
}
