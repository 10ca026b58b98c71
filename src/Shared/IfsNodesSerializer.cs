using IFSEngine.Model;
using IFSEngine.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace IFSRenderer.Shared;

/// <summary>
/// The <c>.ifsjson</c> format: the fractal's own settings, camera, palette, authors and
/// dopesheet, then its iterators (transform by name, connections by iterator id, node position)
/// and post effects (effect by name).
/// </summary>
public static class IfsNodesSerializer
{
    private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        Converters = { new NumericJsonConverter(), new StringEnumConverter() },
        ObjectCreationHandling = ObjectCreationHandling.Replace,
    });

    public static string SerializeJsonString(IFS ifs)
    {
        // The default output for iterators and effects is overwritten below with hand-built
        // arrays.
        var json = JObject.FromObject(ifs, Serializer);
        json["Iterators"] = new JArray(ifs.Iterators.Select(it =>
        {
            var node = JObject.FromObject(it, Serializer);
            node["Transform"] = it.Transform.Name;
            // Links are keyed by the target's id. Links to iterators outside this fractal are left
            // out.
            node["WeightTo"] = new JObject(it.WeightTo
                .Where(w => ifs.Iterators.Contains(w.Key))
                .Select(w => new JProperty(w.Key.Id.ToString(), w.Value)));
            if (IteratorPositions.GetPosition(it) is { } position)
                node["Position"] = JObject.FromObject(position, Serializer);
            return node;
        }));
        json["PostEffects"] = new JArray(ifs.PostEffects.Select(layer =>
        {
            var node = JObject.FromObject(layer, Serializer);
            node["Effect"] = layer.Effect.Name;
            return node;
        }));
        return json.ToString();
    }

    /// <summary>
    /// Reads a fractal against the loaded plugins. An iterator or layer whose plugin is not
    /// loaded throws when throwOnError is set, and is left out otherwise.
    /// </summary>
    public static IFS DeserializeJsonString(string text, IReadOnlyList<TransformPlugin> transforms,
        IReadOnlyList<EffectPlugin> effects, bool throwOnError)
    {
        var json = JObject.Parse(text);
        var ifs = new IFS();
        Serializer.Populate(json.CreateReader(), ifs);

        var byId = new Dictionary<int, (Iterator Iterator, JObject Node)>();
        foreach (var node in json["Iterators"]?.Children<JObject>() ?? [])
        {
            var name = (string?)node["Transform"];
            if (transforms.FirstOrDefault(t => t.Name == name) is not { } transform)
            {
                if (throwOnError) throw new InvalidDataException($"The transform '{name}' is not loaded.");
                continue;
            }
            var it = new Iterator(transform);
            // SetTransform runs after Populate, so the loaded plugin decides the transform
            // whatever the node held.
            Serializer.Populate(node.CreateReader(), it);
            it.SetTransform(transform);
            if (node["Position"]?.ToObject<NodePosition>(Serializer) is { } position)
                IteratorPositions.SetPosition(it, position);
            ifs.Iterators.Add(it);
            // The id is the one read from the file. If an id repeats, the later iterator wins
            // here, so the earlier one gets no links and links to that id reach the later one.
            byId[it.Id] = (it, node);
        }
        // Links are set in a second pass because one may name an iterator further on in the array.
        // Links to iterators that were skipped are dropped.
        foreach (var (it, node) in byId.Values)
            foreach (var (id, weight) in node["WeightTo"]?.ToObject<Dictionary<int, double>>() ?? [])
                if (byId.TryGetValue(id, out var target))
                    it.WeightTo[target.Iterator] = weight;

        foreach (var node in json["PostEffects"]?.Children<JObject>() ?? [])
        {
            var name = (string?)node["Effect"];
            if (effects.FirstOrDefault(e => e.Name == name) is not { } effect)
            {
                if (throwOnError) throw new InvalidDataException($"The effect '{name}' is not loaded.");
                continue;
            }
            var layer = new EffectLayer(effect);
            Serializer.Populate(node.CreateReader(), layer);
            // As with iterators, the loaded plugin is set after the node's values are read.
            layer.SetEffect(effect);
            ifs.PostEffects.Add(layer);
        }
        return ifs;
    }

    public static async Task<IFS> LoadJsonFileAsync(string path, IReadOnlyList<TransformPlugin> transforms,
        IReadOnlyList<EffectPlugin> effects, bool throwOnError) =>
        DeserializeJsonString(await File.ReadAllTextAsync(path), transforms, effects, throwOnError);

    /// <summary>
    /// Any file already at the path is overwritten.
    /// </summary>
    public static Task SaveJsonFileAsync(IFS ifs, string path) => File.WriteAllTextAsync(path, SerializeJsonString(ifs));
}
