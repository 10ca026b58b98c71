using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

using IFSEngine.Animation;

namespace IFSRenderer.AvaloniaShell;

/// <summary>
/// One named channel plotted over time: the traditional single-property
/// curve, every keyframe a draggable point carrying its two Bézier handles.
/// Dragging a point edits the <b>selected</b> keyframe.
/// <para>
/// Layout: time left to right sharing the dope sheet's extent (so the two stay
/// lined up in the splitter's Curves mode), value bottom to top, fitted to the
/// channel's own range — keyframe values and a sampled curve — so a slow fade
/// and a fast shake both read at full height, with a little headroom and a
/// value gridline every handful. The fit holds fixed while points are dragged:
/// refitting mid-drag is how a curve eats its own tail.
/// </para>
/// The x axis is a <see cref="TimeView"/> shared with the dope sheet: the wheel
/// zooms around the cursor via <c>ZoomAt</c>, middle-drag pans via
/// <c>ScrollTo</c>. The y axis stays the value axis, with its own Ctrl+wheel
/// zoom and middle-drag pan.
/// </summary>
internal sealed class CurveCanvas : Control
{
    private static readonly IBrush Bg = new SolidColorBrush(Color.Parse("#2b2b2b"));
    private static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#aaaaaa"));
    private static readonly IPen GridPen = new Pen(new SolidColorBrush(Color.Parse("#3d3d3d")), 1);
    private static readonly IPen ZeroPen = new Pen(new SolidColorBrush(Color.Parse("#5a5a5a")), 1);
    private static readonly IPen CurvePen = new Pen(Brushes.White, 1.5);
    private static readonly IPen ActiveSegmentPen = new Pen(new SolidColorBrush(Color.Parse("#ffb74d")), 2.5);
    private static readonly IBrush KeyFill = new SolidColorBrush(Color.Parse("#B0B0B0"));
    private static readonly IBrush KeyFillSelected = new SolidColorBrush(Colors.DarkOrange);
    private static readonly IPen KeyStroke = new Pen(new SolidColorBrush(Color.Parse("#1b1b1b")), 1);
    private static readonly IPen HandlePen = new Pen(new SolidColorBrush(Color.Parse("#ffb74d")), 1);
    private static readonly IBrush HandleFill = new SolidColorBrush(Color.Parse("#ffb74d"));
    private static readonly IBrush HandleFillDerived = new SolidColorBrush(Color.Parse("#7a6a4a"));
    private static readonly IPen PlayheadPen = new Pen(Brushes.White, 1.5);
    private static readonly IPen PlayheadHaloPen = new Pen(new SolidColorBrush(Color.Parse("#88000000")), 4);

    private const double VerticalPad = 14;
    private const double KeyRadius = 4.5;
    private const double HitSlack = 4;
    private const double HandleRadius = 3.5;
    private const double MinValueSpan = 0.001;
    private const int MaxSamples = 600;
    private const double PlayheadGrab = 4;

    private Dopesheet? _sheet;
    private string? _channelPath;
    private Keyframe? _dragKey;
    private Keyframe? _handleKey;
    private bool _draggingLeftHandle;
    private Point _dragOrigin;
    private bool _dragAxisLocked;
    private bool _dragLockToValue;
    private bool _scrubbing;
    private bool _panning;
    private double _panOriginY;
    private double _panOriginX;
    private double _panMin;
    private double _panMax;
    private double _panTimeStart;

    /// <summary>The keyframe whose handles are shown and which dragging edits.
    /// Nulling it ends both.</summary>
    public Keyframe? SelectedKeyframe { get; private set; }

    /// <summary>where the live clock is, so the curve can show the path under it.</summary>
    public double CurrentTime { get; set; }

    /// <summary>A point was clicked — select its keyframe.</summary>
    public event Action<Keyframe?>? KeyframeSelected;

    /// <summary>A drag finished; persist and re-bake.</summary>
    public event Action? Edited;
    public event Action<double>? SeekRequested;
    public Action? SnapshotRequested { get; set; }

    /// <summary>Ctrl-dragging a key snaps its time to whole frames at this rate,
    /// so it lands on one the viewport can actually show.</summary>
    public int SnapFps { get; set; } = 30;

    public CurveCanvas()
    {
        ClipToBounds = true;
        Focusable = true;
        _view.Changed += InvalidateVisual;
    }

    public void SetDopesheet(Dopesheet sheet)
    {
        _sheet = sheet;
        SelectedKeyframe = null;
        _autoFit = true;
        InvalidateVisual();
    }

    public void SetChannel(string? path)
    {
        // Only a real change of channel clears the selection and refits; setting the same path
        // again keeps the view.
        if (_channelPath == path)
        {
            return;
        }

        _channelPath = path;
        SelectedKeyframe = null;
        _autoFit = true;
        InvalidateVisual();
    }

    /// <summary>Take the selection from outside (the list panel, the splitter) —
    /// so the handles and the dragging follow the keyframe being edited rather
    /// than a canvas click.</summary>
    public void SyncSelection(Keyframe? key)
    {
        SelectedKeyframe = key;
        InvalidateVisual();
    }

    /// <summary>Re-fit the value range to the channel on the next draw.</summary>
    public void FitToChannel()
    {
        _autoFit = true;
        InvalidateVisual();
    }

    // The value range on screen. _autoFit stays true until the user pans or
    // zooms the value axis, then the range holds until asked again.
    private double _viewMin = -1;
    private double _viewMax = 1;
    private bool _autoFit = true;

    internal void ApplyAutoFit()
    {
        // Never refit while a key or a handle is being dragged: the mapping would move under the
        // pointer, and the point would chase its own new position.
        if (!_autoFit || _dragKey != null || _handleKey != null)
        {
            return;
        }

        var channel = Current;
        if (channel is not null)
        {
            (_viewMin, _viewMax) = FitRange(channel, Length);
        }
    }

    private Channel? Current
    {
        get
        {
            if (_sheet is null || _channelPath is null ||
                !_sheet.Channels.TryGetValue(_channelPath, out var channel) || channel.Keyframes.Count == 0)
            {
                return null;
            }
            return channel;
        }
    }

    /// <summary>
    /// A missing sheet falls back to 10 s; the floor keeps the time range from being zero or
    /// negative.
    /// </summary>
    private double Length => Math.Max(_sheet?.Length.TotalSeconds ?? 10.0, MinValueSpan);

    /// <summary>Height the value axis maps onto — the canvas height minus the
    /// top and bottom pads.</summary>
    private double PlotHeight => Math.Max(Bounds.Height - 2 * VerticalPad, 1);

    /// <summary>
    /// Floor of MinValueSpan so a view collapsed by zooming never maps every value onto one row.
    /// </summary>
    private double Span => Math.Max(_viewMax - _viewMin, MinValueSpan);

    // The time axis comes from the shared view, so both panes read the same.
    internal double TimeToX(double t) => View.TimeToX(t, Bounds.Width);
    internal double XToTime(double x) => View.XToTime(x, Bounds.Width);

    /// <summary>
    /// The shared horizontal view the splitter hands down. Assigning swaps the
    /// reference and redraws, so the curve re-hit-tests against the new mapping.
    /// </summary>
    public TimeView View
    {
        get => _view;
        set
        {
            // Null is ignored, so View is never null. Unsubscribing the old view stops it
            // redrawing this control.
            if (ReferenceEquals(_view, value) || value == null) return;
            if (_view != null) _view.Changed -= InvalidateVisual;
            _view = value;
            _view.Changed += InvalidateVisual;
            InvalidateVisual();
        }
    }
    private TimeView _view = new();

    /// <summary>
    /// Value grows upward: _viewMax sits at y = VerticalPad, _viewMin at VerticalPad + PlotHeight.
    /// Example: view −1..1, height 128 (plot 100), value 0 lands at y = 14 + 1/2·100 = 64.
    /// </summary>
    internal double ValueToY(double v) => VerticalPad + (_viewMax - v) / Span * PlotHeight;
    internal double YToValue(double y) => _viewMax - (y - VerticalPad) / PlotHeight * Span;

    internal static List<(double T, double Value)> Sample(Channel channel, double length, int count)
        => Sample(channel, 0, length, count);

    internal static List<(double T, double Value)> Sample(Channel? channel, double from, double to, int count)
    {
        var samples = new List<(double, double)>(count);
        if (channel == null || channel.Keyframes.Count == 0)
        {
            return samples;
        }

        for (var i = 0; i < count; i++)
        {
            // Evenly spaced and inclusive at both ends; count 1 gives just `from`, since the
            // divisor is held at 1.
            var t = from + (to - from) * i / Math.Max(count - 1, 1);
            samples.Add((t, channel.EvaluateAt(t)));
        }
        return samples;
    }

    /// <summary>
    /// The channel's own value range over its whole length — the sampled curve
    /// (so interior swing counts) and the key values (so an edge sitting on its
    /// final value is still inside), padded so neither kisses the canvas edge.
    /// A flat channel gets a minimum padded span rather than a zero one that
    /// would divide by zero.
    /// </summary>
    internal static (double Min, double Max) FitRange(Channel channel, double length)
    {
        // The same fallback view the canvas starts with, so an empty channel still has a usable
        // mapping.
        if (channel == null || channel.Keyframes.Count == 0)
        {
            return (-1, 1);
        }

        var min = double.MaxValue;
        var max = double.MinValue;
        void Include(double v)
        {
            // Non-finite samples are skipped so one bad evaluation can't stretch the range to
            // infinity.
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                return;
            }

            min = Math.Min(min, v);
            max = Math.Max(max, v);
        }

        foreach (var sample in Sample(channel, length, 128))
        {
            Include(sample.Value);
        }
        foreach (var key in channel.Keyframes)
        {
            Include(key.Value);
        }

        // Nothing finite was seen (min still MaxValue), so fall back rather than return an
        // inverted range.
        if (min > max)
        {
            return (-1, 1);
        }

        // 15% headroom each side, at least 0.05. Values 2..4 give pad 0.3 and view 1.7..4.3; a
        // flat channel at 3 gives 2.95..3.05.
        var pad = Math.Max((max - min) * 0.15, 0.05);
        return (min - pad, max + pad);
    }

    public override void Render(DrawingContext ctx)
    {
        ctx.FillRectangle(Bg, new Rect(Bounds.Size));
        var channel = Current;
        if (channel == null)
        {
            var hint = new FormattedText(
                _sheet == null || _sheet.Channels.Count == 0
                    ? "No channels yet — key a value with its ◇ to start one."
                    : "Select a channel to plot it.",
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 12, Muted);
            ctx.DrawText(hint, new Point(12, VerticalPad));
            return;
        }

        // Fit before anything reads the mapping, so the grid, the curve and the
        // handles all place by the fitted range rather than a stale one.
        ApplyAutoFit();

        DrawValueGrid(ctx);
        DrawCurve(ctx, channel);
        DrawHandles(ctx, channel);
        DrawKeyframes(ctx, channel);

        var playheadX = TimeToX(CurrentTime);
        ctx.DrawLine(PlayheadHaloPen, new Point(playheadX, 0), new Point(playheadX, Bounds.Height));
        ctx.DrawLine(PlayheadPen, new Point(playheadX, 0), new Point(playheadX, Bounds.Height));

        var label = new FormattedText(
            $"{channel.Name}  =  {channel.EvaluateAt(CurrentTime):0.####}",
            CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 11, Muted);
        ctx.DrawText(label, new Point(12, 2));
    }

    private void DrawValueGrid(DrawingContext ctx)
    {
        // Label the fitted range rather than a fixed unit ladder, so the axis
        // tells the truth for a channel that never leaves 1–3.
        var step = NiceStep(Span / 5);
        // First gridline is the lowest whole multiple of step inside the view. Span 2.6 gives raw
        // 0.52, step 1, so view 1.7..4.3 draws lines at 2, 3, 4.
        var start = Math.Ceiling(_viewMin / step) * step;
        for (var value = start; value <= _viewMax; value += step)
        {
            var y = ValueToY(value);
            // Counts as zero within a tiny fraction of a step, because repeated `value += step`
            // builds up rounding error and rarely lands exactly on 0.
            ctx.DrawLine(Math.Abs(value) < step * MinValueSpan ? ZeroPen : GridPen,
                new Point(0, y), new Point(Bounds.Width, y));
            var label = new FormattedText(value.ToString("0.###", CultureInfo.CurrentCulture),
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 10, Muted);
            ctx.DrawText(label, new Point(2, y - label.Height - 1));
        }
    }

    /// <summary>A gridline step near <paramref name="raw"/> that reads cleanly:
    /// its magnitude rounded up to 1, 2, 5 or 10.</summary>
    internal static double NiceStep(double raw)
    {
        if (raw <= 0 || double.IsNaN(raw) || double.IsInfinity(raw))
        {
            return 1;
        }

        // Splits raw into a power of ten and a mantissa in [1,10). Example: raw 0.34 → exponent
        // 0.1, scaled 3.4, nice 5, step 0.5.
        var exponent = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var scaled = raw / exponent;
        var nice = scaled <= 1 ? 1 : scaled <= 2 ? 2 : scaled <= 5 ? 5 : 10;
        return nice * exponent;
    }

    private void DrawCurve(DrawingContext ctx, Channel channel)
    {
        // One straight line per screen column — already smoother than the pixels.
        var count = (int)Math.Clamp(TimeView.TrackWidth(Bounds.Width), 2, MaxSamples);
        var samples = Sample(channel, View.Start, View.End, count);
        if (samples.Count < 2)
        {
            return;
        }

        var geometry = new StreamGeometry();
        using (var gCtx = geometry.Open())
        {
            gCtx.BeginFigure(new Point(TimeToX(samples[0].T), ValueToY(samples[0].Value)), false);
            for (var i = 1; i < samples.Count; i++)
            {
                gCtx.LineTo(new Point(TimeToX(samples[i].T), ValueToY(samples[i].Value)));
            }
            gCtx.EndFigure(false);
        }
        ctx.DrawGeometry(null, CurvePen, geometry);

        DrawActiveSegment(ctx, channel, samples);
    }

    /// <summary>
    /// Colours the one stretch of the channel the *selected* keyframe governs —
    /// from it to the next key — so "I'm editing that segment" needs no guessing.
    /// Its own subpath over the same sampled line, so it follows the curve
    /// exactly; none when there's no next key to bound it.
    /// </summary>
    private void DrawActiveSegment(DrawingContext ctx, Channel channel, List<(double T, double Value)> samples)
    {
        if (SelectedKeyframe is null)
        {
            return;
        }

        // Sorted by time because the segment runs to the next key in time, whatever order the list
        // is stored in.
        var keys = channel.Keyframes.OrderBy(k => k.t).ToList();
        var index = keys.IndexOf(SelectedKeyframe);
        // The last key (or a selection not in this channel) has no following key, so no segment is
        // drawn.
        if (index < 0 || index >= keys.Count - 1)
        {
            return;
        }

        var from = keys[index].t;
        var to = keys[index + 1].t;
        // Only the samples inside the visible window count, so a segment that is partly or fully
        // off screen draws only its visible part, or nothing.
        var segment = samples.Where(s => s.T >= from && s.T <= to).ToList();
        if (segment.Count < 2)
        {
            return;
        }

        var geometry = new StreamGeometry();
        using (var gCtx = geometry.Open())
        {
            gCtx.BeginFigure(new Point(TimeToX(segment[0].T), ValueToY(segment[0].Value)), false);
            for (var i = 1; i < segment.Count; i++)
            {
                gCtx.LineTo(new Point(TimeToX(segment[i].T), ValueToY(segment[i].Value)));
            }
            gCtx.EndFigure(false);
        }
        ctx.DrawGeometry(null, ActiveSegmentPen, geometry);
    }

    /// <summary>
    /// The selected keyframe's own bezier controls, as a guide line out to a
    /// dot: solid for a handle placed by hand, dimmed for a derived one.
    /// </summary>
    private void DrawHandles(DrawingContext ctx, Channel channel)
    {
        if (SelectedKeyframe is null || SelectedKeyframe.Type != KeyframeType.Bezier)
        {
            return;
        }

        var (left, right) = channel.ResolveHandles(SelectedKeyframe);
        var centre = new Point(TimeToX(SelectedKeyframe.t), ValueToY(SelectedKeyframe.Value));

        void Draw(Handle h, HandleType type)
        {
            var p = new Point(TimeToX(h.T), ValueToY(h.Value));
            ctx.DrawLine(HandlePen, centre, p);
            // Free and LockedAngle mean a hand-placed handle; other types are shown as derived.
            var endpoint = type is HandleType.Free or HandleType.LockedAngle;
            ctx.DrawEllipse(endpoint ? HandleFill : HandleFillDerived, HandlePen, p, HandleRadius, HandleRadius);
        }

        Draw(left, SelectedKeyframe.LeftHandleType);
        Draw(right, SelectedKeyframe.RightHandleType);
    }

    private void DrawKeyframes(DrawingContext ctx, Channel channel)
    {
        foreach (var key in channel.Keyframes)
        {
            var point = new Point(TimeToX(key.t), ValueToY(key.Value));
            var selected = ReferenceEquals(key, SelectedKeyframe);
            ctx.DrawEllipse(selected ? KeyFillSelected : KeyFill, KeyStroke,
                point, selected ? 5.5 : KeyRadius, selected ? 5.5 : KeyRadius);
        }
    }

    private Keyframe? HitKeyframe(Point p)
    {
        var channel = Current;
        if (channel is null)
        {
            return null;
        }

        var best = double.MaxValue;
        Keyframe? bestKey = null;
        foreach (var key in channel.Keyframes)
        {
            var dx = TimeToX(key.t) - p.X;
            var dy = ValueToY(key.Value) - p.Y;
            var dist = Math.Sqrt(dx * dx + dy * dy);
            // Nearest key within the grab radius wins, so overlapping keys still pick the one the
            // pointer is closest to.
            if (dist <= KeyRadius + HitSlack && dist < best)
            {
                best = dist;
                bestKey = key;
            }
        }
        return bestKey;
    }

    /// <summary>
    /// Which of the selected keyframe's two handles is under the pointer, and on
    /// its left or right. Resolved handles, so the right one reads even before
    /// it's been touched (it still sits where the mirror put it).
    /// </summary>
    private bool HitHandle(Point p, out bool leftSide)
    {
        double Distance(Handle handle)
        {
            var dx = TimeToX(handle.T) - p.X;
            var dy = ValueToY(handle.Value) - p.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        leftSide = false;
        var channel = Current;
        if (channel is null || SelectedKeyframe is null || SelectedKeyframe.Type != KeyframeType.Bezier)
        {
            return false;
        }

        var (left, right) = channel.ResolveHandles(SelectedKeyframe);
        var dl = Distance(left);
        var dr = Distance(right);
        var grab = HandleRadius + HitSlack;
        if (dl > grab && dr > grab)
        {
            return false;
        }
        // When both handles are in reach (short handles), the nearer one wins; ties go left.
        leftSide = dl <= dr;
        return true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        var p = e.GetPosition(this);
        var props = e.GetCurrentPoint(this).Properties;
        if (props.IsMiddleButtonPressed)
        {
            // Pan: vertical moves the value range, horizontal the shared time
            // window — the same expectation as the dope sheet's middle-drag.
            _panning = true;
            _panOriginY = p.Y;
            _panOriginX = p.X;
            _panMin = _viewMin;
            _panMax = _viewMax;
            _panTimeStart = View.Start;
            // Panning the value axis turns auto-fit off, or the next draw would snap the range
            // back.
            _autoFit = false;
            e.Pointer.Capture(this);
            return;
        }

        // Right-click skips the handle test so it always reaches the keyframe underneath for
        // deletion.
        if (!props.IsRightButtonPressed && HitHandle(p, out var leftSide))
        {
            // A handle owns its press — otherwise it could only be reached by
            // missing the keyframe itself, and would be unreliable to grab.
            SnapshotRequested?.Invoke();
            // The snapshot is taken before anything changes, so one undo step restores the whole
            // drag.
            _handleKey = SelectedKeyframe;
            _draggingLeftHandle = leftSide;
            e.Pointer.Capture(this);
            return;
        }

        var hit = HitKeyframe(p);
        // The playhead is grabbed only when no key is under the pointer, so a key sitting on the
        // playhead stays draggable.
        if (hit is null && Math.Abs(TimeToX(CurrentTime) - p.X) <= PlayheadGrab)
        {
            _scrubbing = true;
            e.Pointer.Capture(this);
            SeekRequested?.Invoke(XToTime(p.X));
            return;
        }

        if (hit is null)
        {
            // Double-clicking empty canvas adds a key there.
            if (e.ClickCount >= 2)
            {
                InsertKeyframeAt(XToTime(p.X));
                return;
            }

            SelectedKeyframe = null;
            KeyframeSelected?.Invoke(null);
            InvalidateVisual();
            return;
        }

        if (props.IsRightButtonPressed)
        {
            DeleteKeyframe(hit);
            return;
        }

        // Capture keeps move and release events coming to this control when the drag leaves its
        // bounds.
        BeginDrag(hit, p);
        e.Pointer.Capture(this);
    }

    /// <summary>Mouse-down on a point: select it and arm the drag.</summary>
    internal void BeginDrag(Keyframe key, Point origin)
    {
        SelectedKeyframe = key;
        // Snapshot before any movement; DragTo changes the key in place.
        SnapshotRequested?.Invoke();
        _dragKey = key;
        _dragOrigin = origin;
        _dragAxisLocked = false;
        KeyframeSelected?.Invoke(key);
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        if (_panning)
        {
            // Grab-and-drag: whatever is under the pointer follows it.
            var delta = (p.Y - _panOriginY) / PlotHeight * (_panMax - _panMin);
            _viewMin = _panMin + delta;
            _viewMax = _panMax + delta;
            // Time moves the opposite way to the pointer: dragging right by a full track width
            // scrolls back one View.Span.
            View.ScrollTo(_panTimeStart - (p.X - _panOriginX) / TimeView.TrackWidth(Bounds.Width) * View.Span);
            InvalidateVisual();
            return;
        }

        if (_scrubbing)
        {
            SeekRequested?.Invoke(XToTime(p.X));
            return;
        }

        if (_handleKey != null)
        {
            DragHandleTo(p);
            return;
        }

        if (_dragKey == null)
        {
            return;
        }

        DragTo(p, e.KeyModifiers);
    }

    /// <summary>Move the dragged point — and carry its handles with it, so the
    /// handles keep their relative shape rather than snapping to old offsets.
    /// Shift locks in whichever axis the motion leans toward first.</summary>
    internal void DragTo(Point p, KeyModifiers modifiers)
    {
        if (_dragKey == null)
        {
            return;
        }

        var oldTime = _dragKey.t;
        var oldValue = _dragKey.Value;

        // The first real motion decides a Shift-drag's axis: either up or
        // along, held until Shift is let go.
        if (modifiers.HasFlag(KeyModifiers.Shift) && !_dragAxisLocked)
        {
            var dx = Math.Abs(p.X - _dragOrigin.X);
            var dy = Math.Abs(p.Y - _dragOrigin.Y);
            // A 2-pixel dead zone, so jitter at press time doesn't choose the axis.
            if (dx > 2 || dy > 2)
            {
                _dragLockToValue = dy >= dx;
                _dragAxisLocked = true;
            }
        }
        if (!modifiers.HasFlag(KeyModifiers.Shift))
        {
            _dragAxisLocked = false;
        }

        if (!_dragAxisLocked || !_dragLockToValue)
        {
            var time = XToTime(p.X);
            // Ctrl snaps the *time* to whole frames, not the value.
            if (modifiers.HasFlag(KeyModifiers.Control))
            {
                var frame = 1.0 / Math.Max(SnapFps, 1);
                // Example at 30 fps: 1.234 s rounds to frame 37, 1.2333 s, clamped to 0..Length.
                time = Math.Clamp(Math.Round(time / frame) * frame, 0, Length);
            }
            _dragKey.t = time;
        }
        if (!_dragAxisLocked || _dragLockToValue)
        {
            _dragKey.Value = YToValue(p.Y);
        }

        // Handles move by the same time and value offset as the key, so their shape relative to it
        // is kept.
        _dragKey.LeftHandleT += _dragKey.t - oldTime;
        _dragKey.LeftHandleValue += _dragKey.Value - oldValue;
        _dragKey.RightHandleT += _dragKey.t - oldTime;
        _dragKey.RightHandleValue += _dragKey.Value - oldValue;
        InvalidateVisual();
    }

    /// <summary>
    /// Move one handle. A dragged handle becomes free unless it was locked; a
    /// locked one swings the other arm round to stay opposite it.
    /// </summary>
    internal void DragHandleTo(Point p)
    {
        HandleType Positioned(HandleType type) => type == HandleType.LockedAngle
            ? HandleType.LockedAngle
            : HandleType.Free;

        if (_handleKey == null)
        {
            return;
        }

        var time = XToTime(p.X);
        var value = YToValue(p.Y);
        if (_draggingLeftHandle)
        {
            // A left handle can't pass to the right of its key, nor a right handle to the left;
            // the time is clamped to the key's time.
            time = Math.Min(time, _handleKey.t);
            _handleKey.LeftHandleT = time;
            _handleKey.LeftHandleValue = value;
            _handleKey.LeftHandleType = Positioned(_handleKey.LeftHandleType);
            if (_handleKey.LeftHandleType == HandleType.LockedAngle)
            {
                Align(fromLeft: true);
            }
        }
        else
        {
            time = Math.Max(time, _handleKey.t);
            _handleKey.RightHandleT = time;
            _handleKey.RightHandleValue = value;
            _handleKey.RightHandleType = Positioned(_handleKey.RightHandleType);
            if (_handleKey.RightHandleType == HandleType.LockedAngle)
            {
                Align(fromLeft: false);
            }
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Lock the other arm opposite this one's direction, at 180°, keeping the
    /// other arm's own length.
    /// </summary>
    private void Align(bool fromLeft)
    {
        var dx = (fromLeft ? _handleKey!.LeftHandleT : _handleKey!.RightHandleT) - _handleKey.t;
        var dy = (fromLeft ? _handleKey.LeftHandleValue : _handleKey.RightHandleValue) - _handleKey.Value;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length arm has no direction to mirror, so the other arm is left as it is.
        if (length <= 0)
        {
            return;
        }

        var odx = (fromLeft ? _handleKey.RightHandleT : _handleKey.LeftHandleT) - _handleKey.t;
        var ody = (fromLeft ? _handleKey.RightHandleValue : _handleKey.LeftHandleValue) - _handleKey.Value;
        var otherLength = Math.Sqrt(odx * odx + ody * ody);
        // When the other arm is zero length too, it takes this arm's length so it becomes visible.
        if (otherLength <= 0)
        {
            otherLength = length;
        }

        // Mirror this arm through the key, scaled to the other arm's length.
        var ratio = otherLength / length;
        if (fromLeft)
        {
            _handleKey.RightHandleT = _handleKey.t - dx * ratio;
            _handleKey.RightHandleValue = _handleKey.Value - dy * ratio;
            _handleKey.RightHandleType = HandleType.LockedAngle;
        }
        else
        {
            _handleKey.LeftHandleT = _handleKey.t - dx * ratio;
            _handleKey.LeftHandleValue = _handleKey.Value - dy * ratio;
            _handleKey.LeftHandleType = HandleType.LockedAngle;
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Release ends every mode: at most one drag kind is active, and each End call does nothing
        // when its own drag isn't running.
        _scrubbing = false;
        _panning = false;
        e.Pointer.Capture(null);
        EndHandleDrag();
        EndDrag();
    }

    internal void EndHandleDrag()
    {
        if (_handleKey == null)
        {
            return;
        }

        _handleKey = null;
        InvalidateVisual();
        Edited?.Invoke();
    }

    internal void EndDrag()
    {
        if (_dragKey == null)
        {
            return;
        }

        _dragKey = null;
        InvalidateVisual();
        Edited?.Invoke();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var p = e.GetPosition(this);
        // Ctrl owns the value axis (range resize); the bare wheel zooms time
        // via the shared view.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            var value = YToValue(p.Y);
            // Zoom keeps the value under the pointer fixed: wheel up shrinks the range by 1/1.2,
            // wheel down grows it by 1.2.
            var factor = e.Delta.Y > 0 ? 1 / 1.2 : 1.2;
            _viewMin = value + (_viewMin - value) * factor;
            _viewMax = value + (_viewMax - value) * factor;
            _autoFit = false;
            InvalidateVisual();
        }
        else
        {
            // Time zoom around the cursor time; 0.8 and 1.25 undo each other, so in then out
            // returns to the same span.
            View.ZoomAt(XToTime(p.X), e.Delta.Y > 0 ? 0.8 : 1.25);
        }
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Delete && SelectedKeyframe != null)
        {
            DeleteKeyframe(SelectedKeyframe);
            e.Handled = true;
        }
        else if (e.Key == Key.F)
        {
            FitToChannel();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Add a keyframe at time <paramref name="t"/>, its value read off the
    /// channel's current curve there — so double-clicking between two keyframes
    /// gives you the point that curve is already passing through, wherever it
    /// is, rather than a placeholder you then have to drag into place.
    /// </summary>
    internal void InsertKeyframeAt(double t)
    {
        var channel = Current;
        if (channel is null)
        {
            return;
        }

        SnapshotRequested?.Invoke();
        var value = channel.EvaluateAt(t);

        // An inserted key copies the interpolation mode, easing and elastic
        // parameters of the key before it, so it reads as part of the named
        // sequence rather than as an accidental linear splice.
        var before = channel.Keyframes.Where(k => k.t <= t).MaxBy(k => k.t);

        _sheet!.AddOrUpdateChannel(channel.Name, _channelPath!, TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(t)), value);
        // The new key is found again by time because AddOrUpdateChannel returns nothing here; any
        // key within one frame (1/SnapFps s, e.g. 0.033 s at 30 fps) counts, and the closest wins.
        // If none is that close, added stays null and the selection clears.
        var added = channel.Keyframes.Where(k => Math.Abs(k.t - t) < 1.0 / Math.Max(SnapFps, 1)).MinBy(k => Math.Abs(k.t - t));
        // Skipped when the insert landed on the key before it (AddOrUpdateChannel updated that key
        // rather than adding), so a key never copies its own settings onto itself.
        if (added is not null && before is not null && !ReferenceEquals(added, before))
        {
            added.Type = before.Type;
            added.InterpolationMode = before.InterpolationMode;
            added.EasingDirection = before.EasingDirection;
            added.EasingPower = before.EasingPower;
            added.BackOvershoot = before.BackOvershoot;
            added.ElasticAmplitude = before.ElasticAmplitude;
            added.ElasticPeriod = before.ElasticPeriod;
            // Handles are resolved around the inserted key's own time and
            // value — copying the previous key's handle positions would drag
            // this one's onto whatever that key happened to have.
            var (addedLeft, addedRight) = channel.ResolveHandles(added);
            added.LeftHandleT = addedLeft.T;
            added.LeftHandleValue = addedLeft.Value;
            added.RightHandleT = addedRight.T;
            added.RightHandleValue = addedRight.Value;
            // The handle types are set after the positions are written, so the resolved positions
            // are the starting point and the copied types only govern later edits.
            added.LeftHandleType = before.LeftHandleType;
            added.RightHandleType = before.RightHandleType;
        }

        SelectedKeyframe = added;
        KeyframeSelected?.Invoke(added);
        InvalidateVisual();
        Edited?.Invoke();
    }

    internal void DeleteKeyframe(Keyframe key)
    {
        var channel = Current;
        if (channel is null)
        {
            return;
        }

        SnapshotRequested?.Invoke();
        channel.Keyframes.Remove(key);
        // A channel left with no keys is removed from the sheet; Current then reads null and the
        // hint is drawn.
        if (channel.Keyframes.Count == 0 && _sheet is not null && _channelPath is not null)
        {
            _sheet.Channels.Remove(_channelPath);
        }
        SelectedKeyframe = null;
        KeyframeSelected?.Invoke(null);
        InvalidateVisual();
        Edited?.Invoke();
    }

}
