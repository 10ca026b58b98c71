/*
 * Starts a renderer through an IRenderQueue, loads a first fractal, and keeps the window's
 * controls in step with it. Startup waits for the Opened event: it checks the asset library,
 * subscribes to frame and failure events, awaits the queue's start, fills the pickers and menus,
 * and then loads a template or a random fractal. Frames are reported off the UI thread, merged
 * into one posted PresentFrame, and copied under the queue's FrameLock into a bitmap with the rows
 * flipped. A half-second ticker writes the status line and the performance figures. _syncingUi is
 * set around each programmatic write to controls and cleared in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using IFSEngine.Model;
using IFSRenderer.AvaloniaShell.Rendering;
using IFSRenderer.Shared;
using Newtonsoft.Json;

namespace IFSRenderer.AvaloniaShell;

/// <summary>
/// The application window. It hosts the render viewport and the editing panels,
/// and drives the render queue: presented frames, the status bar and the
/// performance counters all read straight from the renderer.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The render queue supplies every frame, status figure and error that the window shows.
    /// </summary>
    private readonly IRenderQueue _service;

    public MainWindow() : this(new RenderService()) { }

    public MainWindow(IRenderQueue service)
    {
        _service = service;
        // The named controls exist only after InitializeComponent, so it has to run before WireUi;
        // renderer startup waits for Opened.
        InitializeComponent();
        Opened += OnOpened;
        WireUi();
    }

    /// <summary>The ordered fractal history behind Edit ▸ Undo / Edit ▸ Redo.</summary>
    private readonly IFSHistoryTracker _history = new();

    /// <summary>The persisted user settings.</summary>
    private readonly AppSettings _settings = AppSettings.Load();

    /// <summary>Which pointer button started the current viewport drag, if any.</summary>
    private PointerUpdateKind _dragButton = PointerUpdateKind.Other;

    private readonly HashSet<Key> _keysDown = new();

    /// <summary>
    /// Parallel to IteratorList's items: a list index is used directly as an index here, so both
    /// are replaced together in RebuildIteratorList.
    /// </summary>
    private List<Iterator> _iterators = new();

    private readonly List<Shortcut> _shortcuts = new();

    private List<ColorPalette> _loadedPalettes = new();

    /// <summary>
    /// Name to size pairs in file order; the display string reads element 0 as the width and
    /// element 1 as the height.
    /// </summary>
    private List<KeyValuePair<string, int[]>> _resolutionPresets = new();

    private List<EffectLayer> _layers = new();

    private async void OnOpened(object? sender, EventArgs e)
    {
        var library = AssetPaths.Library;
        // Without the library, the window shows a message and returns before any event is
        // subscribed or the renderer is started.
        if (!AssetPaths.Found)
        {
            OverlayText.Text = "Could not find the plugin library.\n" + AssetPaths.Describe();
            return;
        }

        // These subscriptions are made before StartAsync, so frames and failures raised during
        // startup are not missed.
        _service.FrameReady += OnFrameReady;
        // Failed may be raised off the UI thread, so the menu change is posted to the dispatcher.
        _service.Failed += ex => Dispatcher.UIThread.Post(() =>
        {
            // A stop without a recorded error is silent; only a recorded error pauses the UI.
            if (_service.LastError is null) return;
            _renderingPaused = true;
            MenuToggleRender.Header = "Resume _rendering";
        });
        try
        {
            OverlayText.Text = "Compiling shaders…";
            await _service.StartAsync(library, AssetPaths.Transforms);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            // The inner exception's message is shown when there is one, because that is usually
            // the specific cause rather than the wrapper.
            OverlayText.Text = "Failed to start renderer:\n" + (ex.InnerException ?? ex).Message;
            return;
        }

        GpuText.Text = _service.GpuName;
        ProjectionCombo.ItemsSource = Enum.GetValues<ProjectionType>();
        ShadingCombo.ItemsSource = Enum.GetValues<ShadingMode>();

        // Display resolution presets.
        var presetsPath = Path.Combine(library, "ResolutionPresets.json");
        // The presets file is optional; without it the list stays empty and the preset picker gets
        // no items.
        if (File.Exists(presetsPath))
        {
            var rawPresets = JsonConvert.DeserializeObject<Dictionary<string, int[]>>(
                await File.ReadAllTextAsync(presetsPath));
            // A file that deserializes to null, such as the JSON literal null, gives an empty list
            // rather than a null one.
            _resolutionPresets = rawPresets?.ToList()
                                 ?? new List<KeyValuePair<string, int[]>>();
            ResolutionPresets.ItemsSource = _resolutionPresets
                .Select(kv => $"{kv.Key}  ({kv.Value[0]}x{kv.Value[1]})")
                .ToList();
        }

        TransformCombo.ItemsSource = _service.Transforms.Select(t => t.Name).ToList();
        TransformBrowserView.SetTransforms(_service.Transforms);
        PostFxAddCombo.ItemsSource = _service.Effects.Select(t => t.Name).ToList();

        BuildTemplatesMenu(library);
        RebuildRecentMenu();

        // The sample template is loaded when it exists, and a random fractal is generated
        // otherwise.
        var template = Path.Combine(library, "Templates", "nebula_sample.ifsjson");
        if (File.Exists(template))
            LoadFractal(await IfsNodesSerializer.LoadJsonFileAsync(
                template, _service.Transforms, _service.Effects, throwOnError: true), template);
        else
            GenerateRandom();

        OverlayText.IsVisible = false;
        // The flag brackets this write so that setting the default sensitivity counts as
        // programmatic, not as a user edit.
        _syncingUi = true;
        try { Sensitivity.Value = 1; } finally { _syncingUi = false; }
        MenuToggleHints.Header = "Hide control _hints";
        MenuPanelIterators.Header = "✓ _Tone mapping panel";
        MenuPanelProperties.Header = "✓ _Properties panel";
        MenuPanelGraph.Header = "✓ Node _graph panel";
        ApplySettings();
        StartNavigationTick();
        StartStatusTicker();

        if (_settings.ShowWelcomeOnStartup)
        {
            // The shipped templates are offered on the welcome screen.
            var files = Directory.Exists(Path.Combine(library, "Templates"))
                ? Directory.GetFiles(Path.Combine(library, "Templates"), "*.ifsjson").OrderBy(f => f).ToList()
                : new List<string>();
            var choice = await Dialogs.ShowWelcome(this, _settings, files,
                new Action(GenerateRandom),
                path => RenderFilePreviewAsync(path));
            // "\0open" is a sentinel for the open-file dialog, and it cannot clash with a path
            // because it begins with a NUL character. Null means the dialog was dismissed, and any
            // other string is a file to open.
            if (choice == "\0open") await OpenFractal();
            else if (choice != null) await OpenPath(choice);
        }
    }

    /// <summary>Render a 100×100 preview of a file's fractal through the render
    /// queue; null on any failure.</summary>
    private async Task<Bitmap?> RenderFilePreviewAsync(string path)
    {
        try
        {
            var fractal = await IfsNodesSerializer.LoadJsonFileAsync(path, _service.Transforms, _service.Effects, throwOnError: true);
            byte[] px = await _service.RenderThumbnailAsync(fractal, 100, 100, 7);
            // Each row is 100 × 4 = 400 bytes. Destination rows advance by fb.RowBytes, which may
            // be wider than 400, while source rows are packed. For y = 0 the copy reads source
            // offset 99 × 400 = 39600, the last stored row.
            var bmp = new WriteableBitmap(new PixelSize(100, 100), new Vector(96, 96),
                Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
            using (var fb = bmp.Lock())
            {
                // The thumbnail is bottom-up; flip rows while copying.
                int stride = 100 * 4;
                for (int y = 0; y < 100; y++)
                    Marshal.Copy(px, (99 - y) * stride, fb.Address + y * fb.RowBytes, stride);
            }
            return bmp;
        }
        catch { return null; }
    }

    // ---------- presentation ----------

    /// <summary>The ticker's last status line, and since when another message has stood there.</summary>
    private string? _tickerLine;
    /// <summary>
    /// Set the first time the ticker sees text it did not write, and cleared when the figures
    /// replace that text.
    /// </summary>
    private DateTime? _messageSince;

    private void StartStatusTicker()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        t.Tick += (_, _) =>
        {
            var f = _service.Current;
            // Nothing is loaded yet, so there is nothing to report.
            if (f is null) return;
            if (_service.LastError is { } renderError)
            {
                // The error line is also recorded as the ticker's own text, so the figures replace
                // it on the first tick after the error clears.
                StatusText.Text = _tickerLine = "Rendering stopped: " + renderError.Message +
                                  "   ·   View ▸ Resume rendering to retry";
                return;
            }
            // A message that an action wrote stays five seconds before the figures come back.
            var shown = StatusText.Text;
            // The figures are written when the status text is empty, still shows the ticker's last
            // line, or has held another message for over five seconds. For example, an action
            // writes "Saved"; the next tick stamps _messageSince; later ticks leave it until five
            // seconds have passed, then overwrite it and reset the stamp.
            if (string.IsNullOrEmpty(shown) || shown == _tickerLine || DateTime.UtcNow - (_messageSince ??= DateTime.UtcNow) > TimeSpan.FromSeconds(5))
            {
                StatusText.Text = _tickerLine = $"{f.Title}   ·   level {_service.IterationLevel}/{f.TargetIterationLevel:F0}" +
                                  $"   ·   {_service.TotalIterations:N0} iterations   ·   " +
                                  $"{_service.FrameWidth}x{_service.FrameHeight} preview   ·   {_service.Fps:F0} fps";
                _messageSince = null;
            }
            RefreshCameraFields();

            // Performance panel.
            PerfSpeed.Text = _service.IterationSpeed > 1e6
                ? $"{_service.IterationSpeed / 1e6:F1}M/s"
                : $"{_service.IterationSpeed / 1e3:F0}K/s";
            PerfInvocations.Text = _service.InvocationIters.ToString("N0") + " iterations";
            PerfFps.Text = $"{_service.Fps:F0} fps";
            PerfTotal.Text = _service.TotalIterations.ToString("N0");
            int level = _service.IterationLevel;
            double target = f.TargetIterationLevel;
            ProgressText.Text = $"Progress: {level} / {target:F0}";
            // Inverting the formula gives the iterations per pixel that the target level needs.
            // For a target of 10 that is 1023. A 1920x1080 frame holds 2,073,600 pixels, so
            // 1,060,000,000 total iterations is about 511 per pixel, which fills the bar to about
            // 50%.
            double expected = Math.Pow(2.0, target) - 1.0;   // level = log2(1 + n/px)
            // A target of 0 makes expected 0, and a zero-sized frame would divide by zero; both
            // cases give 0% instead.
            double perPixel = expected > 0 && _service.FrameWidth > 0 && _service.FrameHeight > 0
                ? (double)_service.TotalIterations / (_service.FrameWidth * _service.FrameHeight) / expected
                : 0;
            IterationProgress.Value = Math.Clamp(perPixel * 100.0, 0, 100);
            // Keep the workgroup box in step with the renderer unless the user is typing.
            if (!IsTypingTarget() && (WorkgroupBox.Value != _service.WorkgroupCount) && _service.WorkgroupCount > 0)
            {
                _syncingUi = true;
                try { WorkgroupBox.Value = _service.WorkgroupCount; }
                finally { _syncingUi = false; }
            }
        };
        t.Start();
    }

    /// <summary>Set while a frame presentation is queued on the UI thread, so
    /// frames arriving in between are coalesced into one copy.</summary>
    private bool _framePending;

    private void OnFrameReady()
    {
        // The flag is cleared at the start of PresentFrame, not at its end, so a frame that
        // arrives during a copy still queues one more presentation and is not lost.
        if (_framePending) return;
        _framePending = true;
        Dispatcher.UIThread.Post(PresentFrame, DispatcherPriority.Render);
    }

    private void PresentFrame()
    {
        _framePending = false;
        // The size and the buffer are read inside the same lock so that width, height and bytes
        // all belong to one frame.
        lock (_service.FrameLock)
        {
            int w = _service.FrameWidth, h = _service.FrameHeight;
            byte[] buf = _service.FrameBuffer;
            // A buffer shorter than w × h × 4 bytes does not match the reported size, so the frame
            // is skipped instead of being copied past its end.
            if (w <= 0 || h <= 0 || buf.Length < w * h * 4)
                return;
            // A new bitmap, and a new Source assignment, happen only when the frame size changes;
            // otherwise the same bitmap is rewritten in place.
            if (_bitmap is null || _bitmap.PixelSize.Width != w || _bitmap.PixelSize.Height != h)
            {
                _bitmap = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96),
                    Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
                Viewport.Source = _bitmap;
            }
            using (var fb = _bitmap.Lock())
            {
                // The frame buffer holds the rows bottom-up; flip them while copying.
                int rowBytes = w * 4;
                for (int y = 0; y < h; y++)
                {
                    // With h = 4, destination row 0 reads source row 3 and destination row 3 reads
                    // source row 0.
                    int srcRow = (h - 1 - y) * rowBytes;
                    IntPtr dst = fb.Address + y * fb.RowBytes;
                    Marshal.Copy(buf, srcRow, dst, rowBytes);
                }
            }
        }
        // The bitmap's pixels were changed in place, so the viewport is asked to redraw.
        Viewport.InvalidateVisual();
    }

    // ---------- fractal loading / presentation ----------

    private void LoadFractal(IFS fractal, string? path = null)
    {
        Snapshot();
        // The shipped templates are read-only assets: editing one must not link the
        // next save to it (which would silently overwrite the template).
        _editedFilePath = path != null && IsShippedTemplate(path) ? null : path;
        Title = "IFSRenderer — " + (path is null ? fractal.Title : Path.GetFileName(path));
        // The size is measured once and used for both the load and the viewport.
        var size = ViewportPixelSize();
        _service.LoadFractal(fractal, size.Width, size.Height);
        // In final render mode the viewport is left unchanged, so the render keeps its own
        // resolution.
        if (FinalRenderMode.IsChecked != true)
            _service.SetViewport(size.Width, size.Height, true);
        PushStateToUi(fractal);
        NodeEditorView.SetFractal(fractal);
        AnimationView.SetFractal(fractal);
        RebuildIteratorList(fractal);
        RebuildPostFxList(fractal);
        // The selected connection belonged to the previous fractal's graph, so it is cleared along
        // with its editor.
        _connection = null;
        ConnectionName.Text = "(none — click an arrow)";
        ConnectionWeight.IsEnabled = false;
        OverlayText.IsVisible = false;
    }

    /// <summary>The viewport's pixel size: its laid-out area times the display
    /// scaling factor, read fresh each time, and at least 16 pixels each way.</summary>
    private PixelSize ViewportPixelSize()
    {
        double scale = RenderScaling;
        // At a scaling of 1.5, an 800 × 600 host gives 1200 × 900 pixels; a host not yet laid out,
        // at 0 × 0, gives the 16 × 16 floor.
        int cw = (int)(ViewportHost.Bounds.Width * scale);
        int ch = (int)(ViewportHost.Bounds.Height * scale);
        return new PixelSize(Math.Max(cw, 16), Math.Max(ch, 16));
    }

    private void PushStateToUi(IFS f)
    {
        _syncingUi = true;
        try
        {
            TitleBox.Text = f.Title ?? "";
            FovSlider.Value = f.Camera.FieldOfView;
            FocusSlider.Value = f.Camera.FocusDistance;
            ApertureSlider.Value = f.Camera.Aperture;
            DofSlider.Value = f.Camera.DepthOfField;
            ProjectionCombo.SelectedItem = f.Camera.Projection;
            BrightnessSlider.Value = f.Brightness;
            GammaSlider.Value = f.Gamma;
            GammaThresholdSlider.Value = f.GammaThreshold;
            VibrancySlider.Value = f.Vibrancy;
            QualitySlider.Value = f.TargetIterationLevel;
            ExportWidth.Value = f.ImageResolution.Width;
            ExportHeight.Value = f.ImageResolution.Height;
            WarmupSlider.Value = f.Warmup;
            // An entropy of 0.25 shows as 4. A value of zero or below shows as 0 instead of
            // dividing by it.
            SyntropySlider.Value = f.Entropy > 0 ? 1.0 / f.Entropy : 0;   // shown as its reciprocal
            FogSlider.Value = f.FogEffect;
            BgR.Value = f.BackgroundColor.R;
            BgG.Value = f.BackgroundColor.G;
            BgB.Value = f.BackgroundColor.B;
        }
        finally { _syncingUi = false; }
        // These run after the flag is cleared, because they only refresh derived displays from the
        // fractal.
        RecomputeAspect();
        ShowBackgroundColour();
        ShowPalette(f.Palette);
        ShowAuthors(f);
    }

    /// <summary>Show who made this design in the right sidebar; a link, when present,
    /// renders as a blue hyperlink opening the default browser.</summary>
    private void ShowAuthors(IFS f)
    {
        AuthorsList.Children.Clear();
        // A null fractal or author list is treated as an empty list and shows the placeholder.
        var authors = f?.Authors?.ToList() ?? new List<Author>();
        if (authors.Count == 0)
        {
            AuthorsList.Children.Add(new TextBlock
            {
                Text = "(none recorded)", Foreground = Brushes.Gray, FontSize = 12,
                Margin = new Thickness(8, 2, 8, 2)
            });
            return;
        }
        foreach (var a in authors)
        {
            // A "-" link is treated like a missing one, and the name is shown as plain text.
            if (string.IsNullOrWhiteSpace(a.Link) || a.Link == "-")
            {
                AuthorsList.Children.Add(new TextBlock { Text = a.Name, Margin = new Thickness(8, 2, 8, 2) });
                continue;
            }
            var link = new Button
            {
                Content = a.Name,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                Foreground = new SolidColorBrush(Color.Parse("#8ab4f8")),
                Classes = { "Flat" }
            };
            ToolTip.SetTip(link, a.Link);
            // Each foreach iteration captures its own author, so every button opens its own link.
            link.Click += (_, _) => Dialogs.OpenUrl(a.Link);
            AuthorsList.Children.Add(link);
        }
    }

    // ---------- iterators ----------

    private void RebuildIteratorList(IFS f)
    {
        // The previous selection index is kept if it still falls inside the new list; otherwise
        // the first item is chosen, or none when the list is empty.
        int keep = IteratorList.SelectedIndex;
        _syncingUi = true;
        try
        {
            var list = f.Iterators.ToList();
            IteratorList.ItemsSource = list.Select(Describe).ToList();
            // Assigned right after the item labels, so indices in IteratorList and _iterators
            // refer to the same iterators.
            _iterators = list;
            IteratorList.SelectedIndex = keep >= 0 && keep < list.Count ? keep : (list.Count > 0 ? 0 : -1);
        }
        finally { _syncingUi = false; }
        // The index is read back from the control after the assignment, and the lookup is
        // bounds-checked again before it is used.
        int sel = IteratorList.SelectedIndex;
        var chosen = (sel >= 0 && sel < _iterators.Count) ? _iterators[sel] : null;
        SelectIterator(chosen);
        NodeEditorView.Select(chosen);
    }

    private static string Describe(Iterator it)
        => $"{(!string.IsNullOrWhiteSpace(it.Name) ? it.Name : it.Transform?.Name ?? "iterator")}   ({it.BaseWeight:F2})";

    private void SelectIterator(Iterator? it)
    {
        _selectedIterator = it;
        _syncingUi = true;
        try
        {
            // The header shows the transform's name, while the iterator's own name goes into
            // IteratorNameBox.
            IteratorName.Text = it != null ? it.Transform?.Name ?? "iterator" : "(none)";
            if (it != null)
            {
                ItWeight.Value = it.BaseWeight;
                ItOpacity.Value = it.Opacity;
                ItColorIndex.Value = it.ColorIndex;
                ItColorSpeed.Value = it.ColorSpeed;
                ItStartWeight.Value = it.StartWeight;
                ItMix.Value = it.Mix;
                ItAdd.Value = it.Add;
                ShadingCombo.SelectedItem = it.ShadingMode;
                IteratorNameBox.Text = it.Name ?? string.Empty;
                // The transform is found by reference in _service.Transforms, the same sequence
                // that fills TransformCombo's items, so the index lines up; an unmatched transform
                // gives -1.
                TransformCombo.SelectedIndex = it.Transform == null ? -1
                    : _service.Transforms.ToList().FindIndex(t => ReferenceEquals(t, it.Transform));
            }
            else
            {
                TransformCombo.SelectedIndex = -1;
                ShadingCombo.SelectedIndex = -1;
                IteratorNameBox.Text = string.Empty;
            }
        }
        finally { _syncingUi = false; }
        PaletteBar.ColorIndex = it?.ColorIndex ?? 0;
        // This is called even for a null iterator, before the parameter panel is cleared.
        WireIteratorSliders(it);
        if (it == null)
        {
            IteratorParams.Children.Clear();
            return;
        }
        // One slider per transform parameter of this iterator; an edit refreshes
        // the parameter buffer on the render thread.
        BuildParamSliders(IteratorParams, it.RealParams, it.Vec3Params,
            () => _service.Post(r => r.InvalidateParamsBuffer()),
            it.Transform?.RealParams, it.Transform?.Vec3Params, $"[{it.Id}]");
    }
}
