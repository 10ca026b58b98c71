using System;
using System.Collections.Generic;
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
            button.Click += (_, _) => dialog.Close(path);
            list.Children.Add(button);
            _ = preview(path).ContinueWith(t => image.Source = t.Result, TaskScheduler.FromCurrentSynchronizationContext());
        }

        var open = new Button { Content = "Open a file…" };
        open.Click += (_, _) => dialog.Close("\0open");
        var random = new Button { Content = "Random fractal" };
        random.Click += (_, _) =>
        {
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
        if (showAtStart.IsChecked != settings.ShowWelcomeOnStartup)
        {
            settings.ShowWelcomeOnStartup = showAtStart.IsChecked == true;
            settings.Save();
        }
        return choice;
    }

    private static Control Docked(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    /// <summary>Opens a web address or a file with the system's default program.</summary>
    public static void OpenUrl(string url) => throw new NotImplementedException("area E");

    /// <summary>Asks whether to save before exiting.</summary>
    public static Task<ExitChoice> ConfirmExit(Window owner) => throw new NotImplementedException("area E");

    /// <summary>Edits the settings; OK saves them and calls back.</summary>
    public static Task ShowSettings(Window owner, AppSettings settings, Action applied) => throw new NotImplementedException("area E");

    public static Task ShowAbout(Window owner, string gpuName) => throw new NotImplementedException("area E");
}
