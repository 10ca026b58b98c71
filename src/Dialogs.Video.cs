using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell;

public static partial class Dialogs
{
    /// <summary>What the video export dialog returns: where to write, the encoder arguments, and whether to keep the frames.</summary>
    public sealed record VideoExport(string OutputPath, string Args, bool KeepFrames);

    /// <summary>Asks for the video's output path and encoding; null when cancelled.</summary>
    /// <remarks>The arguments chosen become the settings' own, which encoding kept frames reads.</remarks>
    public static async Task<VideoExport?> ShowVideoExport(Window owner, AppSettings settings, string title, int width, int height,
        bool rawFrames, string? audioPath)
    {
        var dialog = new Window
        {
            Title = "Export video", Width = 560, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // A blank saved argument string falls back to the defaults, so the box never opens empty.
        var args = new TextBox { Text = string.IsNullOrWhiteSpace(settings.FfmpegArgs) ? FfmpegFramePipe.DefaultArgs : settings.FfmpegArgs };
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        // GetFolderPath gives an empty string when the Videos folder does not exist, so the home
        // folder stands in.
        if (string.IsNullOrEmpty(folder)) folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Splitting on the characters a file name may not hold and joining the pieces drops them,
        // so the title "a/b" becomes "ab". A blank title becomes "animation".
        var name = string.Concat((string.IsNullOrWhiteSpace(title) ? "animation" : title).Split(Path.GetInvalidFileNameChars()));
        var output = new TextBox { Text = Path.Combine(folder, name + FfmpegFramePipe.ExtensionFor(args.Text)) };
        // ffmpeg picks the container by the extension, so it follows the codec the arguments name.
        args.TextChanged += (_, _) => output.Text = Path.ChangeExtension(output.Text ?? "", FfmpegFramePipe.ExtensionFor(args.Text));
        var browse = new Button { Content = "Browse…" };
        browse.Click += async (_, _) =>
        {
            var file = await dialog.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save the video as", SuggestedFileName = Path.GetFileName(output.Text),
                DefaultExtension = FfmpegFramePipe.ExtensionFor(args.Text),
            });
            // A cancelled picker returns null and leaves the typed path as it was.
            if (file != null) output.Text = file.Path.LocalPath;
        };
        var keepFrames = new CheckBox { Content = "Keep the frames: render them as PNG files beside the video, then encode them" };
        var notes = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray,
            Text = $"{width}x{height}. " + (audioPath is null ? "No audio is loaded: the video is silent."
                : $"The audio {Path.GetFileName(audioPath)} is muxed in.")
                + (rawFrames ? " Raw EXR frames are set in Settings; a video is made from PNG frames." : ""),
        };

        var export = new Button { Content = "Export", IsDefault = true };
        // Null texts become empty strings, so the record never carries null.
        export.Click += (_, _) => dialog.Close(new VideoExport(output.Text ?? "", args.Text ?? "", keepFrames.IsChecked == true));
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        cancel.Click += (_, _) => dialog.Close(null);

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Output file" },
                new DockPanel { Children = { Docked(browse, Dock.Right), output } },
                new TextBlock { Text = "ffmpeg encoder arguments" },
                args,
                keepFrames,
                notes,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { export, cancel } },
            },
        };

        // Closing the window from its frame returns null, which counts the same as Cancel.
        var choice = await dialog.ShowDialog<VideoExport?>(owner);
        // Cancel leaves the settings alone, and arguments that did not change skip the write to
        // disk.
        if (choice != null && choice.Args != settings.FfmpegArgs)
        {
            settings.FfmpegArgs = choice.Args;
            settings.Save();
        }
        return choice;
    }
}
