namespace IFSRenderer.AvaloniaShell;

/// <summary>Image metadata options; checkbox state for the export dialogue.</summary>
public sealed class ExportMetadata
{
    /// <summary>
    /// A shared instance, which the init-only properties keep from being changed.
    /// </summary>
    public static readonly ExportMetadata Default = new();
    public bool SaveMetadata { get; init; } = true;
    public bool IncludeParams { get; init; } = true;
    public string? Author { get; init; }
    public string? CreatedUtc { get; init; }
}
