namespace IFSEngine.Animation;

/// <summary>The animation of a fractal: its channels keyed by parameter path, its length and frame rate.</summary>
public class Dopesheet
{
    public Dictionary<string, Channel> Channels { get; set; } = [];
    public TimeSpan Length { get; set; } = TimeSpan.FromSeconds(10);
    public int Fps { get; set; } = 30;

    /// <summary>Keys the value at the time, creating the channel if the path has none.</summary>
    public void AddOrUpdateChannel(string name, string path, TimeOnly time, double value)
    {
        if (!Channels.TryGetValue(path, out var channel))
            Channels[path] = channel = new Channel { Name = name };
        double seconds = time.ToTimeSpan().TotalSeconds;
        // Times come back from TimeOnly to the tick, so a key within a microsecond is the same key.
        if (channel.Keyframes.FirstOrDefault(k => Math.Abs(k.t - seconds) < 1e-6) is { } key)
            key.Value = value;
        else
            channel.Keyframes.Add(new Keyframe { t = seconds, Value = value });
    }
}
