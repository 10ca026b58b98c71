using System.Numerics;
using System.Text.RegularExpressions;
using IFSEngine.Model;

namespace IFSEngine.Serialization;

/// <summary>The palettes found in a gradient file.</summary>
public sealed record FlameImport(List<ColorPalette> Palettes);

/// <summary>Reads the palettes of gradient files (<c>.gradient</c>, <c>.ugr</c>).</summary>
/// <remarks>
/// Each palette is a block <c>name { gradient: title="…" index=… color=… … }</c>. The indices
/// run round a ring of 400 places, the colours are 0xBBGGRR integers, and the gradient runs
/// linearly from node to node, past the last node back to the first.
/// </remarks>
public static class FlameFormatImporter
{
    private const int Ring = 400;
    /// <summary>Evenly spaced key colours taken from each gradient, as many as the renderer's palette holds.</summary>
    private const int Keys = 256;

    private static readonly Regex Block = new(@"([^\s{}]+)\s*\{([^}]*)\}");
    private static readonly Regex Title = new("title=\"([^\"]*)\"");
    private static readonly Regex Node = new(@"index=(-?\d+)\s+color=(\d+)");

    public static async Task<FlameImport> ImportFromFileAsync(string path)
    {
        var palettes = new List<ColorPalette>();
        foreach (Match block in Block.Matches(await File.ReadAllTextAsync(path)))
        {
            var body = block.Groups[2].Value;
            var nodes = Node.Matches(body)
                .Select(m => (Index: int.Parse(m.Groups[1].Value), Colour: Rgba(long.Parse(m.Groups[2].Value))))
                .OrderBy(n => n.Index)
                .ToList();
            if (nodes.Count == 0) continue;
            var title = Title.Match(body);
            palettes.Add(new ColorPalette
            {
                Name = title.Success ? title.Groups[1].Value : block.Groups[1].Value,
                KeyColors = Enumerable.Range(0, Keys).Select(k => Sample(nodes, k * (Ring - 1.0) / (Keys - 1))).ToList(),
            });
        }
        return new FlameImport(palettes);
    }

    private static Vector4 Rgba(long colour) =>
        new((colour & 0xFF) / 255f, (colour >> 8 & 0xFF) / 255f, (colour >> 16 & 0xFF) / 255f, 1);

    /// <summary>The colour at place x, between the nodes on either side of it round the ring.</summary>
    private static Vector4 Sample(List<(int Index, Vector4 Colour)> nodes, double x)
    {
        int next = nodes.FindIndex(n => n.Index > x);
        var after = next < 0 ? nodes[0] with { Index = nodes[0].Index + Ring } : nodes[next];
        var before = next == 0 ? nodes[^1] with { Index = nodes[^1].Index - Ring } : nodes[(next < 0 ? nodes.Count : next) - 1];
        return Vector4.Lerp(before.Colour, after.Colour, (float)((x - before.Index) / (after.Index - before.Index)));
    }
}
