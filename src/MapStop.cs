using System;
using System.Collections.Generic;

/// <summary>
/// One box on the map: a host along the path a word takes, with its devices.
/// </summary>
class MapStop
{
    public string Rig = string.Empty, Sub = string.Empty;
    public bool Helper, Offline;
    public List<MapDev> Devs { get; } = new List<MapDev>();
}
