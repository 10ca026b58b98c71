/*
 * Checks that the program starts up with the sample fractal and that RenderService renders it. The
 * window test waits until the viewport shows a bitmap at iteration level 3 or higher with enough
 * bright pixels, then checks the title and iterator panels. The service test runs without a
 * window, with its own timed wait, and checks the iteration level, the iteration total and the
 * frame buffer.
 */
using System.Runtime.InteropServices;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell.Tests;

public class StartupTests
{
    [AvaloniaFact]
    public async Task The_main_window_presents_the_sample_fractal()
    {
        using var service = new RenderService();
        var window = new MainWindow(service);
        window.Show();

        await TestApp.Until(() => window.Viewport.Source is WriteableBitmap && service.IterationLevel >= 3);
        // More than 100 bright pixels means the fractal is actually drawn, not just an empty
        // background.
        await TestApp.Until(() => Lit(window) > 100);

        Assert.EndsWith("nebula_sample.ifsjson", window.Title);
        Assert.Equal(5, window.IteratorList.ItemCount);
        Assert.Equal("Core", window.IteratorNameBox.Text);
        Assert.NotEmpty(window.IteratorParams.Children);
    }

    /// <summary>How many pixels of the viewport's bitmap are brighter than the sample's dark background.</summary>
    private static int Lit(MainWindow window)
    {
        var bitmap = (WriteableBitmap)window.Viewport.Source!;
        using var frame = bitmap.Lock();
        // RowBytes times height counts any row padding as well, so the copy takes the whole locked
        // buffer.
        var pixels = new byte[frame.RowBytes * frame.Size.Height];
        Marshal.Copy(frame.Address, pixels, 0, pixels.Length);
        int lit = 0;
        for (int i = 0; i < pixels.Length; i += 4)
            if (pixels[i] + pixels[i + 1] + pixels[i + 2] > 120) lit++;
        return lit;
    }

    [Fact]
    public async Task The_render_service_accumulates_the_sample_to_its_target_level()
    {
        using var service = new RenderService();
        await service.StartAsync(AssetPaths.Library, AssetPaths.Transforms);
        var fractal = await IfsNodesSerializer.LoadJsonFileAsync(TestApp.Template, service.Transforms, service.Effects, true);
        fractal.TargetIterationLevel = 6;
        service.LoadFractal(fractal, 160, 90);
        service.SetViewport(160, 90);

        // Polls without the UI dispatcher, since this [Fact] has no window; on timeout it falls
        // through to the assertion, which fails instead of throwing a timeout.
        var end = DateTime.UtcNow.AddSeconds(60);
        while (service.IterationLevel < 6 && DateTime.UtcNow < end)
            await Task.Delay(20);

        Assert.True(service.IterationLevel >= 6);
        // 63UL makes the product 63 × 160 × 90 = 907,200 an unsigned long, matching
        // TotalIterations.
        Assert.True(service.TotalIterations >= 63UL * 160 * 90);
        lock (service.FrameLock)
            Assert.Contains(service.FrameBuffer, b => b > 60);
    }
}
