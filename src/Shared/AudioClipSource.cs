using System.Diagnostics;
using System.Numerics;
using System.Text;

namespace IFSRenderer.Shared;

/// <summary>An audio file decoded for driving channels and drawing the spectrogram.</summary>
/// <remarks>
/// The ffmpeg program decodes any format it knows into 32-bit float WAV on its output; the
/// spectrum at a time comes from a Hann-windowed FFT of the samples around it.
/// </remarks>
public sealed class AudioClipSource
{
    private const int Window = 2048;
    /// <summary>Spectra are taken a quarter window apart, about 12 ms at 44.1 kHz.</summary>
    private const int Hop = Window / 4;
    private const int Bands = 96;
    private static readonly double[] Hann = Enumerable.Range(0, Window).Select(n => 0.5 - 0.5 * Math.Cos(2 * Math.PI * n / (Window - 1))).ToArray();
    private static readonly double HannSum = Hann.Sum(), HannPower = Hann.Sum(w => w * w);

    /// <summary>The samples of each channel.</summary>
    private readonly float[][] _samples;
    private readonly int _rate;
    /// <summary>The spectra taken so far, by channel and hop: the curve and each frame ask for the same times again.</summary>
    private readonly Dictionary<(int Channel, long Hop), float[]> _spectra = [];

    public AudioClipSource(string path)
    {
        var psi = new ProcessStartInfo("ffmpeg") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "-v", "error", "-nostdin", "-i", path, "-vn", "-f", "wav", "-c:a", "pcm_f32le", "-" })
            psi.ArgumentList.Add(a);
        using var process = Process.Start(psi)!;
        // Read alongside the output, so a full error pipe cannot stall ffmpeg.
        var errors = process.StandardError.ReadToEndAsync();
        using var output = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidDataException(errors.Result.Trim());

        var wav = output.GetBuffer();
        int end = (int)output.Length, pos = 12, start = end;
        while (pos + 8 <= end)
        {
            string id = Encoding.ASCII.GetString(wav, pos, 4);
            uint size = BitConverter.ToUInt32(wav, pos + 4);
            if (id == "fmt ")
            {
                Channels = BitConverter.ToUInt16(wav, pos + 10);
                _rate = BitConverter.ToInt32(wav, pos + 12);
            }
            // Written to a pipe, the data chunk cannot state its size: it runs to the end.
            if (id == "data") { start = pos + 8; break; }
            pos += 8 + (int)size + (int)(size & 1);
        }

        int frames = (end - start) / 4 / Channels;
        _samples = new float[Channels][];
        for (int c = 0; c < Channels; c++)
            _samples[c] = new float[frames];
        for (int i = 0; i < frames; i++)
            for (int c = 0; c < Channels; c++)
                _samples[c][i] = BitConverter.ToSingle(wav, start + (i * Channels + c) * 4);
        Path = path;
        Length = (double)frames / _rate;
    }

    public string Path { get; } = "";
    /// <summary>Seconds.</summary>
    public double Length { get; }
    public int Channels { get; }

    /// <summary>The loudness of the band at a time.</summary>
    /// <remarks>The root mean square of the band's part of the signal, in the samples' own scale.</remarks>
    public double Sample(int channel, double minHz, double maxHz, double t)
    {
        var bins = Spectrum(channel, t);
        double step = (double)_rate / Window, power = 0;
        for (int k = Math.Max((int)Math.Ceiling(minHz / step), 0); k <= Math.Min(maxHz / step, Window / 2); k++)
            // Each bin but the first and the middle one stands for its mirror too.
            power += (k == 0 || k == Window / 2 ? 1 : 2) * bins[k] * bins[k];
        return Math.Sqrt(power / (Window * HannPower));
    }

    /// <summary>The spectrum at a time, over log-spaced frequencies from low to high.</summary>
    /// <remarks>Each value is the peak amplitude in its band, in the samples' own scale.</remarks>
    public float[] GetLogSpectrum(int channel, double t, double minHz, double maxHz)
    {
        var bins = Spectrum(channel, t);
        double step = (double)_rate / Window;
        var result = new float[Bands];
        for (int j = 0; j < Bands; j++)
        {
            int lo = Math.Min((int)Math.Round(minHz * Math.Pow(maxHz / minHz, (double)j / Bands) / step), Window / 2);
            int hi = Math.Clamp((int)Math.Round(minHz * Math.Pow(maxHz / minHz, (double)(j + 1) / Bands) / step), lo, Window / 2);
            for (int k = lo; k <= hi; k++)
                result[j] = Math.Max(result[j], (float)(2 * bins[k] / HannSum));
        }
        return result;
    }

    /// <summary>The magnitudes of the FFT of the window centred on the hop nearest the time; silence beyond the clip.</summary>
    private float[] Spectrum(int channel, double t)
    {
        channel = Math.Clamp(channel, 0, Channels - 1);
        long hop = (long)Math.Round(t * _rate / Hop);
        lock (_spectra)
            if (_spectra.TryGetValue((channel, hop), out var kept))
                return kept;
        var samples = _samples[channel];
        long first = hop * Hop - Window / 2;
        var a = new Complex[Window];
        for (int n = 0; n < Window; n++)
            if (first + n >= 0 && first + n < samples.Length)
                a[n] = samples[first + n] * Hann[n];

        // Radix-2 Cooley-Tukey in place: bit-reversed order, then butterflies of growing length.
        for (int i = 1, j = 0; i < Window; i++)
        {
            int bit = Window >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) (a[i], a[j]) = (a[j], a[i]);
        }
        for (int len = 2; len <= Window; len <<= 1)
        {
            var turn = Complex.FromPolarCoordinates(1, -2 * Math.PI / len);
            for (int i = 0; i < Window; i += len)
            {
                Complex w = 1;
                for (int k = 0; k < len / 2; k++, w *= turn)
                {
                    var u = a[i + k];
                    var v = a[i + k + len / 2] * w;
                    a[i + k] = u + v;
                    a[i + k + len / 2] = u - v;
                }
            }
        }
        var magnitudes = a.Take(Window / 2 + 1).Select(c => (float)c.Magnitude).ToArray();
        lock (_spectra)
            _spectra[(channel, hop)] = magnitudes;
        return magnitudes;
    }
}
