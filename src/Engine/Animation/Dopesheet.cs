namespace IFSEngine.Animation;

/// <summary>The animation of a fractal: its channels keyed by parameter path, its length and frame rate.</summary>
public class Dopesheet
{
    public Dictionary<string, Channel> Channels { get; set; } = [];
    public TimeSpan Length { get; set; } = TimeSpan.FromSeconds(10);
    public int Fps { get; set; } = 30;

    /// <summary>Keys the value at the time, creating the channel if the path has none.</summary>
    public void AddOrUpdateChannel(string name, string path, TimeOnly time, double value) => throw new NotImplementedException("area D");
}
