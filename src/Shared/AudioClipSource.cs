namespace IFSRenderer.Shared;

/// <summary>An audio file decoded for driving channels and drawing the spectrogram.</summary>
public sealed class AudioClipSource
{
    public AudioClipSource(string path) => throw new NotImplementedException("area D");

    public string Path { get; } = "";
    /// <summary>Seconds.</summary>
    public double Length { get; }
    public int Channels { get; }

    /// <summary>The loudness of the band at a time.</summary>
    public double Sample(int channel, double minHz, double maxHz, double t) => throw new NotImplementedException("area D");

    /// <summary>The spectrum at a time, over log-spaced frequencies from low to high.</summary>
    public float[] GetLogSpectrum(int channel, double t, double minHz, double maxHz) => throw new NotImplementedException("area D");
}
