using System.Collections.Generic;

/// <summary>
/// One place in the plan's totals (Tiers()): a ticked device, RAM or the drive. Sizes in GB (GiB).
/// </summary>
internal class Tier
{
    public string Label;
    /// <summary>room for the plan; 0 for the drive</summary>
    public double CapGB;
    public double UsedGB;
    public double KvGB;
    public bool Disk;
    public Dictionary<Cat, double> Parts = new Dictionary<Cat, double>();
}
