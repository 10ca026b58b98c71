using System.Numerics;
using Newtonsoft.Json;

namespace IFSEngine.Model;

/// <summary>A post effect applied to the rendered image, with its own parameter values.</summary>
public class EffectLayer
{
    private static readonly IdCounter Ids = new();
    private int _id = Ids.Next();

    public EffectLayer(EffectPlugin effect) => SetEffect(effect);

    /// <summary>Saved, since animation paths name it.</summary>
    public int Id { get => _id; set => _id = Ids.Seen(value); }
    public bool Enabled { get; set; } = true;
    [JsonIgnore]
    public EffectPlugin Effect { get; private set; } = null!;
    public Dictionary<string, double> RealParams { get; set; } = [];
    public Dictionary<string, Vector3> Vec3Params { get; set; } = [];

    /// <summary>Switches the effect; parameters it shares by name keep their values.</summary>
    public void SetEffect(EffectPlugin effect)
    {
        Effect = effect;
        Plugin.SyncParams(RealParams, effect.RealParams);
        Plugin.SyncParams(Vec3Params, effect.Vec3Params);
    }
}
