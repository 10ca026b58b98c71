namespace IFSRenderer.Shared;

/// <summary>Where the shipped plugin library is: the <c>Library</c> folder beside the program.</summary>
public static class AssetPaths
{
    public static string Library { get; } = Path.Combine(AppContext.BaseDirectory, "Library");

    public static string Transforms => Path.Combine(Library, "Transforms");

    public static bool Found => Directory.Exists(Transforms);

    public static string Describe() => $"Looked for the transforms in {Transforms}";
}
