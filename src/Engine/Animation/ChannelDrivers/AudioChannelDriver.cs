namespace IFSEngine.Animation.ChannelDrivers;

/// <summary>Adds the loudness of a frequency band of an audio channel to a channel's value.</summary>
public class AudioChannelDriver
{
    private Func<AudioChannelDriver, double, double>? _sampler;

    public int AudioChannelId { get; set; }
    public double MinFrequency { get; set; }
    public double MaxFrequency { get; set; } = 20000;
    public double EffectMultiplier { get; set; } = 1;

    public void SetSamplerFunction(Func<AudioChannelDriver, double, double> sampler) => _sampler = sampler;

    /// <summary>What the driver adds at a time in seconds; nothing until a sampler is set.</summary>
    public double Sample(double seconds) => _sampler is null ? 0 : EffectMultiplier * _sampler(this, seconds);
}
