namespace IFSEngine.Model;

/// <summary>Someone who worked on a fractal; the link may be empty.</summary>
public class Author
{
    public string Name { get; set; } = "";
    public string? Link { get; set; }
}
