using IFSEngine.Animation.ChannelDrivers;

namespace IFSEngine.Animation;

/// <summary>One animated parameter: its keys, and optionally an audio driver added on top.</summary>
public class Channel
{
    public string Name { get; set; } = "";
    public List<Keyframe> Keyframes { get; set; } = [];
    public AudioChannelDriver? AudioChannelDriver { get; set; }

    /// <summary>The channel's value at a time in seconds.</summary>
    public double EvaluateAt(double seconds) => throw new NotImplementedException("area D");

    /// <summary>Where the key's two Bezier handles are, by their types.</summary>
    public (Handle Left, Handle Right) ResolveHandles(Keyframe key) => throw new NotImplementedException("area D");
}
