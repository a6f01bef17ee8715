using System;

/// <summary>
/// One llama.cpp device: a GPU of this rig, or a device a helper rig lends over RPC
/// (its GPU, or its RAM + CPU when Kind is "CPU"). Sizes in GB (GiB), speed in GB/s.
/// </summary>
internal class Gpu
{
    public string Id, Name;
    public string Rig = string.Empty;
    /// <summary>the helper's RPC endpoint ip:port, or "network" when it is not known</summary>
    public string Host = string.Empty;
    public string Kind = "GPU";
    public double TotalGB, FreeGB, BwGBs;
    public bool Use = true;
    public bool Remote, SlowLink;
    /// <summary>the device's index on its helper's rpc-server</summary>
    public int Sub;

    /// <summary>
    /// llama.cpp's buffer-type name for this device: what -ot targets and what the load log
    /// names in "X model buffer size". A helper's device is RPC&lt;index on the server&gt;[endpoint];
    /// older builds name device and buffer RPC[endpoint], which is the Id itself.
    /// </summary>
    public string Buft
    {
        get
        {
            if (!Remote || Id.Contains("[") || Host == string.Empty || Host == "network") return Id;
            return "RPC" + Sub + "[" + Host + "]";
        }
    }
}
