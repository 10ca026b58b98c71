/*
 * Tests export of animation frames and video. Service builds a started RenderService with the
 * sample set to 0.5 s at 8 fps, so every export has 4 frames. The tests check PNG and EXR frame
 * files, cancelling mid-run, per-frame iteration levels, and video from FfmpegFramePipe with an
 * audio track. A last test exports through the main window's dialog. Each result is measured by
 * running the external ffprobe and ffmpeg programs, which must be on the PATH.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using IFSRenderer.Shared;
using static IFSRenderer.AvaloniaShell.Tests.AnimationPanelTests;

namespace IFSRenderer.AvaloniaShell.Tests;

public class VideoExportTests
{
    /// <summary>The sample, half a second at 8 fps (4 frames), in a started service.</summary>
    private static async Task<RenderService> Service(Action<IFSEngine.Model.IFS>? setUp = null)
    {
        var service = new RenderService();
        await service.StartAsync(AssetPaths.Library, AssetPaths.Transforms);
        var fractal = await IfsNodesSerializer.LoadJsonFileAsync(TestApp.Template, service.Transforms, service.Effects, true);
        fractal.Dopesheet.Length = TimeSpan.FromSeconds(0.5);
        fractal.Dopesheet.Fps = 8;
        // setUp runs after the length and fps are set but before LoadFractal, so its dopesheet
        // changes are part of the loaded fractal.
        setUp?.Invoke(fractal);
        service.LoadFractal(fractal, 64, 48);
        return service;
    }

    /// <summary>ffprobe's count of decoded frames, width and height of the first video stream, and its stream types.</summary>
    internal static (int Frames, int Width, int Height, string Streams) Probe(string file)
    {
        string Run(params string[] args)
        {
            // "-v error" keeps warnings out of the captured output, and the file path always comes
            // last, after the query arguments.
            using var p = Process.Start(new ProcessStartInfo("ffprobe", ["-v", "error", .. args, file]) { RedirectStandardOutput = true })!;
            var text = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return text;
        }
        var video = Run("-select_streams", "v:0", "-count_frames", "-show_entries", "stream=nb_read_frames,width,height", "-of", "csv=p=0").Split(',');
        // The CSV line is split, and the third field is read as the frame count and the first two
        // as width and height. The second query joins one codec type per line into "video" or
        // "video,audio".
        return (int.Parse(video[2]), int.Parse(video[0]), int.Parse(video[1]),
            Run("-show_entries", "stream=codec_type", "-of", "csv=p=0").ReplaceLineEndings(","));
    }

    [Fact]
    public async Task Frames_export_as_png_or_exr_and_cancel_stops_between_frames()
    {
        using var service = await Service();
        var png = Directory.CreateTempSubdirectory("ifsrenderer-frames").FullName;
        var exr = Directory.CreateTempSubdirectory("ifsrenderer-frames").FullName;
        var cut = Directory.CreateTempSubdirectory("ifsrenderer-frames").FullName;
        int done = 0;

        await service.ExportFramesAsync(png, 64, 48, 2, (_, _) => { }, () => false);
        await service.ExportFramesAsync(exr, 64, 48, 2, (_, _) => { }, () => false, rawExr: true);
        // Progress stores the latest frame number, and the cancel callback turns true once it is
        // 2, so only two frame files are left in cut.
        await service.ExportFramesAsync(cut, 64, 48, 2, (frame, _) => done = frame, () => done == 2);

        Assert.Equal(["frame_00000.png", "frame_00001.png", "frame_00002.png", "frame_00003.png"],
            Directory.GetFiles(png).Select(Path.GetFileName).Order());
        // frame_%05d.png is ffmpeg's pattern for a numbered image sequence, so ffprobe reads the
        // PNGs as one 4-frame video.
        Assert.Equal((4, 64, 48, "video"), Probe(Path.Combine(png, "frame_%05d.png")));
        Assert.Equal(4, Directory.GetFiles(exr, "frame_*.exr").Length);
        Assert.Equal([0x76, 0x2f, 0x31, 0x01], File.ReadAllBytes(Path.Combine(exr, "frame_00003.exr")).Take(4));
        Assert.Equal(2, Directory.GetFiles(cut).Length);
    }

    [Fact]
    public async Task Each_frame_accumulates_to_its_animated_target_level()
    {
        using var service = await Service(f =>
        {
            f.Dopesheet.AddOrUpdateChannel("Level", "TargetIterationLevel", new TimeOnly(0), 2);
            // At 8 fps the four frames fall at 0, 0.125, 0.25 and 0.375 s, and the linear key runs
            // from 2 at 0 s to 6 at 0.375 s.
            f.Dopesheet.AddOrUpdateChannel("Level", "TargetIterationLevel", TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(0.375)), 6);
            f.Dopesheet.Channels["TargetIterationLevel"].Keyframes[0].Type = IFSEngine.Animation.KeyframeType.Linear;
        });
        var levels = new List<int>();

        await service.ExportFramesAsync(Directory.CreateTempSubdirectory("ifsrenderer-frames").FullName, 320, 240, 2,
            (_, _) => levels.Add(service.IterationLevel), () => false);

        // 2, then 3.33, 4.67 and 6, each met in whole levels.
        Assert.All(levels.Zip(new[] { 2, 4, 5, 6 }), l => Assert.InRange(l.First, l.Second, l.Second));
    }

    [Fact]
    public async Task Frames_piped_into_ffmpeg_make_a_video_with_the_audio_muxed_in()
    {
        using var service = await Service();
        var dir = Directory.CreateTempSubdirectory("ifsrenderer-video").FullName;
        var output = Path.Combine(dir, "clip.mp4");
        // 0.5 is the clip length in seconds, matching the half-second animation.
        using var pipe = new FfmpegFramePipe("", "", output, AudioTests.Tone(".wav"), 0.5);

        // Start takes width, height and frame rate; the frames written later must match that size.
        pipe.Start(64, 48, 8);
        // The last argument receives each frame's bytes, and the pipe writes them to ffmpeg.
        await service.ExportFramesAsync(dir, 64, 48, 2, (_, _) => { }, () => false, false, (bgra, _, _) => pipe.Write(bgra));

        Assert.Null(pipe.Finish());
        Assert.Equal((4, 64, 48, "video,audio"), Probe(output));
        // No PNGs in the output folder shows that the piped path does not also save frame files.
        Assert.Empty(Directory.GetFiles(dir, "*.png"));
        // The video shows the frame the right way up, as the PNG export does.
        var frames = Directory.CreateTempSubdirectory("ifsrenderer-frames").FullName;
        await service.ExportFramesAsync(frames, 64, 48, 2, (_, _) => { }, () => false);
        var (video, still) = (Gray(output), Gray(Path.Combine(frames, "frame_00000.png")));
        // Builds the PNG flipped vertically: output pixel i takes row 47 − i/64 at the same
        // column, so i = 0 reads still[3008], the first pixel of the bottom row.
        var upsideDown = Enumerable.Range(0, still.Length).Select(i => still[(47 - i / 64) * 64 + i % 64]).ToArray();
        // The video frame must be at least twice as close to the upright still as to the flipped
        // one, which holds only when the rows are in the same order.
        Assert.True(Difference(video, still) * 2 < Difference(video, upsideDown));
        // An odd size is padded to even for H.264, also when the arguments hold an audio filter.
        using var odd = new FfmpegFramePipe("", FfmpegFramePipe.DefaultArgs + " -af volume=0.5", output, AudioTests.Tone(".wav"), 0.25);
        odd.Start(63, 47, 8);
        // Two blank frames of 63 × 47 × 4 bytes; Finish returning null means ffmpeg accepted the
        // odd size once padded.
        odd.Write(new byte[63 * 47 * 4]);
        odd.Write(new byte[63 * 47 * 4]);
        Assert.Null(odd.Finish());
    }

    /// <summary>The first frame of a file as 64x48 grey bytes, top row first.</summary>
    private static byte[] Gray(string file)
    {
        using var p = Process.Start(new ProcessStartInfo("ffmpeg", ["-v", "error", "-i", file, "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "gray", "-"])
            { RedirectStandardOutput = true })!;
        using var bytes = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(bytes);
        p.WaitForExit();
        return bytes.ToArray();
    }

    /// <summary>
    /// Sums the absolute byte differences over the shorter of the two arrays.
    /// </summary>
    private static int Difference(byte[] a, byte[] b) => a.Zip(b, (x, y) => Math.Abs(x - y)).Sum();

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task The_video_dialog_exports_piped_or_from_kept_frames_with_the_audio(bool keepFrames)
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        window.AnimationView.AudioFilePicker = () => Task.FromResult<string?>(AudioTests.Tone(".wav"));
        Click(window.AnimationView, "Load audio…");
        await TestApp.Until(() => window.AnimationView.AudioPath != null);
        Spinner(window, 1).Value = 0.5m;
        Spinner(window, 2).Value = 8;
        // Unlinking the aspect lets 64 and 48 be set independently instead of one following the
        // other.
        window.LinkAspect.IsChecked = false;
        (window.ExportWidth.Value, window.ExportHeight.Value, window.QualitySlider.Value) = (64, 48, 2);
        var output = Path.Combine(Directory.CreateTempSubdirectory("ifsrenderer-video").FullName, "out", "clip.mp4");

        // Raises the menu item's Click event directly rather than simulating a pointer.
        window.MenuExportVideo.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await TestApp.Until(() => window.OwnedWindows.Any(w => w.Title == "Export video"));
        var dialog = window.OwnedWindows.Single(w => w.Title == "Export video");
        // The encoder arguments chosen there reach ffmpeg on both paths.
        Find<TextBox>(dialog, t => t.Text!.StartsWith('-')).Text = "-c:v libx264 -pix_fmt yuv420p -vf scale=32:24";
        Find<TextBox>(dialog).Text = output;
        Find<CheckBox>(dialog).IsChecked = keepFrames;
        Click(dialog, "Export");
        // Waits for the output file and for the overlay to hide, so the export has finished before
        // ffprobe reads it.
        await TestApp.Until(() => File.Exists(output) && !window.OverlayText.IsVisible);

        Assert.Equal((4, 32, 24, "video,audio"), Probe(output));
        // Frame PNGs are left beside the video only when keepFrames is set.
        Assert.Equal(keepFrames ? 4 : 0, Directory.GetFiles(Path.GetDirectoryName(output)!, "frame_*.png").Length);
    }
}
