using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using IFSEngine.Model;
using IFSEngine.Utility;
using IFSRenderer.AvaloniaShell.Rendering;

namespace IFSRenderer.AvaloniaShell;

/// <summary>Shows random candidate fractals as thumbnails; a click sends one to the main window.</summary>
public sealed class GeneratorWindow : Window
{
    private const int BatchSize = 8;
    private const int ThumbnailSize = 128;
    private const int ThumbnailLevel = 6;

    private readonly IRenderQueue _service;
    private readonly Random _random = new();
    private readonly WrapPanel _candidates = new();
    /// <summary>Counts the batches; a thumbnail loop stops once it is no longer the latest.</summary>
    private int _batch;

    public GeneratorWindow(IRenderQueue service)
    {
        _service = service;
        Title = "Generator";
        Width = 680;
        Height = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var newBatch = new Button { Content = "New batch", HorizontalAlignment = HorizontalAlignment.Right };
        newBatch.Click += async (_, _) => await NewBatch();
        var header = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 8),
            Children =
            {
                new TextBlock { Text = "Click a fractal to send it to the main window.", VerticalAlignment = VerticalAlignment.Center },
                newBatch,
            },
        };
        DockPanel.SetDock(header, Dock.Top);
        Content = new DockPanel { Margin = new Thickness(12), Children = { header, new ScrollViewer { Content = _candidates } } };

        // CurrentFractal is set after construction, so the first batch waits for the window to open.
        Opened += async (_, _) => await NewBatch();
        // A closed window renders no more thumbnails.
        Closed += (_, _) => _batch++;
    }

    /// <summary>The main window's fractal, which candidates are built from.</summary>
    public Func<IFS?>? CurrentFractal { get; set; }

    public event Action<IFS>? SendToMain;

    private async Task NewBatch()
    {
        int batch = ++_batch;
        _candidates.Children.Clear();
        var basis = CurrentFractal?.Invoke();
        var shown = new List<(IFS Candidate, Image Image, Button Button)>();
        for (int i = 0; i < BatchSize; i++)
        {
            var candidate = RandomFractal.Build(_service.Transforms, basis, _random);
            var image = new Image { Width = ThumbnailSize, Height = ThumbnailSize };
            // Enabled once its thumbnail is in: the thumbnail render borrows the candidate, which
            // must not be the main window's fractal by then.
            var button = new Button { Content = image, Margin = new Thickness(4), IsEnabled = false };
            button.Click += (_, _) => SendToMain?.Invoke(candidate);
            _candidates.Children.Add(button);
            shown.Add((candidate, image, button));
        }
        // One at a time, so the main window's render gets its turns in between.
        foreach (var (candidate, image, button) in shown)
        {
            if (batch != _batch) return;
            image.Source = await Thumbnail(candidate);
            button.IsEnabled = true;
        }
    }

    private async Task<Bitmap> Thumbnail(IFS candidate)
    {
        // The render sets the candidate's resolution to the thumbnail's; the basis's is put back
        // for the main window.
        var size = candidate.ImageResolution;
        var pixels = await _service.RenderThumbnailAsync(candidate, ThumbnailSize, ThumbnailSize, ThumbnailLevel);
        candidate.ImageResolution = size;
        var bitmap = new WriteableBitmap(new PixelSize(ThumbnailSize, ThumbnailSize), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using (var frame = bitmap.Lock())
        {
            // The rows come bottom row first; flip them while copying.
            int stride = ThumbnailSize * 4;
            for (int y = 0; y < ThumbnailSize; y++)
                Marshal.Copy(pixels, (ThumbnailSize - 1 - y) * stride, frame.Address + y * frame.RowBytes, stride);
        }
        return bitmap;
    }
}
