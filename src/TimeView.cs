using System;

namespace IFSRenderer.AvaloniaShell;

/// <summary>
/// The visible time window [Start, Start+Span] shared by the timeline ruler, the waveform
/// tracks and the spectrogram, with the mapping of time to x.
///
/// The track spans from LeftPad to (width - RightPad): a small inset before t = 0 and a
/// slightly larger inset after the end.
/// </summary>
internal sealed class TimeView
{
    public const double LeftPad = 8;
    public const double RightPad = 14;
    /// <summary>
    /// This sets the deepest zoom to 1/400 of the length, so a 10 s length can show at most 0.025 s
    /// across the track.
    /// </summary>
    private const double MinSpanFraction = 0.0025;

    private double _length = 10.0;
    private double _span = 10.0;
    private double _start;

    public event Action? Changed;

    public double Start => _start;
    public double Span => _span;
    public double End => _start + _span;

    /// <summary>
    /// The tolerance absorbs floating-point drift from repeated zooming, so a span that only nearly
    /// equals the length still counts as fully zoomed out.
    /// </summary>
    public bool IsFullyZoomedOut => _span >= _length - 1e-9;

    public double Length
    {
        get => _length;
        set
        {
            // The floor keeps the length positive, so the zero-length and negative cases never
            // reach the span clamps or the division in TimeToX.
            var len = Math.Max(value, 0.001);
            if (Math.Abs(len - _length) < 1e-9)
                return;
            _length = len;
            Clamp();
            Changed?.Invoke();
        }
    }

    /// <summary>Pixel width of the track itself, excluding both paddings.</summary>
    public static double TrackWidth(double width) => Math.Max(width - LeftPad - RightPad, 1.0);

    /// <summary>
    /// The inverse of XToTime, but it is not clamped, so times outside the window map to x outside
    /// the track.
    /// </summary>
    public double TimeToX(double t, double width) =>
        LeftPad + (t - _start) / _span * TrackWidth(width);

    /// <summary>
    /// Clamping to [0, Length] means pointer positions in the paddings or beyond the edges still
    /// give a valid time.
    /// </summary>
    public double XToTime(double x, double width) =>
        Math.Clamp(_start + (x - LeftPad) / TrackWidth(width) * _span, 0.0, _length);

    public void Reset()
    {
        _start = 0.0;
        _span = _length;
        Changed?.Invoke();
    }

    public void ZoomAt(double anchor, double factor)
    {
        // The anchor's fraction across the window is kept fixed. For example, with start 2, span 4
        // and anchor 3 (fraction 0.25), a factor of 0.5 gives span 2 and start 2.5, so time 3
        // stays under the pointer.
        var newSpan = Math.Clamp(_span * factor, _length * MinSpanFraction, _length);
        if (Math.Abs(newSpan - _span) < 1e-12)
            return;
        var frac = _span <= 0.0 ? 0.5 : (anchor - _start) / _span;
        _start = anchor - frac * newSpan;
        _span = newSpan;
        Clamp();
        Changed?.Invoke();
    }

    public void PanBy(double seconds)
    {
        if (seconds == 0.0)
            return;
        _start += seconds;
        Clamp();
        Changed?.Invoke();
    }

    /// <summary>Jump the view to a scrollbar position without changing the span.</summary>
    public void ScrollTo(double start)
    {
        // The upper bound keeps End at or below Length. If the span equals the length, the only
        // allowed start is 0.
        var s = Math.Clamp(start, 0.0, Math.Max(_length - _span, 0.0));
        if (Math.Abs(s - _start) < 1e-12)
            return;
        _start = s;
        Changed?.Invoke();
    }

    /// <summary>Scroll minimally so the given time is inside the view.</summary>
    public void EnsureVisible(double t)
    {
        if (t < _start)
            ScrollTo(t);
        else if (t > End)
            ScrollTo(t - _span);
    }

    private void Clamp()
    {
        // The span is clamped first because the start's upper bound depends on the final span.
        _span = Math.Clamp(_span, _length * MinSpanFraction, _length);
        _start = Math.Clamp(_start, 0.0, Math.Max(_length - _span, 0.0));
    }
}
