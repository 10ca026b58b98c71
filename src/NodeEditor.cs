using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using IFSEngine.Model;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell;

/// <summary>
/// Editor for the iterator graph: every iterator is a disc ringed in its own
/// palette colour, and every connection with a positive weight is a curved arrow.
/// The hovered or selected node shows six buttons: drag, flip opacity,
/// flip weight, duplicate, split and connect to self.
/// <br/>
/// <br/>Pointer map:
/// <br/>• left-drag the drag handle – move the node (its position is written back
///   into the iterator's own data);
/// <br/>• left-drag a node onto another – toggle the connection between them;
/// <br/>• right-click an edge – break it;
/// <br/>• left-drag the background to pan, scroll to zoom.
/// <br/>The editor owns no fractal data at all: it reads and writes the
/// <see cref="IFS"/> handed to <see cref="SetFractal"/>.
/// </summary>
public sealed class NodeEditor : Control
{
    private enum NodeAction { Drag, FlipOpacity, FlipWeight, Duplicate, Split, ConnectSelf }

    private readonly record struct NodeButton(
        NodeAction Action, Point Centre, double Radius, string Glyph, double FontSize);

    private static readonly IBrush NodeText = new SolidColorBrush(Color.Parse("#1a1a1a"));
    private static readonly IPen EdgePen = new Pen(Brushes.White, 2);
    private static readonly IPen EdgePenHot = new Pen(Brushes.White, 3);
    private static readonly IPen EdgePenSelected = new Pen(Brushes.White, 3);
    private static readonly IPen LinkPen = new Pen(Brushes.White, 2, DashStyle.Dash);
    private static readonly IBrush BackgroundBrush = new SolidColorBrush(Colors.Gray);
    private static readonly IBrush FabFill = new SolidColorBrush(Color.Parse("#9e9e9e"));
    private static readonly IBrush FabFillHot = new SolidColorBrush(Color.Parse("#c4c4c4"));
    private static readonly IBrush FabGlyph = new SolidColorBrush(Color.Parse("#1a1a1a"));
    private static readonly IBrush FabShadow = new SolidColorBrush(Color.FromArgb(80, 0, 0, 0));
    private static readonly IBrush HandleFill = new SolidColorBrush(Colors.LightGray);

    private static double NodeSize(Iterator it)
        => 100 + System.Math.Clamp(10 * it.BaseWeight, 0, 50) * 2;

    private static double NodeRadius(Iterator it) => NodeSize(it) / 2;

    private readonly Dictionary<Iterator, Point> _positions = [];

    private IFS? _fractal;
    private Point _pan;
    private Iterator? _selected;
    private Iterator? _dragNode;
    private Point _dragOffset;
    private Iterator? _pressNode;   // pressed on a body and maybe dragging to another
    private Iterator? _linkSource;  // …and being dragged to, with this live end
    private Point _linkCursor;
    public event System.Action<Iterator>? IteratorSelected;
    public event System.Action<Iterator>? FlipOpacityRequested;
    public event System.Action<Iterator>? FlipWeightRequested;
    public event System.Action<Iterator>? DuplicateRequested;
    public event System.Action<Iterator>? SplitRequested;
    /// <summary>Invoked just before this editor changes the graph.</summary>
    public System.Action? SnapshotRequested { get; set; }

    /// <summary>
    /// Raised when a connection is selected, with its source and target.
    /// </summary>
    public event System.Action<Iterator, Iterator>? ConnectionSelected;
    /// <summary>
    /// Raised after a connection has been toggled or removed.
    /// </summary>
    public event System.Action? GraphChanged;

    private Point _panStart;
    private Point _panOrigin;
    private double _zoom = 1;
    private bool _panning;
    private bool _userArranged;
    private bool _needsFit;

    private Iterator? _hoverNode;
    private NodeAction? _hoverButton;
    private (Iterator From, Iterator To)? _hoverEdge;

    private (Iterator From, Iterator To)? _selectedEdge;

    public NodeEditor()
    {
        ClipToBounds = true;
        Focusable = true;
    }

    /// <summary>Adopt a fractal (replacing any previous one) and lay it out.</summary>
    public void SetFractal(IFS fractal)
    {
        _fractal = fractal;
        _positions.Clear();
        _selected = null;
        _selectedEdge = null;
        _zoom = 1;
        _pan = default;

        // Positions stored with the iterators seed the layout.
        foreach (var it in fractal.Iterators)
        {
            var p = IteratorPositions.GetPosition(it);
            if (p is { } position) _positions[it] = new Point(position.X, position.Y);
        }
        // If any stored position exists, the layout counts as user-arranged, so later resizes will
        // not relayout it. Nodes without a stored position still get ring slots below.
        _userArranged = _positions.Count > 0;
        if (_positions.Count < fractal.Iterators.Count) Layout();
        // Bounds may still be zero here, in which case FitView returns at once. OnSizeChanged then
        // retries while _needsFit is set.
        _needsFit = true;      // fit once we know our real on-screen size
        FitView();
        InvalidateVisual();
    }
    
    private void ToggleConnection(Iterator from, Iterator to)
    {
        SnapshotRequested?.Invoke();
        // A missing key or a weight of zero or less counts as unconnected. Toggling writes 1 or 0
        // and never removes the key.
        var connected = from.WeightTo.TryGetValue(to, out var w) && w > 0;
        from.WeightTo[to] = connected ? 0 : 1;
        GraphChanged?.Invoke();
    }
    
    public void Select(Iterator it)
    {
        _selected = it;
        _selectedEdge = null;
        InvalidateVisual();
    }
    
    /// <summary>Drop the remembered layout and go back to the automatic ring.</summary>
    public void ResetView()
    {
        _positions.Clear();
        _userArranged = false;
        Layout();
        FitView();
        InvalidateVisual();
    }

    /// <summary>
    /// Zoom and pan so the whole graph sits on-screen, measured against the
    /// control's <i>own</i> bounds.
    /// </summary>
    private void FitView()
    {
        // Below 10px of bounds, the zoom computed from Bounds/gw would collapse to MinZoom, so
        // skip fitting until the control is sized.
        if (_positions.Count == 0 || Bounds.Width < 10 || Bounds.Height < 10) return;

        // Pad each bound by the widest node, so a node pinned to the rim is
        // not sliced in half by the clip.
        var pad = _fractal == null ? 60.0 : _fractal.Iterators.Select(NodeRadius).DefaultIfEmpty(60).Max();
        var xMin = _positions.Values.Min(p => p.X) - pad;
        var xMax = _positions.Values.Max(p => p.X) + pad;
        var yMin = _positions.Values.Min(p => p.Y) - pad;
        var yMax = _positions.Values.Max(p => p.Y) + pad;

        // 56px of extra margin around the graph.
        var gw = System.Math.Max(xMax - xMin, 1) + 56;
        var gh = System.Math.Max(yMax - yMin, 1) + 56;
        _zoom = System.Math.Clamp(System.Math.Min(Bounds.Width / gw, Bounds.Height / gh), MinZoom, MaxZoom);

        var cx = (xMin + xMax) / 2;
        var cy = (yMin + yMax) / 2;
        // Put the world centre of the padded bounding box at the centre of the control.
        _pan = new Point(Bounds.Width / 2 - cx * _zoom, Bounds.Height / 2 - cy * _zoom);
        _needsFit = false;
    }
    
    private void Layout()
    {
        if (_fractal == null) return;
        var its = _fractal.Iterators.ToList();
        if (its.Count == 0) return;

        // Laid out in world coordinates, independent of zoom/pan.
        double w = System.Math.Max(Bounds.Width, 400);
        double h = System.Math.Max(Bounds.Height, 240);
        var c = new Point(w / 2, h / 2);
        // The ring radii keep about one node's margin inside the area, with floors of 130 and 90
        // so small areas still space the nodes apart.
        double rx = System.Math.Max(w / 2 - 90, 130);
        double ry = System.Math.Max(h / 2 - 70, 90);

        // A single iterator goes at the centre, since the ring formula would put it at the top.
        if (its.Count == 1) { if (!_positions.ContainsKey(its[0])) Place(its[0], c); return; }
        for (var i = 0; i < its.Count; i++)
        {
            // Positioned nodes keep their place, but they still count in the spacing, so the ring
            // slots depend on each node's index in the full list.
            if (_positions.ContainsKey(its[i])) continue;
            // Slots start at 12 o'clock (−π/2) and step evenly clockwise in screen coordinates.
            var a = -System.Math.PI / 2 + i * 2 * System.Math.PI / its.Count;
            Place(its[i], new Point(c.X + rx * System.Math.Cos(a), c.Y + ry * System.Math.Sin(a)));
        }
    }
    
    private Point ToWorld(Point screen) => new Point((screen.X - _pan.X) / _zoom, (screen.Y - _pan.Y) / _zoom);

    private void Place(Iterator iterator, Point position)
    {
        _positions[iterator] = position;
        // The position is mirrored into the iterator's own data, so a stored layout comes back
        // through SetFractal.
        IteratorPositions.SetPosition(iterator, new NodePosition(position.X, position.Y));
    }
    
    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);

        // The layout may have run before the control had its real size,
        // so fit and lay out again once the size is known.
        if (_needsFit) FitView();
        // Only automatic layouts follow the new size. Positions the user has placed are left
        // alone.
        if (_fractal != null && !_userArranged) { Layout(); InvalidateVisual(); }
    }
    
    public override void Render(DrawingContext ctx)
    {
        ctx.FillRectangle(BackgroundBrush, new Rect(Bounds.Size));
        if (_fractal == null) return;
        // This fills in positions when the fractal gained iterators after SetFractal, or when none
        // were laid out yet.
        if (_fractal.Iterators.Any(it => !_positions.ContainsKey(it))) Layout();

        // The scale is applied before the translation, which matches ToWorld: screen = world·zoom
        // + pan.
        using (ctx.PushTransform(Matrix.CreateScale(_zoom, _zoom) * Matrix.CreateTranslation(_pan.X, _pan.Y)))
        {
            var its = _fractal.Iterators.ToList();

            // Edges first, so the rings sit on top of them.
            foreach (var a in its)
            {
                foreach (var b in its)
                {
                    // 0.0001 is the threshold for a visible edge. HitEdge and LoopbackAngle use
                    // the same value, so anything drawn can also be hit.
                    if (!a.WeightTo.TryGetValue(b, out var w) || w <= 0.0001) continue;
                    if (!_positions.ContainsKey(a) || !_positions.ContainsKey(b)) continue;
                    var selected = _selectedEdge is { } se && se.From == a && se.To == b;
                    var hover = _hoverEdge is { } h && h.From == a && h.To == b;
                    var pen = selected ? EdgePenSelected : hover ? EdgePenHot : EdgePen;
                    if (ReferenceEquals(a, b)) DrawSelfLoop(ctx, a, pen);
                    else DrawEdge(ctx, _positions[a], _positions[b], pen);
                }
            }

            // The link being dragged to another node.
            if (_linkSource != null && _positions.TryGetValue(_linkSource, out var from))
                ctx.DrawLine(LinkPen, from, _linkCursor);

            foreach (var it in its)
            {
                if (!_positions.TryGetValue(it, out var c)) continue;
                var r = NodeRadius(it);
                var isSel = ReferenceEquals(it, _selected);
                var hot = ReferenceEquals(it, _hoverNode);
                // The ring doubles from 4 to 8 px when the node is selected or hovered.
                var handle = new Pen(RingBrush(it), isSel || hot ? 8 : 4);

                // The shadow is offset 5px down and 4px wider than the disc, and it is drawn
                // before the disc so it shows only at the rim.
                if (isSel) ctx.DrawEllipse(new SolidColorBrush(Color.FromArgb(90, 0, 0, 0)), null, new Point(c.X, c.Y + 5), r + 4, r + 4);
                ctx.DrawEllipse(NodeFillBrush(it), handle, c, r, r);

                // Falls back to the transform's name, then to "iterator". Labels longer than 18
                // characters are cut to 17 plus an ellipsis.
                var label = Text(Trim(string.IsNullOrWhiteSpace(it.Name) ? (it.Transform?.Name ?? "iterator") : it.Name, 18), 13, NodeText);
                ctx.DrawText(label, new Point(c.X - label.Width / 2, c.Y - label.Height / 2));

                if (ShowsButtons(it))
                    DrawNodeButtons(ctx, it, c);
            }
        }
    }

    /// <summary>
    /// The six node buttons: drag at the top, flip opacity and flip weight
    /// in the top corners, duplicate and split in the bottom corners, and
    /// connect to self at the bottom.
    /// </summary>
    private void DrawNodeButtons(DrawingContext ctx, Iterator it, Point centre)
    {
        foreach (var nb in NodeButtons(it, centre))
        {
            var hot = _hoverButton == nb.Action && ReferenceEquals(_hoverNode, it);

            // The drag handle is a bare glyph without a disc.
            if (nb.Action == NodeAction.Drag)
            {
                var shadow = Text(nb.Glyph, nb.FontSize, FabShadow);
                ctx.DrawText(shadow, new Point(nb.Centre.X - shadow.Width / 2 + 1, nb.Centre.Y - shadow.Height / 2 + 1));
                var glyph = Text(nb.Glyph, nb.FontSize, HandleFill);
                ctx.DrawText(glyph, new Point(nb.Centre.X - glyph.Width / 2, nb.Centre.Y - glyph.Height / 2));
                continue;
            }

            ctx.DrawEllipse(FabShadow, null, new Point(nb.Centre.X, nb.Centre.Y + 1.5), nb.Radius, nb.Radius);
            ctx.DrawEllipse(hot ? FabFillHot : FabFill, null, nb.Centre, nb.Radius, nb.Radius);
            var g = Text(nb.Glyph, nb.FontSize, FabGlyph);
            ctx.DrawText(g, new Point(nb.Centre.X - g.Width / 2, nb.Centre.Y - g.Height / 2));
        }
    }

    /// <summary>Each button's centre, radius, glyph and glyph size.</summary>
    private static IEnumerable<NodeButton> NodeButtons(Iterator it, Point c)
    {
        double r = NodeRadius(it);
        double left = c.X - r, right = c.X + r, top = c.Y - r, bottom = c.Y + r;
        yield return new(NodeAction.Drag, new Point(c.X, top + 12.5), 13, "══", 18);
        yield return new(NodeAction.FlipOpacity, new Point(left + ArrowHeadSize, top + ArrowHeadSize), 15, "👁", 16);
        yield return new(NodeAction.FlipWeight, new Point(right - ArrowHeadSize, top + ArrowHeadSize), 15, "⚖", 16);
        yield return new(NodeAction.Duplicate, new Point(left + ArrowHeadSize, bottom - ArrowHeadSize), 15, "🗎🗎", 12);
        yield return new(NodeAction.Split, new Point(right - ArrowHeadSize, bottom - ArrowHeadSize), 15, "🗎|🗎", 10);
        // Corner buttons are inset by ArrowHeadSize (20) on both axes. The self-link button's
        // radius is 20·7/8 = 17.5.
        yield return new(NodeAction.ConnectSelf, new Point(c.X, bottom - 2.5), ArrowHeadSize * 7/8, "Ꝍ", ArrowHeadSize);
    }

    private bool ShowsButtons(Iterator it) => ReferenceEquals(it, _hoverNode) || ReferenceEquals(it, _selected);

    private NodeButton? HitButton(Point world)
    {
        if (_fractal == null) return null;
        // The first iterator in list order that shows buttons wins, so a hovered node and a
        // selected node with overlapping buttons resolve by list order.
        foreach (var it in _fractal.Iterators)
        {
            if (!ShowsButtons(it) || !_positions.TryGetValue(it, out var c)) continue;
            foreach (var nb in NodeButtons(it, c))
                if (Distance(nb.Centre, world) <= nb.Radius) return nb;
        }
        return null;
    }

    private IBrush RingBrush(Iterator it)
    {
        // Without a palette or key colours, the ring falls back to light gray. ColorIndex is
        // clamped to 0..1 before sampling.
        if (_fractal?.Palette is not { KeyColors: { Count: > 0 } }) return Brushes.LightGray;
        var c = _fractal.Palette.SampleGradient(System.Math.Clamp(it.ColorIndex, 0, 1));
        return new SolidColorBrush(Color.FromRgb(Channel(c.X), Channel(c.Y), Channel(c.Z)));
    }

    private static byte Channel(float v) => (byte)System.Math.Clamp(v * 255, 0, 255);

    private static Point Normalize(Point p)
    {
        var length = System.Math.Sqrt(p.X * p.X + p.Y * p.Y);
        return length < 0.0001 ? new Point(1, 0) : new Point(p.X / length, p.Y / length);
    }

    private static IBrush NodeFillBrush(Iterator it)
    {
        // Opacity 0..1 maps to a grey level of 100..253. For example, opacity 0.5 gives 100 +
        // 76.5, which truncates to 176.
        var fill = (byte)(100 + System.Math.Clamp(it.Opacity, 0, 1) * 255 * 0.6);
        return new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop(Color.FromRgb(fill, fill, fill), 0.98),
                new GradientStop(Colors.LightGray, 1.0),
            },
        };
    }

    /// <summary>
    /// Bezier edge body. Both control handles are pushed the same way — along
    /// the chord rotated by <see cref="ArrowCurve"/>, by <see cref="CurveBow"/>
    /// — which bows the arc without touching either end node. The arrowhead
    /// sits at the chord's midpoint, nudged <see cref="HeadBow"/> the same way.
    /// </summary>
    private void DrawEdge(DrawingContext ctx, Point p1, Point p2, IPen pen)
    {
        // Both control points are pushed along the chord rotated by ArrowCurve, not along its
        // normal. A→B and B→A therefore bow in opposite directions and stay apart.
        var angle = System.Math.Atan2(p2.Y - p1.Y, p2.X - p1.X) + ArrowCurve;
        var cosA = System.Math.Cos(angle);
        var sinA = System.Math.Sin(angle);

        // Control points at a third and two thirds of the chord.
        var c1 = new Point((p1.X * 2 + p2.X) / 3 + CurveBow * cosA, (p1.Y * 2 + p2.Y) / 3 + CurveBow * sinA);
        var c2 = new Point((p1.X + p2.X * 2) / 3 + CurveBow * cosA, (p1.Y + p2.Y * 2) / 3 + CurveBow * sinA);

        var geometry = new StreamGeometry();
        using (var sg = geometry.Open())
        {
            sg.BeginFigure(p1, false);
            sg.CubicBezierTo(c1, c2, p2);
            sg.EndFigure(false);
        }

        ctx.DrawGeometry(null, pen, geometry);

        // The head's strokes follow the chord's angle rather than the curve's tangent. The two
        // strokes sit ±0.5 rad behind the tip.
        var head = new Point((p1.X + p2.X) / 2 + HeadBow * cosA, (p1.Y + p2.Y) / 2 + HeadBow * sinA);
        var chord = System.Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
        ctx.DrawLine(pen, head, new Point(head.X - System.Math.Cos(chord + 0.5) * ArrowHeadSize, head.Y - System.Math.Sin(chord + 0.5) * ArrowHeadSize));
        ctx.DrawLine(pen, head, new Point(head.X - System.Math.Cos(chord - 0.5) * ArrowHeadSize, head.Y - System.Math.Sin(chord - 0.5) * ArrowHeadSize));
    }

    /// <summary>
    /// Connect-to-self loop: a circle hanging off the node in the direction
    /// given by <see cref="LoopbackAngle"/>, with an arrowhead of two strokes
    /// at its far end. The radius is <c>node size · 0.4</c>.
    /// </summary>
    private void DrawSelfLoop(DrawingContext ctx, Iterator it, IPen pen)
    {
        var c = _positions[it];
        // The loop circle touches the node centre and reaches to 2r (0.8·size) from it. The arrow
        // tip sits at that far point.
        var r = NodeSize(it) * 0.4;
        double a = LoopbackAngle(it);
        double cosA = System.Math.Cos(a), sinA = System.Math.Sin(a);
        var loop = new Point(c.X + r * cosA, c.Y + r * sinA);

        ctx.DrawEllipse(null, pen, loop, r, r);

        var tip = new Point(c.X + 2 * r * cosA, c.Y + 2 * r * sinA);
        double back = a - ArrowCurve;
        double cosBack = System.Math.Cos(back), sinBack = System.Math.Sin(back);
        ctx.DrawLine(pen, tip, new Point(tip.X - ArrowHeadSize * cosBack, tip.Y - ArrowHeadSize * sinBack));
        // The second stroke uses the back direction rotated by 90°, so the head is a right angle
        // that opens back along the loop.
        ctx.DrawLine(pen, tip, new Point(tip.X - ArrowHeadSize * sinBack, tip.Y + ArrowHeadSize * cosBack));
    }

    /// <summary>
    /// Which way to throw a self-connection loop: away from the summed
    /// directions towards the midpoints of all connected nodes, so the loop
    /// hangs off the emptier side. Without a position it answers 0.
    /// </summary>
    private double LoopbackAngle(Iterator it)
    {
        if (!_positions.TryGetValue(it, out var origin) || _fractal == null) return 0;
        var push = new Point(0, 0);
        foreach (var other in _fractal.Iterators)
        {
            if (ReferenceEquals(other, it) || !_positions.TryGetValue(other, out var op)) continue;
            bool connected = (it.WeightTo.TryGetValue(other, out var w) && w > 0.0001)
                || (other.WeightTo.TryGetValue(it, out var v) && v > 0.0001);
            if (!connected) continue;
            // Each neighbour pulls toward the midpoint between the two nodes, which is half its
            // offset. An unconnected node leaves push at zero, and Atan2(0, 0) returns 0.
            push += new Point((origin.X + op.X) / 2 - origin.X, (origin.Y + op.Y) / 2 - origin.Y);
        }
        return System.Math.Atan2(-push.Y, -push.X);
    }

    private static FormattedText Text(string s, double size, IBrush brush)
        => new FormattedText(
            s,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            Typeface.Default,
            size,
            brush);

    private static string Trim(string s, int n) => s.Length <= n ? s : s[..(n - 1)] + "…";

    private Iterator? HitNode(Point world)
    {
        var f = _fractal;
        if (f == null) return null;
        // The first iterator in list order wins where discs overlap.
        return f.Iterators.FirstOrDefault(it => _positions.TryGetValue(it, out var c) && Distance(c,world) <= NodeRadius(it));
    }
    
    private (Iterator From, Iterator To)? HitEdge(Point world)
    {
        if (_fractal == null) return null;
        var its = _fractal.Iterators.ToList();
        foreach (var a in its)
        {
            foreach (var b in its)
            {
                if (!a.WeightTo.TryGetValue(b, out var w) || w <= 0.0001) continue;
                if (!_positions.TryGetValue(a, out var p1) || !_positions.TryGetValue(b, out var p2)) continue;

                if (ReferenceEquals(a, b))
                {
                    var r = NodeSize(a) * 0.4;
                    var angle = LoopbackAngle(a);
                    var loopEnd = new Point(p1.X + r * System.Math.Cos(angle), p1.Y + r * System.Math.Sin(angle));
                    // The loop is hit on its outline, within a 10-world-unit band, and not inside
                    // the circle.
                    if (System.Math.Abs(Distance(world, loopEnd) - r) < 10) return (a, b);
                    continue;
                }

                // The 10 is in world units, so the on-screen tolerance scales with zoom.
                if (DistanceToCurve(world, p1, p2) < 10) return (a, b);
            }
        }
        return null;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var screen = e.GetPosition(this);
        var world = ToWorld(screen);
        var pt = e.GetCurrentPoint(this).Properties;

        // A button owned by whichever node is being worked on.
        if (pt.IsLeftButtonPressed && HitButton(world) is { } nb && (_hoverNode ?? _selected) is { } owner)
        {
            InvokeNodeAction(nb.Action, owner, world, e);
            return;
        }

        if (HitNode(world) is { } node)
        {
            _selected = node;
            _selectedEdge = null;
            IteratorSelected?.Invoke(node);
            if (pt.IsLeftButtonPressed)
            {
                _pressNode = node;
                e.Pointer.Capture(this);
            }
            InvalidateVisual();
            return;
        }
        if (HitEdge(world) is { } edge)
        {
            if (pt.IsRightButtonPressed)
            {
                SnapshotRequested?.Invoke();
                // Breaking an edge writes weight 0 instead of removing the key. Drawing and hit
                // testing treat any weight at or below 0.0001 as no edge.
                edge.From.WeightTo[edge.To] = 0;
                _selectedEdge = null;
                GraphChanged?.Invoke();
            }
            else
            {
                _selectedEdge = edge;
                _selected = null;
                ConnectionSelected?.Invoke(edge.From, edge.To);
            }
            InvalidateVisual();
            return;
        }
        if (pt.IsLeftButtonPressed)
        {
            _panning = true;
            _panStart = screen;
            _panOrigin = _pan;
            e.Pointer.Capture(this);
        }
    }

    private void InvokeNodeAction(NodeAction action, Iterator it, Point world, PointerPressedEventArgs e)
    {
        _selected = it;
        _selectedEdge = null;
        IteratorSelected?.Invoke(it);
        switch (action)
        {
            case NodeAction.Drag:
                SnapshotRequested?.Invoke();
                _dragNode = it;
                // Keep the grab offset, so the node does not jump to centre itself under the
                // pointer.
                _dragOffset = world - _positions[it];
                e.Pointer.Capture(this);
                break;
            case NodeAction.FlipOpacity:
                FlipOpacityRequested?.Invoke(it);
                break;
            case NodeAction.FlipWeight:
                FlipWeightRequested?.Invoke(it);
                break;
            case NodeAction.Duplicate:
                DuplicateRequested?.Invoke(it);
                break;
            case NodeAction.Split:
                SplitRequested?.Invoke(it);
                break;
            case NodeAction.ConnectSelf:
                // A self-link is toggled directly, without starting a link drag.
                ToggleConnection(it, it);
                break;
        }
        InvalidateVisual();
    }
    
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var screen = e.GetPosition(this);
        var world = ToWorld(screen);
        
        if (_panning)
        {
            _pan = new Point(_panOrigin.X + (screen.X - _panStart.X), _panOrigin.Y + (screen.Y - _panStart.Y));
            InvalidateVisual();
            return;
        }
        // Once a press on a body leaves that node's disc, the press becomes a link drag; a press
        // that is released inside the disc only selects. _pressNode is cleared here so the switch
        // happens once per press.
        if (_pressNode is { } pressed && _positions.TryGetValue(pressed, out var pressPos) && Distance(world, pressPos) > NodeRadius(pressed))
        {
            _linkSource = pressed;
            _pressNode = null;
        }
        if (_linkSource != null)
        {
            _linkCursor = world;
            InvalidateVisual();
            return;
        }
        if (_dragNode is { } moving)
        {
            // Dragging counts as user arrangement, so later resizes no longer relayout the graph.
            Place(moving, world - _dragOffset);
            _userArranged = true;
            InvalidateVisual();
            return;
        }
        
        // Over a button, the node that owns it stays the hover node.
        var nb = HitButton(world);
        // While a button is hit, keep the current hover node, because buttons can lie outside the
        // disc and HitNode would lose it there.
        var newHover = nb.HasValue ? _hoverNode : HitNode(world);
        // A hovered node suppresses edge hover, so an edge running under a node is never
        // highlighted at the same time.
        var newEdge = newHover != null ? null : HitEdge(world);
        var newButton = nb?.Action;
        // Repaint only when something hovered actually changed, not on every move.
        if (!ReferenceEquals(newEdge?.From, _hoverEdge?.From)
            || !ReferenceEquals(newEdge?.To, _hoverEdge?.To)
            || !ReferenceEquals(newHover, _hoverNode)
            || newButton != _hoverButton)
        {
            _hoverEdge = newEdge;
            _hoverNode = newHover;
            _hoverButton = newButton;
            InvalidateVisual();
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (_linkSource != null)
        {
            var target = HitNode(ToWorld(e.GetPosition(this)));
            // Releasing on the source node itself toggles its self-connection. Releasing on empty
            // space changes nothing.
            if (target != null) ToggleConnection(_linkSource, target);
            _linkSource = null;
            InvalidateVisual();
        }
        _pressNode = null;
        _dragNode = null;
        _panning = false;
        // Capture is released on every release, whichever gesture took it.
        e.Pointer.Capture(null);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);

        // Zoom about the pointer, so the point under it stays put.
        var screen = e.GetPosition(this);

        var was = _zoom;
        // Each wheel notch scales zoom by 12%, e.g. a delta of 1 at zoom 1 gives 1.12; the result
        // is clamped to MinZoom..MaxZoom.
        _zoom = System.Math.Clamp(_zoom * (1 + e.Delta.Y * 0.12), MinZoom, MaxZoom);
        // At a clamp limit the zoom does not change, so return before the pan is rescaled and
        // before the event is marked handled.
        if (System.Math.Abs(_zoom - was) < 1e-9) return;

        // Scale the pan's offset from the pointer by the zoom ratio, so the world point under the
        // pointer maps to the same screen point. For example, going from zoom 1 to 2 with the
        // pointer at x=100 and pan x=0 gives a pan of -100, and world x=100 still lands at screen
        // x=100.
        var k = _zoom / was;
        _pan = new Point(screen.X - (screen.X - _pan.X) * k, screen.Y - (screen.Y - _pan.Y) * k);

        InvalidateVisual();
        e.Handled = true;
    }
    
    private static double Distance(Point a, Point b) => System.Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private const double MinZoom = 0.25;

    private const double MaxZoom = 4;

    /// <summary>The lean shared by every edge, in radians.</summary>
    private const double ArrowCurve = System.Math.PI / 4;

    /// <summary>
    /// How far the curve's control points are pushed out from the chord.
    /// </summary>
    private const double CurveBow = 30;
    
    private const double HeadBow = 22;
    
    private const double ArrowHeadSize = 20;

    /// <summary>
    /// Distance from <paramref name="p"/> to the edge going from
    /// <paramref name="p1"/> to <paramref name="p2"/> — measured to the drawn
    /// bezier, not its straight chord (sampled, since there is no
    /// closed-form distance to a bezier).
    /// </summary>
    private static double DistanceToCurve(Point p, Point p1, Point p2)
    {
        double angle = System.Math.Atan2(p2.Y - p1.Y, p2.X - p1.X) + ArrowCurve;
        double cosA = System.Math.Cos(angle), sinA = System.Math.Sin(angle);
        var c1 = new Point((p1.X * 2 + p2.X) / 3 + CurveBow * cosA, (p1.Y * 2 + p2.Y) / 3 + CurveBow * sinA);
        var c2 = new Point((p1.X + p2.X * 2) / 3 + CurveBow * cosA, (p1.Y + p2.Y * 2) / 3 + CurveBow * sinA);
        // The curve is approximated by 16 segments, which is fine enough for a 10-unit hit band at
        // typical edge lengths.
        const int Steps = 16;
        double best = double.MaxValue;
        var prev = p1;
        for (var i = 1; i <= Steps; i++)
        {
            var t = i / (double)Steps;
            var u = 1 - t;
            var next = new Point(
                u * u * u * p1.X + 3 * u * u * t * c1.X + 3 * u * t * t * c2.X + t * t * t * p2.X,
                u * u * u * p1.Y + 3 * u * u * t * c1.Y + 3 * u * t * t * c2.Y + t * t * t * p2.Y);
            best = System.Math.Min(best, DistanceToSegment(p, prev, next));
            prev = next;
        }
        return best;
    }

    private static double DistanceToSegment(Point p, Point a, Point b)
    {
        var v = new Point(b.X - a.X, b.Y - a.Y);
        var w = new Point(p.X - a.X, p.Y - a.Y);
        var len = v.X * v.X + v.Y * v.Y;
        // For degenerate segments, the distance to the start point avoids a division by zero.
        if (len < 0.0001) return Distance(p, a);
        // The projection is clamped to the segment, so points beyond either end measure to that
        // endpoint.
        var t = System.Math.Clamp((w.X * v.X + w.Y * v.Y) / len, 0, 1);
        return Distance(p, new Point(a.X + t * v.X, a.Y + t * v.Y));
    }
}
