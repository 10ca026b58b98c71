using System.Numerics;
using Newtonsoft.Json;

namespace IFSEngine.Model;

/// <summary>
/// One state of the IFS: a transform with its parameters, the colour it pulls towards, and the
/// weighted connections to the iterators that may follow it.
/// </summary>
public class Iterator
{
    private static readonly IdCounter Ids = new();
    private int _id = Ids.Next();

    public Iterator(TransformPlugin transform) => SetTransform(transform);

    /// <summary>Saved, since animation paths name it.</summary>
    public int Id { get => _id; set => _id = Ids.Seen(value); }

    public string? Name { get; set; }
    [JsonIgnore]
    public TransformPlugin Transform { get; private set; } = null!;
    public double BaseWeight { get; set; } = 1;
    public double Opacity { get; set; } = 1;
    public double ColorIndex { get; set; }
    public double ColorSpeed { get; set; }
    public double StartWeight { get; set; } = 1;
    public double Mix { get; set; } = 1;
    public double Add { get; set; }
    public ShadingMode ShadingMode { get; set; }
    public Dictionary<string, double> RealParams { get; set; } = [];
    public Dictionary<string, Vector3> Vec3Params { get; set; } = [];
    /// <summary>Connection weights to the iterators that may follow this one.</summary>
    [JsonIgnore]
    public Dictionary<Iterator, double> WeightTo { get; } = [];

    /// <summary>
    /// Switches the transform. Parameters the new one shares by name keep their values, the rest
    /// take its defaults.
    /// </summary>
    public void SetTransform(TransformPlugin plugin)
    {
        Transform = plugin;
        Plugin.SyncParams(RealParams, plugin.RealParams);
        Plugin.SyncParams(Vec3Params, plugin.Vec3Params);
    }
}
