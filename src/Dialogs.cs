using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell;

/// <summary>The program's small modal windows, built in code.</summary>
public static partial class Dialogs
{
    /// <summary>
    /// The exit dialog's button labels are these names through ToString, so renaming a member
    /// renames its button.
    /// </summary>
    public enum ExitChoice { Save, Discard, Cancel }

    /// <summary>
    /// The start screen: the shipped templates with their previews, opening a file, or a random
    /// fractal. Returns the template's path, "\0open" for the file picker, or null.
    /// </summary>
    public static async Task<string?> ShowWelcome(Window owner, AppSettings settings, IReadOnlyList<string> templates,
        Action generateRandom, Func<string, Task<Bitmap?>> preview)
    {
        var dialog = new Window
        {
            Title = "Welcome", Width = 560, Height = 480, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var list = new WrapPanel();
        foreach (var path in templates)
        {
            var image = new Image { Width = 100, Height = 100 };
            var button = new Button
            {
                Margin = new Thickness(4),
                Content = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        image,
                        new TextBlock { Text = Path.GetFileNameWithoutExtension(path).Replace('_', ' '), HorizontalAlignment = HorizontalAlignment.Center },
                    },
                },
            };
            // Each pass of the loop has its own path variable, so each button closes with its own
            // template.
            button.Click += (_, _) => dialog.Close(path);
            list.Children.Add(button);
            // The preview loads in the background. The continuation runs on the UI thread captured
            // here, since only that thread may set the image. A null bitmap leaves the slot blank.
            _ = preview(path).ContinueWith(t => image.Source = t.Result, TaskScheduler.FromCurrentSynchronizationContext());
        }

        var open = new Button { Content = "Open a file…" };
        // A NUL character cannot begin a file path, so this marker never matches a template's
        // path.
        open.Click += (_, _) => dialog.Close("\0open");
        var random = new Button { Content = "Random fractal" };
        random.Click += (_, _) =>
        {
            // The fractal is built before the dialog closes. Null then tells the caller there is
            // nothing left to open.
            generateRandom();
            dialog.Close(null);
        };
        var close = new Button { Content = "Continue" };
        close.Click += (_, _) => dialog.Close(null);
        var showAtStart = new CheckBox { Content = "Show this at startup", IsChecked = settings.ShowWelcomeOnStartup };

        dialog.Content = new DockPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                Docked(new TextBlock { Text = "Start from a template", FontSize = 18, Margin = new Thickness(0, 0, 0, 8) }, Dock.Top),
                Docked(new DockPanel
                {
                    Margin = new Thickness(0, 12, 0, 0),
                    Children =
                    {
                        Docked(showAtStart, Dock.Left),
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { open, random, close } },
                    },
                }, Dock.Bottom),
                new ScrollViewer { Content = list },
            },
        };

        var choice = await dialog.ShowDialog<string?>(owner);
        // The checkbox is kept however the dialog was closed. A box left unchanged skips writing
        // the settings.
        if (showAtStart.IsChecked != settings.ShowWelcomeOnStartup)
        {
            settings.ShowWelcomeOnStartup = showAtStart.IsChecked == true;
            settings.Save();
        }
        return choice;
    }

    /// <summary>
    /// Sets the attached Dock and hands the control back, so the call can sit inside a collection
    /// initializer.
    /// </summary>
    private static Control Docked(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    /// <summary>Opens a web address or a file with the system's default program.</summary>
    public static void OpenUrl(string url)
    {
        // Shell execute hands it to the desktop (xdg-open on Linux) rather than running it.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>Asks whether to save before exiting.</summary>
    public static async Task<ExitChoice> ConfirmExit(Window owner)
    {
        var dialog = new Window
        {
            Title = "Exit", Width = 380, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // Each choice is captured per pass, so every button answers with its own value.
        foreach (var choice in new[] { ExitChoice.Save, ExitChoice.Discard, ExitChoice.Cancel })
        {
            var button = new Button { Content = choice.ToString() };
            button.Click += (_, _) => dialog.Close(choice);
            buttons.Children.Add(button);
        }
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 16,
            Children = { new TextBlock { Text = "Save the fractal before exiting?", TextWrapping = TextWrapping.Wrap }, buttons },
        };
        // Closing the dialog itself answers nothing, so it cancels the exit.
        return await dialog.ShowDialog<ExitChoice?>(owner) ?? ExitChoice.Cancel;
    }

    /// <summary>Edits the settings; OK saves them and calls back.</summary>
    public static async Task ShowSettings(Window owner, AppSettings settings, Action applied)
    {
        var dialog = new Window
        {
            Title = "Settings", Width = 460, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var welcome = new CheckBox { Content = "Show the welcome screen at startup", IsChecked = settings.ShowWelcomeOnStartup };
        var invertY = new CheckBox { Content = "Invert Y axis", IsChecked = settings.InvertAxisY };
        // NumericUpDown works in decimals and clamps to these ranges: sensitivity 0.1 to 10 in
        // steps of 0.1, framerate 1 to 240, and workgroups 1 to 65536 in steps of 64.
        var sensitivity = Number(settings.Sensitivity, 0.1, 10, 0.1, "0.0");
        var framerate = Number(settings.TargetFramerate, 1, 240, 1, "0");
        var workgroups = Number(settings.WorkgroupCount, 1, 65536, 64, "0");
        var perceptual = new CheckBox { Content = "Perceptually uniform updates", IsChecked = settings.PerceptuallyUniformUpdates };
        var rawFrames = new CheckBox { Content = "Export raw frames (EXR)", IsChecked = settings.IsRawFrameExportEnabled };
        var video = new CheckBox { Content = "Encode exported frames into a video file", IsChecked = settings.IsExportVideoFileEnabled };
        var ffmpegPath = new TextBox { Text = settings.FfmpegPath, Watermark = "ffmpeg on the PATH" };
        var ffmpegArgs = new TextBox { Text = settings.FfmpegArgs };
        var metadata = new CheckBox { Content = "Save metadata in images", IsChecked = settings.SaveMetadata };
        var includeParams = new CheckBox { Content = "Include the parameters in the metadata", IsChecked = settings.IncludeParamsInMetadata };
        var author = new TextBox { Text = settings.AuthorName, Watermark = "Saved in the images' metadata" };

        var ok = new Button { Content = "OK" };
        ok.Click += (_, _) => dialog.Close(true);
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => dialog.Close(false);
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 4,
            Children =
            {
                welcome,
                Caption("Camera controls"), invertY, Labelled("Sensitivity", sensitivity),
                Caption("Rendering"), Labelled("Target framerate", framerate), Labelled("Workgroup count", workgroups), perceptual,
                Caption("Animation export"), rawFrames, video, Labelled("ffmpeg path", ffmpegPath), Labelled("ffmpeg arguments", ffmpegArgs),
                Caption("Image export"), metadata, includeParams, Labelled("Author name", author),
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), Children = { ok, cancel } },
            },
        };

        // Closing from the frame yields false, the same as Cancel, so nothing below runs.
        if (!await dialog.ShowDialog<bool>(owner))
            return;
        settings.ShowWelcomeOnStartup = welcome.IsChecked == true;
        settings.InvertAxisY = invertY.IsChecked == true;
        // An emptied number box keeps the value it had.
        settings.Sensitivity = (double?)sensitivity.Value ?? settings.Sensitivity;
        // The cast from decimal to int drops any fraction, so 59.7 becomes 59.
        settings.TargetFramerate = (int?)framerate.Value ?? settings.TargetFramerate;
        settings.WorkgroupCount = (int?)workgroups.Value ?? settings.WorkgroupCount;
        settings.PerceptuallyUniformUpdates = perceptual.IsChecked == true;
        settings.IsRawFrameExportEnabled = rawFrames.IsChecked == true;
        settings.IsExportVideoFileEnabled = video.IsChecked == true;
        settings.FfmpegPath = ffmpegPath.Text ?? "";
        settings.FfmpegArgs = ffmpegArgs.Text ?? "";
        settings.SaveMetadata = metadata.IsChecked == true;
        settings.IncludeParamsInMetadata = includeParams.IsChecked == true;
        settings.AuthorName = author.Text ?? "";
        settings.Save();
        // The callback runs after the save, so it sees the stored values.
        applied();
    }

    /// <summary>
    /// The format string sets the digits shown: "0" shows whole numbers only, "0.0" one decimal.
    /// </summary>
    private static NumericUpDown Number(double value, double min, double max, double increment, string format) => new()
    {
        Value = (decimal)value, Minimum = (decimal)min, Maximum = (decimal)max, Increment = (decimal)increment, FormatString = format,
    };

    private static TextBlock Caption(string text) =>
        new() { Text = text, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 10, 0, 2) };

    private static Control Labelled(string label, Control control)
    {
        // The label column is a fixed 140 px so the controls line up down the dialog. The control
        // takes the rest of the width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("140,*") };
        grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    public static async Task ShowAbout(Window owner, string gpuName)
    {
        var dialog = new Window
        {
            Title = "About IFSRenderer", Width = 380, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 6,
            Children =
            {
                new TextBlock { Text = "IFSRenderer", FontSize = 20 },
                new TextBlock { Text = "Version " + typeof(Dialogs).Assembly.GetName().Version?.ToString(3) },
                new TextBlock { Text = "A fractal-flame editor and renderer." },
                new TextBlock { Text = "Renderer: " + gpuName, TextWrapping = TextWrapping.Wrap },
                close,
            },
        };
        await dialog.ShowDialog(owner);
    }
}
