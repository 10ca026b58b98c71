using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using IFSEngine.Animation;
using IFSRenderer.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IFSRenderer.AvaloniaShell;

/// <summary>
/// The flyout's timeline: one row per bound channel
/// with diamond markers at keyframe ticks, a draggable playhead ruler at the top, and the audio
/// spectrogram behind it. Click a diamond to grab it (its inspector shows alongside), drag it to
/// move in time, middle-drag empty space to scroll, wheel to zoom; click a row to select
/// that channel for editing.
/// </summary>
internal sealed class DopesheetCanvas : Control
{
    /// <summary>
    /// Rows start below the ruler band, so row r spans RulerHeight + r*RowHeight; with 22px rows,
    /// row 2 starts at y = 70.
    /// </summary>
    const double RulerHeight = 26.0;
    const double RowHeight = 22.0;
    /// <summary>
    /// The hit test allows KeyRadius + 3 px horizontally, an 8px grab reach from the diamond's
    /// centre.
    /// </summary>
    const double KeyRadius = 5.0;

    static readonly IBrush Bg = new SolidColorBrush(Color.Parse("#333333"));
    static readonly IBrush RowBg = Brushes.Transparent;
    static readonly IBrush RowBgAlt = new SolidColorBrush(Color.Parse("#3f3f3f"));
    static readonly IBrush TrackBg = new SolidColorBrush(Color.Parse("#111111"));
    static readonly IBrush Ink = Brushes.White;
    static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#aaaaaa"));
    static readonly IBrush KeyFill = new SolidColorBrush(Color.Parse("#B0B0B0"));
    static readonly IBrush KeyFillSelected = new SolidColorBrush(Colors.DarkOrange);
    static readonly IPen GridPen = new Pen(Brushes.Black, 1);
    static readonly IPen PlayheadPen = new Pen(Brushes.White, 1.5);
    static readonly IPen PlayheadHaloPen = new Pen(new SolidColorBrush(Color.Parse("#88000000")), 4);

    Dopesheet? _sheet;
    AudioClipSource? _audio;
    float[]? _spectrogram;
    int _spectrogramColumns;
    double _spectrogramLength;

    Keyframe? _dragKey;
    string? _dragChannel;
    bool _scrubbing;
    bool _panning;
    double _panOriginX;
    double _panStart;

    public string? SelectedChannel { get; set; }
    public Keyframe? SelectedKeyframe { get; private set; }
    public double CurrentTime { get; set; }

    public event Action<double>? SeekRequested;
    public event Action<Keyframe?>? KeyframeSelected;
    public event Action? Edited;
    /// <summary>Called before an edit that will be undoable (diamond grabbed, delete fired).</summary>
    public Action? SnapshotRequested { get; set; }

    public DopesheetCanvas()
    {
        ClipToBounds = true;
        Focusable = true;
        _view.Changed += InvalidateVisual;
    }

    public void SetDopesheet(Dopesheet sheet)
    {
        _sheet = sheet;
        SelectedKeyframe = null;
        InvalidateVisual();
    }

    public void SetAudio(AudioClipSource? audio)
    {
        _audio = audio;
        _spectrogram = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Floors the length at 1 ms so the ruler's range check and the spectrogram's time scale never
    /// work against zero; with no sheet it assumes 10 s.
    /// </summary>
    double Length => Math.Max(_sheet?.Length.TotalSeconds ?? 10, 1e-3);
    double TrackWidth => TimeView.TrackWidth(Bounds.Width);

    double TimeToX(double t) => View.TimeToX(t, Bounds.Width);
    double XToTime(double x) => View.XToTime(x, Bounds.Width);

    // The flyout shares one view between the dopesheet, the curve canvas and the transport; a
    // standalone canvas falls back to its own. Swapping re-subscribes the repaint.
    TimeView _view = new();
    public TimeView View
    {
        get => _view;
        set
        {
            // A null view is ignored, so _view is never null and the unsubscribe below only ever
            // detaches the old view.
            if (ReferenceEquals(_view, value) || value is null) return;
            if (_view is not null) _view.Changed -= InvalidateVisual;
            _view = value;
            _view.Changed += InvalidateVisual;
            InvalidateVisual();
        }
    }

    public void SyncSelection(Keyframe? key)
    {
        SelectedKeyframe = key;
        InvalidateVisual();
    }

    public override void Render(DrawingContext ctx)
    {
        ctx.FillRectangle(Bg, new Rect(Bounds.Size));
        // With no sheet only the background is painted: no ruler, spectrogram or playhead.
        if (_sheet is null) return;

        // The ruler's band is filled first, so the spectrogram shows behind its ticks and labels.
        ctx.DrawRectangle(TrackBg, null, new Rect(0, 0, Bounds.Width, RulerHeight));
        DrawSpectrogram(ctx);
        DrawRuler(ctx);

        // Row order here must match HitKeyframe, which indexes the same Channels enumeration by
        // pointer row.
        var rows = _sheet.Channels.ToList();
        for (int r = 0; r < rows.Count; r++)
        {
            double y = RulerHeight + r * RowHeight;
            // Rows below the visible height are skipped, and nothing later in the list can be
            // visible either.
            if (y > Bounds.Height) break;
            var row = new Rect(0, y, Bounds.Width, RowHeight);
            ctx.FillRectangle(rows[r].Key == SelectedChannel ? RowBgAlt : RowBg, row);
            ctx.DrawLine(GridPen, new Point(0, y + RowHeight), new Point(Bounds.Width, y + RowHeight));

            foreach (var key in rows[r].Value.Keyframes)
            {
                double x = TimeToX(key.t);
                // Selection is by reference, so two keys with equal times in one row are still
                // told apart.
                bool selected = ReferenceEquals(key, SelectedKeyframe);
                var geo = new StreamGeometry();
                using (var gc = geo.Open())
                {
                    double cy = y + RowHeight / 2;
                    gc.BeginFigure(new Point(x, cy - KeyRadius), true);
                    gc.LineTo(new Point(x + KeyRadius, cy));
                    gc.LineTo(new Point(x, cy + KeyRadius));
                    gc.LineTo(new Point(x - KeyRadius, cy));
                    gc.EndFigure(true);
                }
                ctx.DrawGeometry(selected ? KeyFillSelected : KeyFill, null, geo);
            }
        }

        double px = TimeToX(CurrentTime);
        ctx.DrawLine(PlayheadHaloPen, new Point(px, 0), new Point(px, Bounds.Height));
        ctx.DrawLine(PlayheadPen, new Point(px, 0), new Point(px, Bounds.Height));
    }

    void DrawRuler(DrawingContext ctx)
    {
        ctx.DrawLine(GridPen, new Point(0, RulerHeight), new Point(Bounds.Width, RulerHeight));
        // Aims for a label roughly every 80px: a 10 s span over 400px asks NiceStep for about 2 s.
        double step = CurveCanvas.NiceStep(View.Span / Math.Max(TrackWidth / 80.0, 1));
        string fmt = step < 0.01 ? "0.000" : step < 0.1 ? "0.00" : step < 1 ? "0.0" : "0.#";
        // Starts one step before the view's left edge, rounded down to a multiple of step, so a
        // label partly scrolled off still draws.
        for (double t = Math.Floor(View.Start / step) * step; t <= View.End + step; t += step)
        {
            // Labels are limited to 0..Length; the small epsilon keeps ticks landing exactly on
            // either end despite float drift.
            if (t < -1e-9 || t > Length + 1e-9) continue;
            double x = TimeToX(t);
            ctx.DrawLine(GridPen, new Point(x, 20), new Point(x, RulerHeight));
            var txt = new FormattedText(t.ToString(fmt, CultureInfo.CurrentCulture) + "s",
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 10, Muted);
            ctx.DrawText(txt, new Point(x + 2, 2));
        }
    }

    void DrawSpectrogram(DrawingContext ctx)
    {
        if (_audio is null || TrackWidth < 10) return;
        // A 600px track gives 200 columns; the cap of 400 bounds the cost of the spectrum scans.
        int columns = (int)Math.Min(TrackWidth / 3.0, 400);     // a column every ~3px is plenty at panel size
        if (columns < 4) return;
        // The cache is rebuilt only when the column count or the sheet's length changes or SetAudio
        // clears it; a change of view span alone does not rebuild it.
        if (_spectrogram is null || _spectrogramColumns != columns || _spectrogramLength != Length)
        {
            // 24 bands is all the dim background layer needs: each keeps the peak of its group
            // of the log-frequency scan. Groups run low→high, as the picture reads.
            _spectrogramColumns = columns;
            _spectrogramLength = Length;
            _spectrogram = new float[columns * 24];
            for (int c = 0; c < columns; c++)
            {
                // Columns sample evenly from 0 to the sheet's length, as the ruler spans it, and
                // past the audio's end they are silent; columns >= 4 keeps the divisor positive.
                double time = (double)c / (columns - 1) * Length;
                var bands = _audio.GetLogSpectrum(0, time, 20, 20000);
                for (int band = 0; band < 24; band++)
                {
                    // The long multiply keeps band*bands.Length from overflowing int; with 100
                    // bins, band 3 covers bins 12..24.
                    int lo = (int)((long)band * bands.Length / 24);
                    int hi = (int)((long)(band + 1) * bands.Length / 24);
                    float amp = 0;
                    for (int i = lo; i < hi && i < bands.Length; i++) amp = Math.Max(amp, Math.Abs(bands[i]));
                    _spectrogram[c * 24 + band] = amp;
                }
            }
        }

        // The columns span 0..Length through the view, so they follow its zoom and scroll as the
        // ruler and the keys do.
        double x0 = TimeToX(0), colW = (TimeToX(Length) - x0) / _spectrogramColumns;
        for (int c = 0; c < _spectrogramColumns; c++)
        {
            for (int band = 0; band < 24; band++)
            {
                float energy = _spectrogram[c * 24 + band];
                // Near-silent cells are skipped instead of drawn fully transparent.
                if (energy <= 0.0005f) continue;
                // The alpha scales with energy and caps at 150 so the layer stays dim: an energy
                // of 0.1 already reaches the cap.
                byte alpha = (byte)Math.Clamp(energy * 900f, 0, 150);
                var brush = new SolidColorBrush(SpectrogramPalette.Sample(energy, alpha));
                double ch = RulerHeight / 24.0;
                // Bands stack upward from the ruler's bottom edge, so band 0 (lowest frequency)
                // sits at the bottom.
                ctx.FillRectangle(brush,
                    new Rect(x0 + c * colW, RulerHeight - (band + 1) * ch, Math.Max(colW, 1), ch));
            }
        }
    }

    (string? Channel, Keyframe? Key) HitKeyframe(Point p)
    {
        if (_sheet is null || p.Y < RulerHeight) return (null, null);   // rows are rulerHeight..
        // Points above the ruler never reach here, so r starts at 0 for the first row.
        int r = (int)((p.Y - RulerHeight) / RowHeight);
        var rows = _sheet.Channels.ToList();
        if (r < 0 || r >= rows.Count) return (null, null);
        var ch = rows[r];
        foreach (var key in ch.Value.Keyframes)
            if (Math.Abs(TimeToX(key.t) - p.X) <= KeyRadius + 3) return (rows[r].Key, key);
        return (rows[r].Key, null);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var p = e.GetPosition(this);
        var props = e.GetCurrentPoint(this).Properties;
        // Middle-drag records the pointer X and view start so each move pans relative to where the
        // drag began.
        if (props.IsMiddleButtonPressed)
        {
            _panning = true;
            _panOriginX = p.X;
            _panStart = View.Start;
            e.Pointer.Capture(this);
            return;
        }
        // Three zones share one width: the ruler band above the rows is the scrub
        // track, so left-dragging it sweeps the playhead rather than starting a marquee.
        if (p.Y < RulerHeight)
        {
            _scrubbing = true;
            e.Pointer.Capture(this);
            SeekRequested?.Invoke(XToTime(p.X));
            return;
        }
        var (ch, key) = HitKeyframe(p);
        // A click in a row selects that channel even when it misses every key.
        if (ch is not null) SelectedChannel = ch;

        if (key is null)
        {
            SelectedKeyframe = null;
            KeyframeSelected?.Invoke(null);
            InvalidateVisual();
            return;
        }

        if (props.IsRightButtonPressed)
        {
            // A right-click deletes the key at once and starts no drag.
            DeleteKeyframe(ch!, key);
            return;
        }
        SelectedKeyframe = key;
        // The snapshot is taken before the drag changes t, so undo returns the key to where it was
        // grabbed.
        SnapshotRequested?.Invoke();        // one undo step per diamond drag
        _dragKey = key;
        _dragChannel = ch;
        e.Pointer.Capture(this);
        KeyframeSelected?.Invoke(key);
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        if (_panning)
        {
            // Turns the pixel offset into time: dragging 100px right on a 500px track over a 10 s
            // span moves the start 2 s earlier.
            View.ScrollTo(_panStart - (p.X - _panOriginX) / TrackWidth * View.Span);
            return;
        }
        if (_scrubbing) { SeekRequested?.Invoke(XToTime(p.X)); return; }
        if (_dragKey is null) return;
        // The key's time is not clamped or snapped, and the row's key order is left as the drag
        // leaves it.
        _dragKey.t = XToTime(p.X);
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Edited fires only when a key was being dragged, not after a scrub or pan.
        bool moved = _dragKey is not null;
        _dragKey = null;
        _dragChannel = null;
        _scrubbing = false;
        _panning = false;
        e.Pointer.Capture(null);
        if (moved) Edited?.Invoke();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // A scroll up zooms in by 0.8x around the time under the cursor, and a scroll down zooms
        // out by 1.25x.
        View.ZoomAt(XToTime(e.GetPosition(this).X), e.Delta.Y > 0 ? 0.8 : 1.25);
        e.Handled = true;
    }

    /// <summary>Delete removes the selected diamond.</summary>
    public void DeleteSelectedKeyframe()
    {
        if (SelectedKeyframe is null || SelectedChannel is null) return;
        DeleteKeyframe(SelectedChannel, SelectedKeyframe);
    }

    void DeleteKeyframe(string path, Keyframe key)
    {
        // A delete is an edit like a drag, so it gets the same undo step.
        SnapshotRequested?.Invoke();
        if (_sheet is null || !_sheet.Channels.TryGetValue(path, out var ch)) return;
        ch.Keyframes.Remove(key);
        // A channel with no keys left is removed, which also removes its row.
        if (ch.Keyframes.Count == 0) _sheet.Channels.Remove(path);
        SelectedKeyframe = null;
        KeyframeSelected?.Invoke(null);
        InvalidateVisual();
        Edited?.Invoke();
    }
}
