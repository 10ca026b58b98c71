using System.Drawing;
using System.Numerics;
using IFSEngine.Animation;
using Newtonsoft.Json;

namespace IFSEngine.Model;

/// <summary>
/// A fractal flame: its iterators and their connections, the camera, palette and tone mapping,
/// the post effects, and the dopesheet that animates them.
/// </summary>
public class IFS
{
    /// <summary>A fresh fractal with every setting at its default; each read gives a new one.</summary>
    public static IFS Default => new();

    public string Title { get; set; } = "Untitled";
    public List<Author> Authors { get; set; } = [];
    public Camera Camera { get; set; } = new();
    public ColorPalette Palette { get; set; } = new()
    {
        Name = "Ember",
        KeyColors = [new(0.05f, 0.1f, 0.45f, 1), new(0.85f, 0.25f, 0.1f, 1), new(1, 0.85f, 0.4f, 1)],
    };

    // Tone mapping.
    public double Brightness { get; set; } = 1;
    /// <summary>Stored as 1/gamma.</summary>
    public double Gamma { get; set; } = 1 / 2.2;
    public double GammaThreshold { get; set; } = 0.01;
    public double Vibrancy { get; set; } = 1;
    public Color BackgroundColor { get; set; } = Color.Black;

    // Quality.
    /// <summary>The chance of resetting the state in each iteration.</summary>
    public double Entropy { get; set; } = 0.01;
    /// <summary>Iterations before plotting starts.</summary>
    public int Warmup { get; set; } = 20;
    public double FogEffect { get; set; }
    /// <summary>log2 of the iterations per pixel that count as finished.</summary>
    public double TargetIterationLevel { get; set; } = 8;
    public Size ImageResolution { get; set; } = new(1920, 1080);

    /// <summary>Saved by the serializer, which links them by id.</summary>
    [JsonIgnore]
    public List<Iterator> Iterators { get; } = [];
    [JsonIgnore]
    public List<EffectLayer> PostEffects { get; } = [];
    public Dopesheet Dopesheet { get; set; } = new();

    /// <summary>Sets every animated parameter to its channel's value at the given time.</summary>
    public void EvaluateAt(TimeOnly time)
    {
        double seconds = time.ToTimeSpan().TotalSeconds;
        foreach (var (path, channel) in Dopesheet.Channels)
            ParamPath.TrySet(this, path, channel.EvaluateAt(seconds));
    }

    /// <summary>
    /// Points iterators and layers at the reloaded plugins of the same name, keeping their
    /// parameter values; one whose plugin is gone keeps the old one.
    /// </summary>
    public void ReloadPlugins(IReadOnlyList<TransformPlugin> transforms, IReadOnlyList<EffectPlugin> effects)
    {
        foreach (var it in Iterators)
            if (transforms.FirstOrDefault(t => t.Name == it.Transform.Name) is { } transform)
                it.SetTransform(transform);
        foreach (var layer in PostEffects)
            if (effects.FirstOrDefault(e => e.Name == layer.Effect.Name) is { } effect)
                layer.SetEffect(effect);
    }

    public void AddPostEffectLayer(EffectLayer layer) => PostEffects.Add(layer);

    public void RemovePostEffectLayer(EffectLayer layer) => PostEffects.Remove(layer);

    /// <summary>Moves the layer to the index, clamped to the list.</summary>
    public void MovePostEffectLayer(EffectLayer layer, int index)
    {
        if (!PostEffects.Remove(layer)) return;
        PostEffects.Insert(Math.Clamp(index, 0, PostEffects.Count), layer);
    }
}
