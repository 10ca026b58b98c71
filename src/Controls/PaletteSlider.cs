using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using IFSEngine.Model;

namespace IFSRenderer.AvaloniaShell.Controls;

/// <summary>
/// The palette scrub strip: the palette drawn as a gradient with a round thumb at the
/// current color index. Dragging moves the thumb; a click snaps to the position.
/// </summary>
public sealed class PaletteSlider : Control
{
    private const double ThumbSize = 30;
    private const double StrokeNormal = 2;
    private const double StrokeHover = 3;
    /// <summary>
    /// The palette is approximated by this many evenly spaced gradient stops, rebuilt on every
    /// render. More stops follow sharp palette changes more closely but cost more per frame.
    /// </summary>
    private const int Stops = 96;

    public static readonly StyledProperty<double> ColorIndexProperty =
        AvaloniaProperty.Register<PaletteSlider, double>(nameof(ColorIndex), 0.0,
            defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<ColorPalette?> PaletteProperty =
        AvaloniaProperty.Register<PaletteSlider, ColorPalette?>(nameof(Palette));

    private bool _dragging;
    private bool _hover;

    static PaletteSlider()
    {
        // Either property changing redraws the strip and thumb. Hover and drag state are not
        // styled properties, so those handlers call InvalidateVisual themselves.
        AffectsRender<PaletteSlider>(ColorIndexProperty, PaletteProperty);
    }

    public PaletteSlider()
    {
        Height = 34;
        Cursor = new Cursor(StandardCursorType.SizeWestEast);
    }

    public double ColorIndex
    {
        get => GetValue(ColorIndexProperty);
        set => SetValue(ColorIndexProperty, value);
    }

    public ColorPalette? Palette
    {
        get => GetValue(PaletteProperty);
        set => SetValue(PaletteProperty, value);
    }

    /// <summary>Fires during drag and on click: the new draw color index in [0,1].</summary>
    public event Action<double>? ColorIndexChanged;

    /// <summary>Fires when a drag begins (mouse-down on the strip).</summary>
    public event Action? DragStarted;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only the left button starts a drag; other buttons fall through unhandled.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        _dragging = true;
        // DragStarted is raised before the first value is applied, so listeners see the color from
        // before the click.
        DragStarted?.Invoke();
        // Capturing the pointer keeps move and release events arriving here even when the pointer
        // leaves the control, so a drag can continue past the edges.
        e.Pointer.Capture(this);
        Apply(e.GetPosition(this).X);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_dragging)
            return;
        Apply(e.GetPosition(this).X);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_dragging)
            return;
        _dragging = false;
        // Releasing capture lets other controls receive pointer events again.
        e.Pointer.Capture(null);
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        _hover = true;
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _hover = false;
        InvalidateVisual();
    }

    private void Apply(double x)
    {
        // The thumb's centre travels from half a thumb in from the left edge to half a thumb in
        // from the right. The minimum of 1 stops a division by zero or a negative width on very
        // narrow controls.
        var w = Math.Max(Bounds.Width - ThumbSize, 1.0);
        // For example, in a 230 px wide control, x = 115 gives (115 - 15) / 200 = 0.5.
        var t = Math.Clamp((x - ThumbSize * 0.5) / w, 0.0, 1.0);
        // ColorIndex is set before the event fires, so handlers reading the property see the new
        // value.
        ColorIndex = t;
        ColorIndexChanged?.Invoke(t);
        InvalidateVisual();
    }

    private Color Sample(double t)
    {
        // Channels are floats expected in [0,1]; clamping after scaling stops out-of-range values
        // from wrapping when cast to byte.
        static byte Channel(float v) => (byte)Math.Clamp(v * 255f, 0f, 255f);
        var palette = Palette;
        // A missing or empty palette draws as gray instead of calling SampleGradient.
        if (palette is null || palette.KeyColors.Count == 0)
            return Colors.Gray;
        var sample = palette.SampleGradient(Math.Clamp(t, 0.0, 1.0));
        return Color.FromRgb(Channel(sample.X), Channel(sample.Y), Channel(sample.Z));
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
            return;

        // The strip: palette stops left to right, inset vertically, slightly rounded.
        var gradient = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.0, 0.5, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1.0, 0.5, RelativeUnit.Relative)
        };
        for (var i = 0; i < Stops; i++)
        {
            // Stops run from 0 to 1 inclusive, so the first and last palette colors sit exactly at
            // the strip's ends.
            var t = i / (double)(Stops - 1);
            gradient.GradientStops.Add(new GradientStop(Sample(t), t));
        }
        // The strip is inset 4 px above and below but never shorter than 6 px. A control height of
        // 34 gives a 26 px strip.
        var stripHeight = Math.Max(Bounds.Height - 8.0, 6.0);
        var strip = new Rect(0, (Bounds.Height - stripHeight) / 2.0, Bounds.Width, stripHeight);
        context.DrawRectangle(gradient, null, strip, 3.0, 3.0);

        // The thumb: the sampled color with a 2px dark border (3px on hover or drag),
        // kept fully inside the strip's width.
        var travel = Math.Max(Bounds.Width - ThumbSize, 1.0);
        // Half a thumb in from the left, which matches the inverse mapping in Apply, so a click
        // lands the thumb's centre under the pointer.
        var centre = ThumbSize / 2.0 + Math.Clamp(ColorIndex, 0.0, 1.0) * travel;
        var thumb = new Rect(centre - ThumbSize / 2.0, (Bounds.Height - ThumbSize) / 2.0,
            ThumbSize, ThumbSize);
        var stroke = _hover || _dragging ? StrokeHover : StrokeNormal;
        context.DrawRectangle(
            new SolidColorBrush(Sample(ColorIndex)),
            new Pen(Brushes.Black, stroke),
            thumb,
            2.0, 2.0);
    }
}
