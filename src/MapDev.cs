using System;
using System.Drawing;

/// <summary>
/// One device row in a map box. Used and Cap are GB; Cap 0 means no capacity (the drive).
/// Progress is 0..1 while a helper receives its layers, below 0 when there is nothing to show.
/// </summary>
class MapDev
{
    public string Name = string.Empty, Layers = string.Empty, Detail = string.Empty;
    public double Used, Cap, Progress = -1;
    public Color Col;
    public bool Bad;
}
