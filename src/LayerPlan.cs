/// <summary>
/// One model block in the placement plan. Sizes are bytes; CoreAt and ExpAt are places:
/// 0 and up index the ticked devices, -1 is RAM, -2 is the drive.
/// </summary>
internal class LayerPlan
{
    public int Layer;
    /// <summary>bytes read per word for the core: CoreBase plus the expert parts kept with it</summary>
    public long Core;
    public long CoreBase;
    /// <summary>routed-expert bytes that go where ExpAt says (ExpAll minus Kept)</summary>
    public long Experts;
    public long ExpAll;
    /// <summary>the ffn_down_exps share of ExpAll</summary>
    public long ExpDown;
    public long Kept;
    public long Kv;
    public int CoreAt;
    public int ExpAt;
    /// <summary>expert parts of this layer: -1 follows Tune, 0 together, 1 down stays with the core, 2 gate+up stay</summary>
    public int Split = -1;
}
