/*
 * Exports renders through RenderService and through the standalone PNG and EXR writers, then
 * checks the files with the ffprobe and ffmpeg command-line tools, which must be on the path. Run
 * starts a tool and returns its standard output, failing the test on a non-zero exit or any error
 * output. Probe uses it to report a file's codec, width and height as one line, and Decode
 * converts an image to a raw pixel file and reads its bytes. StartWithSample loads the template at
 * 160 by 90, so each export is checked against a known fractal.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using IFSEngine.Model;
using IFSEngine.Utility;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell.Tests;

/// <summary>The exported files, read back by ffmpeg's own readers.</summary>
public class ExportTests
{
    /// <summary>
    /// The caller owns the returned service and disposes it.
    /// </summary>
    private static async Task<RenderService> StartWithSample()
    {
        var service = new RenderService();
        await service.StartAsync(AssetPaths.Library, AssetPaths.Transforms);
        service.LoadFractal(await IfsNodesSerializer.LoadJsonFileAsync(TestApp.Template, service.Transforms, service.Effects, true), 160, 90);
        return service;
    }

    /// <summary>
    /// Each call makes a new temporary directory, so files with the same name from different calls
    /// do not collide.
    /// </summary>
    private static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("ifsrenderer-export").FullName, name);

    private static string Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Any stderr text fails the test even on a zero exit code; the tools are run with -v
        // error, so they print only errors there.
        Assert.True(process.ExitCode == 0 && errors.Length == 0, errors);
        return output;
    }

    /// <summary>
    /// With csv=p=0, ffprobe prints each stream's codec_name, width and height comma-separated
    /// without a prefix, for example png,48,27.
    /// </summary>
    private static string Probe(string path) => Run("ffprobe", "-v", "error", "-show_entries", "stream=width,height,codec_name", "-of", "csv=p=0", path).Trim();

    /// <summary>The image's pixels as ffmpeg decodes them, top row first, in the given raw format.</summary>
    private static byte[] Decode(string path, string pixelFormat)
    {
        var raw = TempFile("pixels.raw");
        // The rawvideo output has no header, so the file's bytes are the pixel data alone.
        Run("ffmpeg", "-v", "error", "-i", path, "-f", "rawvideo", "-pix_fmt", pixelFormat, raw);
        return File.ReadAllBytes(raw);
    }

    [Fact]
    public async Task An_exported_png_decodes_at_the_asked_size_and_gives_back_its_fractal()
    {
        using var service = await StartWithSample();
        var path = TempFile("export.png");
        var levels = new List<int>();

        // Exports a 48 by 27 PNG to level 3, collecting each reported level, with an Author
        // metadata field.
        await service.ExportAsync(path, 48, 27, 3, levels.Add, new ExportMetadata { Author = "Tester" });

        Assert.Equal("png,48,27", Probe(path));
        // The last reported level reaches the requested level 3.
        Assert.True(levels[^1] >= 3);
        Assert.True(PngParams.TryExtractParams(path, service.Transforms, service.Effects, out var back));
        Assert.Equal("Nebula sample", back.Title);
        Assert.Equal(service.Current!.Iterators.Count, back.Iterators.Count);
        Assert.Equal(new System.Drawing.Size(48, 27), back.ImageResolution);
        // Latin1 maps each byte to one char, so the tEXt chunk can be found as text: the keyword,
        // a NUL, then the value.
        var text = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(path));
        Assert.Contains("tEXtAuthor\0Tester", text);
        // An export that fails leaves the fractal at the preview's size and level.
        var (size, level) = (service.Current.ImageResolution, service.Current.TargetIterationLevel);
        // The file's directory was never created, so the export throws an IOException.
        await Assert.ThrowsAnyAsync<IOException>(() => service.ExportAsync(Path.Combine(TempFile("missing"), "x.png"), 48, 27, 3));
        Assert.Equal((size, level), (service.Current.ImageResolution, service.Current.TargetIterationLevel));
    }

    [Fact]
    public async Task An_exported_exr_is_read_by_ffprobe_at_the_asked_size()
    {
        using var service = await StartWithSample();
        var path = TempFile("export.exr");

        await service.ExportAsync(path, 40, 24, 2);

        Assert.Equal("exr,40,24", Probe(path));
    }

    [Fact]
    public void Png_rows_are_written_top_first_in_red_green_blue_order()
    {
        var path = TempFile("rows.png");
        // BGRA, bottom row first: bottom row blue then green, top row red then white.
        byte[] bgra = [255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 255, 255, 255, 255];

        // With a null fractal the PNG holds only pixels, which the plain PNG in the file tests
        // also relies on.
        PngParams.SavePng(path, bgra, 2, 2, null);

        // Decoded as rgb24 with the top row first, the pixels are red, white, blue, green: the
        // rows are flipped, blue and red are swapped, and alpha is dropped.
        Assert.Equal([255, 0, 0, 255, 255, 255, 0, 0, 255, 0, 255, 0], Decode(path, "rgb24"));
    }

    /// <summary>The settings' two switches: the parameters and the descriptive text go in or stay out each on its own.</summary>
    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task Png_holds_the_parameters_and_metadata_only_when_asked(bool includeParams, bool saveMetadata)
    {
        var (transforms, effects) = await TestApp.LoadPlugins();
        var path = TempFile("flags.png");

        // A 2 by 2 image of zero bytes, four bytes per pixel, carrying the default fractal.
        PngParams.SavePng(path, new byte[4 * 4], 2, 2, IFS.Default, includeParams, saveMetadata);

        Assert.Equal(includeParams, PngParams.TryExtractParams(path, transforms, effects, out _));
        // Parameters are detected by extracting them, and metadata by a tEXt chunk with the Title
        // keyword. Each one follows only its own flag.
        Assert.Equal(saveMetadata, System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(path)).Contains("tEXtTitle\0"));
        Assert.Equal("png,2,2", Probe(path));
    }

    [Fact]
    public void Exr_channels_and_rows_decode_to_the_values_written()
    {
        var path = TempFile("values.exr");
        // Two rows of three RGBA pixels, top row first.
        var rows = new float[2][][];
        for (int y = 0; y < 2; y++)
            rows[y] = Enumerable.Range(0, 3).Select(x => new float[] { 1 + x + 10 * y, 100 + x, 200 + y, 0.5f }).ToArray();
        using (var file = File.Create(path))
            OpenEXR.WriteStream(file, rows);

        var pixels = Decode(path, "gbrapf32le");
        // Each four bytes is one little-endian float, and 2 rows of 3 pixels with 4 channels give
        // 24 values.
        var planes = Enumerable.Range(0, pixels.Length / 4).Select(i => BitConverter.ToSingle(pixels, i * 4)).ToArray();

        // ffmpeg's planar order is G, B, R, A, each plane row by row.
        float[] Plane(int channel) => Enumerable.Range(0, 6).Select(i => rows[i / 3][i % 3][channel]).ToArray();
        Assert.Equal([.. Plane(1), .. Plane(2), .. Plane(0), .. Plane(3)], planes);
    }

    [AvaloniaFact]
    public async Task Export_to_clipboard_puts_the_rendered_png_on_the_clipboard_as_a_file()
    {
        using var service = new RenderService();
        // Opens the window directly and waits until the service has a fractal loaded.
        var window = new MainWindow(service);
        window.Show();
        await TestApp.Until(() => service.Current != null);
        // Unlinking the aspect ratio lets the width and height be set to 40 by 20 independently.
        window.LinkAspect.IsChecked = false;
        window.ExportWidth.Value = 40;
        window.ExportHeight.Value = 20;
        window.QualitySlider.Value = 1;

        window.MenuExportClipboard.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.MenuItem.ClickEvent));
        await TestApp.Until(() => window.StatusText.Text == "Rendered image copied to the clipboard");

        // The clipboard holds a file list; its single entry is the written PNG, which is checked
        // by size and by its embedded parameters.
        var files = (IEnumerable<IStorageItem>)(await window.Clipboard!.GetDataAsync(DataFormats.Files))!;
        var path = files.Single().Path.LocalPath;
        Assert.Equal("png,40,20", Probe(path));
        Assert.True(PngParams.TryExtractParams(path, service.Transforms, service.Effects, out var back));
        Assert.Equal(service.Current!.Title, back.Title);
    }
}
