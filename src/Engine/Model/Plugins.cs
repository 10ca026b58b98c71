using System.Numerics;
using IFSEngine.Serialization;
using Newtonsoft.Json;

namespace IFSEngine.Model;

/// <summary>
/// What a plugin file holds besides its shader source: a JSON object with these members and
/// the GLSL in <c>ShaderCode</c>.
/// </summary>
public abstract class Plugin
{
    public string Name { get; init; } = "";
    [JsonIgnore]
    public string FilePath { get; private set; } = "";
    public string? Description { get; init; }
    public List<string> Tags { get; init; } = [];
    /// <summary>File names of the includes the shader needs.</summary>
    public List<string> IncludeUses { get; init; } = [];
    public Uri? ReferenceUrl { get; init; }
    public IReadOnlyDictionary<string, double> RealParams { get; init; } = new Dictionary<string, double>();
    public IReadOnlyDictionary<string, Vector3> Vec3Params { get; init; } = new Dictionary<string, Vector3>();

    protected static async Task<T> Load<T>(string path) where T : Plugin
    {
        var plugin = JsonConvert.DeserializeObject<T>(await File.ReadAllTextAsync(path), new NumericJsonConverter())
                     ?? throw new InvalidDataException($"{path} holds no plugin.");
        plugin.FilePath = path;
        return plugin;
    }

    /// <summary>Keeps the values of the parameters the plugin still has, adds its new ones at their defaults and drops the rest.</summary>
    internal static void SyncParams<T>(Dictionary<string, T> values, IReadOnlyDictionary<string, T> defaults)
    {
        foreach (var key in values.Keys.Where(k => !defaults.ContainsKey(k)).ToList())
            values.Remove(key);
        foreach (var (key, value) in defaults)
            values.TryAdd(key, value);
    }
}

/// <summary>A transform an iterator applies to the point (<c>.ifstf</c>).</summary>
public sealed class TransformPlugin : Plugin
{
    public static Task<TransformPlugin> FromFile(string path) => Load<TransformPlugin>(path);
}

/// <summary>An image effect a post-effect layer applies (<c>.ifsfx</c>).</summary>
public sealed class EffectPlugin : Plugin
{
    public static Task<EffectPlugin> FromFile(string path) => Load<EffectPlugin>(path);
}
