using System.Diagnostics;
using IFSEngine.Animation;
using IFSEngine.Animation.ChannelDrivers;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell.Tests;

public class AudioTests
{
    /// <summary>Writes a second of sound from an ffmpeg lavfi source, by default 440 Hz on both channels at amplitude 1/4.</summary>
    internal static string Tone(string extension, string source = "aevalsrc=0.25*sin(440*2*PI*t)|0.25*sin(440*2*PI*t):d=1")
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("ifsrenderer-audio").FullName, "tone" + extension);
        using var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-y", "-f", "lavfi", "-i", source, path]);
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }

    [Theory]
    [InlineData(".wav")]
    [InlineData(".flac")]
    [InlineData(".mp3")]
    [InlineData(".ogg")]
    [InlineData(".m4a")]
    public void Every_format_the_picker_offers_decodes_to_its_tone(string extension)
    {
        var clip = new AudioClipSource(Tone(extension));

        Assert.Equal(2, clip.Channels);
        Assert.InRange(clip.Length, 0.99, 1.1);
        // A sine's loudness is its amplitude over the square root of 2.
        Assert.InRange(clip.Sample(1, 400, 500, 0.5), 0.16, 0.19);
        Assert.InRange(clip.Sample(1, 1000, 4000, 0.5), 0, 0.005);
        var spectrum = clip.GetLogSpectrum(0, 0.5, 20, 20000);
        // 440 Hz sits 45% of the way up the log scale from 20 Hz to 20 kHz.
        Assert.InRange(Array.IndexOf(spectrum, spectrum.Max()) / (double)spectrum.Length, 0.43, 0.46);
        Assert.InRange(spectrum.Max(), 0.2, 0.26);
    }

    [Fact]
    public void A_file_ffmpeg_cannot_read_is_refused_with_its_message()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("ifsrenderer-audio").FullName, "notes.mp3");
        File.WriteAllText(path, "not a sound");

        var error = Assert.Throws<InvalidDataException>(() => new AudioClipSource(path));
        Assert.NotEmpty(error.Message);
    }

    [Fact]
    public void A_driven_channel_adds_its_bands_loudness_on_the_chosen_audio_channel()
    {
        // 440 Hz on the left, 1 kHz on the right, each at amplitude 1/2.
        var clip = new AudioClipSource(Tone(".wav", "aevalsrc=0.5*sin(440*2*PI*t)|0.5*sin(1000*2*PI*t):d=1"));
        var driver = new AudioChannelDriver { MinFrequency = 400, MaxFrequency = 500, EffectMultiplier = 2 };
        // As the animation panel binds it: the sampler reads the driver's fields at each call.
        driver.SetSamplerFunction((d, t) => clip.Sample(d.AudioChannelId, d.MinFrequency, d.MaxFrequency, t));
        var channel = new Channel { Keyframes = [new Keyframe { t = 0, Value = 1 }], AudioChannelDriver = driver };
        double loud = 2 * 0.5 / Math.Sqrt(2);

        Assert.Equal(1 + loud, channel.EvaluateAt(0.5), 2);
        driver.AudioChannelId = 1;
        Assert.Equal(1, channel.EvaluateAt(0.5), 2);
        driver.MinFrequency = 900;
        driver.MaxFrequency = 1100;
        Assert.Equal(1 + loud, channel.EvaluateAt(0.5), 2);
        // After the clip it is silent, and a mute is a multiplier of 0.
        Assert.Equal(1, channel.EvaluateAt(3), 9);
        driver.EffectMultiplier = 0;
        Assert.Equal(1, channel.EvaluateAt(0.5), 9);
    }
}
