using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using IFSEngine.Model;
using IFSRenderer.Shared;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(IFSRenderer.AvaloniaShell.Tests.TestApp))]

namespace IFSRenderer.AvaloniaShell.Tests;

/// <summary>The program's App on the headless platform, with settings in a folder of the test run's own.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("ifsrenderer-config").FullName);
        return AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    public static string Template => Path.Combine(AssetPaths.Library, "Templates", "nebula_sample.ifsjson");

    public static async Task<(List<TransformPlugin> Transforms, List<EffectPlugin> Effects)> LoadPlugins() =>
        ((await Task.WhenAll(Directory.GetFiles(AssetPaths.Transforms).Select(TransformPlugin.FromFile))).ToList(),
         (await Task.WhenAll(Directory.GetFiles(Path.Combine(AssetPaths.Library, "PostEffects")).Select(EffectPlugin.FromFile))).ToList());

    /// <summary>Opens the main window as the program does, waits for the sample and continues past the welcome screen.</summary>
    public static async Task<MainWindow> OpenMainWindow(RenderService service)
    {
        var window = new MainWindow(service);
        window.Show();
        // The start runs on from loading the sample to showing the welcome screen without a break.
        await Until(() => window.IteratorList.ItemCount == 5 && window.OwnedWindows.Count == 1);
        window.OwnedWindows[0].Close();
        return window;
    }

    /// <summary>Runs the UI thread's work until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The condition did not come true in time.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
