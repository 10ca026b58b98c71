/*
 * Drives the settings, about, help and exit flows of the main window the way a user would. The
 * Shell helpers wait for owned dialogs by title, find controls by their content or by the label
 * beside them, and raise click events. Help links are caught by putting a script named xdg-open
 * first on the PATH; the script writes its argument to a file, which Opened then reads back. The
 * settings test saves and restores the settings file, since OK writes it for later loads.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell.Tests;

/// <summary>Drives the main window and its dialogs as a user would.</summary>
internal static class Shell
{
    /// <summary>
    /// Waits until a visible owned window with the title appears. Single then fails if two such
    /// dialogs are open.
    /// </summary>
    public static async Task<Window> Dialog(Window owner, string title)
    {
        await TestApp.Until(() => owner.OwnedWindows.Any(w => w.Title == title && w.IsVisible));
        return owner.OwnedWindows.Single(w => w.Title == title && w.IsVisible);
    }

    /// <summary>The control whose content, or the label beside it, reads the text.</summary>
    public static T Find<T>(ILogical root, string text) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().FirstOrDefault(c => c is ContentControl { Content: string s } && s == text)
        ?? root.GetLogicalDescendants().OfType<Grid>().Where(g => g.Children[0] is TextBlock { Text: var t } && t == text)
            .Select(g => g.Children[1]).OfType<T>().Single();

    /// <summary>
    /// Click events are raised directly, so buttons and menu items run their handlers without
    /// pointer input.
    /// </summary>
    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static void Click(MenuItem item) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>Runs the action with a stand-in xdg-open first on the PATH and returns what it was given to open.</summary>
    public static async Task<string> Opened(Action action)
    {
        // Each call gets its own temporary directory, holding the script and the file the script
        // writes.
        var dir = Directory.CreateTempSubdirectory("xdg-open").FullName;
        var log = Path.Combine(dir, "opened");
        var script = Path.Combine(dir, "xdg-open");
        // The script writes to a .part file and renames it, so the file the wait looks for appears
        // only once it is complete.
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" > {log}.part && mv {log}.part {log}\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending with the : separator puts this script ahead of any other xdg-open on the
        // PATH.
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        // PATH is restored in finally, even when the action throws, and before the wait, since
        // only the launch itself needs to find the script.
        try { action(); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        await TestApp.Until(() => File.Exists(log), 10);
        var opened = File.ReadAllText(log).Trim();
        // The directory is deleted only after the argument has been read.
        Directory.Delete(dir, true);
        return opened;
    }
}

public class DialogTests
{
    [AvaloniaFact]
    public async Task Settings_cancel_changes_nothing_and_OK_applies_and_keeps_every_setting()
    {
        // The settings file lives under the user's application data folder. Its text is kept, or
        // null when the file is absent, so that the finally block can restore it.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IFSRenderer", "settings.json");
        var before = File.Exists(file) ? File.ReadAllText(file) : null;
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        try
        {
            Shell.Click(window.MenuSettings);
            var dialog = await Shell.Dialog(window, "Settings");
            // Checking the box and then cancelling must change neither the window nor what
            // AppSettings.Load reads.
            Shell.Find<CheckBox>(dialog, "Invert Y axis").IsChecked = true;
            Shell.Click(Shell.Find<Button>(dialog, "Cancel"));
            await TestApp.Until(() => !dialog.IsVisible);
            Assert.False(window.InvertY.IsChecked);
            Assert.False(AppSettings.Load().InvertAxisY);

            Shell.Click(window.MenuSettings);
            dialog = await Shell.Dialog(window, "Settings");
            Assert.False(Shell.Find<CheckBox>(dialog, "Invert Y axis").IsChecked);
            // Each box flips from what the dialog shows, so every kept flag below is the opposite
            // of its prior value.
            foreach (var box in new[] { "Show the welcome screen at startup", "Invert Y axis", "Perceptually uniform updates",
                         "Export raw frames (EXR)", "Encode exported frames into a video file", "Save metadata in images",
                         "Include the parameters in the metadata" })
            {
                var check = Shell.Find<CheckBox>(dialog, box);
                check.IsChecked = check.IsChecked != true;
            }
            Shell.Find<NumericUpDown>(dialog, "Sensitivity").Value = 2.5m;
            Shell.Find<NumericUpDown>(dialog, "Target framerate").Value = 30;
            Shell.Find<NumericUpDown>(dialog, "Workgroup count").Value = 64;
            Shell.Find<TextBox>(dialog, "ffmpeg path").Text = "/opt/ffmpeg";
            Shell.Find<TextBox>(dialog, "ffmpeg arguments").Text = "-c:v libvpx-vp9";
            Shell.Find<TextBox>(dialog, "Author name").Text = "A. Tester";
            Shell.Click(Shell.Find<Button>(dialog, "OK"));

            // Applied to the running window and its renderer.
            await TestApp.Until(() => service.WorkgroupCount == 64);
            Assert.True(window.InvertY.IsChecked);
            Assert.Equal(2.5, window.Sensitivity.Value);
            // Kept for the next start.
            var kept = AppSettings.Load();
            Assert.Equal((false, true, false, true, true, false, false),
                (kept.ShowWelcomeOnStartup, kept.InvertAxisY, kept.PerceptuallyUniformUpdates, kept.IsRawFrameExportEnabled,
                 kept.IsExportVideoFileEnabled, kept.SaveMetadata, kept.IncludeParamsInMetadata));
            Assert.Equal((2.5, 30, 64, "/opt/ffmpeg", "-c:v libvpx-vp9", "A. Tester"),
                (kept.Sensitivity, kept.TargetFramerate, kept.WorkgroupCount, kept.FfmpegPath, kept.FfmpegArgs, kept.AuthorName));
        }
        finally
        {
            // Other tests start from the settings as they were.
            if (before == null) File.Delete(file);
            else File.WriteAllText(file, before);
        }
    }

    [AvaloniaFact]
    public async Task About_names_the_renderer()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        Shell.Click(window.MenuAbout);
        var dialog = await Shell.Dialog(window, "About IFSRenderer");
        // The dialog must show the GPU name that the service reports, after the text Renderer:.
        Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Renderer: " + service.GpuName);
        Shell.Click(Shell.Find<Button>(dialog, "Close"));
        await TestApp.Until(() => !dialog.IsVisible);
    }

    [AvaloniaFact]
    public async Task Help_links_open_with_the_default_program()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var opened = new List<string>();
        // Clicks each of the six help menu items with the script in place and collects what each
        // one opened.
        foreach (var item in new[] { window.MenuTutorials, window.MenuWiki, window.MenuForum, window.MenuIssues, window.MenuReportBug, window.MenuCheckUpdates })
            opened.Add(await Shell.Opened(() => Shell.Click(item)));
        Assert.All(opened, url => Assert.StartsWith("https://", url));
        // Five distinct values from six items means two of the items open the same address.
        Assert.Equal(5, opened.Distinct().Count());
        Assert.StartsWith("https://", await Shell.Opened(() => window.KeyPressQwerty(PhysicalKey.F1, RawInputModifiers.None)));
    }

    // Save on the unlinked template opens the save dialog, which headless dismisses: the window stays.
    [AvaloniaTheory]
    [InlineData("Save", true, true)]
    [InlineData("Cancel", false, true)]
    [InlineData("Discard", true, false)]
    [InlineData("", true, true)]
    public async Task Exit_asks_and_follows_the_choice(string choice, bool fromMenu, bool staysOpen)
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        bool closed = false;
        window.Closed += (_, _) => closed = true;
        // The Exit menu and closing the window both raise the Exit dialog, and the window must
        // stay open while it asks.
        if (fromMenu) Shell.Click(window.MenuExit);
        else window.Close();
        var dialog = await Shell.Dialog(window, "Exit");
        Assert.True(window.IsVisible);
        // No choice: the dialog itself is closed.
        if (choice == "") dialog.Close();
        else Shell.Click(Shell.Find<Button>(dialog, choice));
        await TestApp.Until(() => !dialog.IsVisible);
        await TestApp.Until(() => closed || staysOpen);
        // The delay and the job run let a late close land before the checks, so a window that
        // closed after the wait still fails the rows that expect it to stay open.
        await Task.Delay(100);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(staysOpen, !closed);
        Assert.Equal(staysOpen, window.IsVisible);
    }
}
