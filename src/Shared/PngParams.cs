using IFSEngine.Model;

namespace IFSRenderer.Shared;

/// <summary>Writes rendered images as PNG, with the fractal's parameters inside, and reads them back.</summary>
public static class PngParams
{
    /// <summary>Writes BGRA rows, bottom row first, as a PNG.</summary>
    public static void SavePng(string path, byte[] bgra, int width, int height, IFS? fractal,
        bool includeParams = true, bool saveMetadata = true, string? author = null, string? createdUtc = null)
        => throw new NotImplementedException("area C");

    public static bool TryExtractParams(string path, IReadOnlyList<TransformPlugin> transforms,
        IReadOnlyList<EffectPlugin> effects, out IFS ifs) => throw new NotImplementedException("area C");
}
