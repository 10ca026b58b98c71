using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using OpenTK.Windowing.Desktop;

namespace IFSRenderer.AvaloniaShell;

public static class Program
{
    private static NativeWindow? _glWindow;

    /// <summary>The hidden window whose GL context the render thread uses; made on first use.</summary>
    public static NativeWindow GlWindow => _glWindow ??= new NativeWindow(new NativeWindowSettings { StartVisible = false });

    /// <summary>
    /// Avalonia on Windows needs a single-threaded apartment for the clipboard, drag and drop, and
    /// file dialogs.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace().StartWithClassicDesktopLifetime(args);
}

public class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The dark theme is used whatever the system's setting.
        RequestedThemeVariant = ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a main window.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
