namespace IFSEngine.Model;

/// <summary>How an iterator's points are shaded when plotted.</summary>
public enum ShadingMode
{
    Default,
    Speed,
    Distance,
}
