namespace IFSEngine.Animation.ChannelDrivers;

/// <summary>Adds the loudness of a frequency band of an audio channel to a channel's value.</summary>
public class AudioChannelDriver
{
    public int AudioChannelId { get; set; }
    public double MinFrequency { get; set; }
    public double MaxFrequency { get; set; } = 20000;
    public double EffectMultiplier { get; set; } = 1;

    public void SetSamplerFunction(Func<AudioChannelDriver, double, double> sampler) => throw new NotImplementedException("area D");
}
