using IFSEngine.Model;

namespace IFSEngine.Serialization;

/// <summary>The palettes found in a gradient file.</summary>
public sealed record FlameImport(List<ColorPalette> Palettes);

/// <summary>Reads the palettes of gradient files (<c>.gradient</c>, <c>.ugr</c>).</summary>
public static class FlameFormatImporter
{
    public static Task<FlameImport> ImportFromFileAsync(string path) => throw new NotImplementedException("area B");
}
