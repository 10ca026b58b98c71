// Stand-in for the engine's GPU renderer, IFSEngine.Rendering.RendererGL, which runs the
// chaos game in OpenGL compute shaders; a renderer is not rebuilt here. This one runs a plain
// chaos game on the CPU, so every job that renders gets a picture computed from its fractal.
// The GLSL transforms cannot run here: iterator k of n maps p to (p + a_k) / 2, a_k the k-th
// of n points on the unit circle. Depth of field, fog, distance estimation, filtering and the
// post effects are not drawn; their settings are only kept.

using System.Numerics;
using System.Runtime.InteropServices;
using IFSEngine.Model;
using OpenTK.Windowing.Common;

namespace IFSEngine.Rendering;

public sealed class RendererGL : IAsyncDisposable
{
    private const int PaletteSize = 256;

    private IReadOnlyList<string> _includes = [];
    private IReadOnlyList<TransformPlugin> _transforms = [];
    private IReadOnlyList<EffectPlugin> _effects = [];

    private IFS? _ifs;
    private double _histogramScale = 1;
    private int _displayWidth, _displayHeight;
    private float[] _histogram = [];
    private bool _histogramStale = true;
    private byte[] _image = [];
    private ulong _random = 1;
    private uint _seed;

    // The "params buffer": what the chaos game reads, copied from the fractal on upload.
    private bool _uploaded;
    private Vector3[] _attractors = [];
    private float[][] _transitions = [];
    private float[] _starts = [];
    private float[] _mix = [], _add = [], _colorIndex = [], _colorSpeed = [], _opacity = [];
    private Vector3[] _palette = new Vector3[PaletteSize];
    private Walker[] _walkers = [];

    private struct Walker
    {
        public Vector3 Point;
        public float Color;
        public int Iterator;
        public int Age;
    }

    public RendererGL(IGraphicsContext context) => SetWorkgroupCount(256);

    public bool MarkAreaInFocus { get; set; }
    public bool EnableDE { get; set; }
    public int DEMaxRadius { get; set; }
    public double DEPower { get; set; }
    public double DEThreshold { get; set; }
    public int MaxFilterRadius { get; set; }
    public bool EnablePerceptualUpdates { get; set; }
    public int TargetFramerate { get; set; } = 60;

    /// <summary>Seeds the random generator; the same seed gives the same picture.</summary>
    public uint Seed
    {
        get => _seed;
        set
        {
            _seed = value;
            _random = (value + 1) * 0x9E3779B97F4A7C15UL;
        }
    }

    /// <summary>Iterations each walker runs per dispatch.</summary>
    public int InvocationIters => 256;
    /// <summary>The number of walkers.</summary>
    public int WorkgroupCount => _walkers.Length;
    public ulong TotalIterations { get; private set; }
    public int HistogramWidth { get; private set; }
    public int HistogramHeight { get; private set; }

    public Task Initialize(IReadOnlyList<string> includes, IReadOnlyList<TransformPlugin> transforms, IReadOnlyList<EffectPlugin> effects) =>
        LoadPlugins(includes, transforms, effects);

    public Task LoadPlugins(IReadOnlyList<string> includes, IReadOnlyList<TransformPlugin> transforms, IReadOnlyList<EffectPlugin> effects)
    {
        (_includes, _transforms, _effects) = (includes, transforms, effects);
        return Task.CompletedTask;
    }

    public Task SetWorkgroupCount(int count)
    {
        _walkers = new Walker[Math.Max(count, 1)];
        Clear();
        return Task.CompletedTask;
    }

    public void LoadParams(IFS ifs)
    {
        _ifs = ifs;
        Resize();
    }

    public void SetDisplayResolution(int width, int height) => (_displayWidth, _displayHeight) = (width, height);

    /// <summary>The histogram is the image resolution times this scale.</summary>
    public void SetHistogramScale(double scale)
    {
        _histogramScale = scale;
        Resize();
    }

    /// <summary>The scale that fits the image into the display.</summary>
    public void SetHistogramScaleToDisplay()
    {
        var size = _ifs?.ImageResolution ?? default;
        SetHistogramScale(_displayWidth > 0 && _displayHeight > 0 && size.Width > 0 && size.Height > 0
            ? Math.Min((double)_displayWidth / size.Width, (double)_displayHeight / size.Height)
            : 1);
    }

    public void InvalidateParamsBuffer() => Clear();
    public void InvalidateHistogramBuffer() => Clear();
    public void InvalidatePaletteBuffer() => Clear();

    private void Resize()
    {
        var size = _ifs?.ImageResolution ?? default;
        HistogramWidth = Math.Max((int)Math.Round(size.Width * _histogramScale), 1);
        HistogramHeight = Math.Max((int)Math.Round(size.Height * _histogramScale), 1);
        Clear();
    }

    /// <summary>Empties the histogram and restarts the count; the fractal is read again on the next dispatch.</summary>
    private void Clear()
    {
        _histogramStale = true;
        TotalIterations = 0;
        _uploaded = false;
    }

    /// <summary>
    /// Sizes and empties the histogram when a resize or an invalidation asked for it. Done on use,
    /// since a load can pass through an interim size (a new image at the old scale) on its way.
    /// </summary>
    private void PrepareHistogram()
    {
        if (!_histogramStale) return;
        int length = HistogramWidth * HistogramHeight * 4;
        if (_histogram.Length != length) _histogram = new float[length];
        else Array.Clear(_histogram);
        _histogramStale = false;
    }

    private void Upload(IFS ifs)
    {
        var its = ifs.Iterators;
        int n = its.Count;
        _attractors = new Vector3[n];
        _transitions = new float[n][];
        _starts = Cumulative(its.Select(it => it.StartWeight));
        _mix = its.Select(it => (float)it.Mix).ToArray();
        _add = its.Select(it => (float)it.Add).ToArray();
        _colorIndex = its.Select(it => (float)Math.Clamp(it.ColorIndex, 0, 1)).ToArray();
        _colorSpeed = its.Select(it => (float)Math.Clamp(it.ColorSpeed, 0, 1)).ToArray();
        _opacity = its.Select(it => (float)it.Opacity).ToArray();
        for (int k = 0; k < n; k++)
        {
            double a = 2 * Math.PI * k / n;
            _attractors[k] = new Vector3((float)Math.Cos(a), (float)Math.Sin(a), 0);
            var from = its[k];
            _transitions[k] = Cumulative(its.Select(to => from.WeightTo.GetValueOrDefault(to) * to.BaseWeight));
        }
        for (int i = 0; i < PaletteSize; i++)
        {
            var c = ifs.Palette.KeyColors.Count > 0 ? ifs.Palette.SampleGradient(i / (PaletteSize - 1.0)) : Vector4.One;
            _palette[i] = new Vector3(c.X, c.Y, c.Z);
        }
        for (int w = 0; w < _walkers.Length; w++)
            _walkers[w].Age = -1;
        _uploaded = true;
    }

    /// <summary>Running sums of the positive weights; an all-zero list stays all zero.</summary>
    private static float[] Cumulative(IEnumerable<double> weights)
    {
        double sum = 0;
        return weights.Select(w => (float)(sum += Math.Max(w, 0))).ToArray();
    }

    /// <summary>The index the random number falls on in running sums, or -1 when they are all zero.</summary>
    private int Pick(float[] cumulative)
    {
        if (cumulative.Length == 0 || cumulative[^1] <= 0) return -1;
        float r = NextFloat() * cumulative[^1];
        for (int i = 0; i < cumulative.Length; i++)
            if (r < cumulative[i]) return i;
        return cumulative.Length - 1;
    }

    private float NextFloat()
    {
        _random ^= _random << 13;
        _random ^= _random >> 7;
        _random ^= _random << 17;
        return (_random >> 40) * (1f / (1 << 24));
    }

    private Vector3 Apply(int k, Vector3 p)
    {
        var moved = (p + _attractors[k]) * 0.5f;
        return Vector3.Lerp(p, moved, _mix[k]) + p * _add[k];
    }

    /// <summary>Runs WorkgroupCount × InvocationIters iterations of the chaos game.</summary>
    public void DispatchCompute()
    {
        var ifs = _ifs;
        if (ifs is null || ifs.Iterators.Count == 0) return;
        PrepareHistogram();
        if (!_uploaded) Upload(ifs);
        var view = new View(ifs.Camera, HistogramWidth, HistogramHeight);
        float entropy = (float)ifs.Entropy;
        int warmup = ifs.Warmup;
        for (int w = 0; w < _walkers.Length; w++)
        {
            ref var walker = ref _walkers[w];
            for (int step = 0; step < InvocationIters; step++)
            {
                int next = walker.Age < 0 || NextFloat() < entropy ? -1 : Pick(_transitions[walker.Iterator]);
                if (next < 0)
                {
                    // Reset: a random point, starting in an iterator picked by start weight (any
                    // one when all start weights are zero).
                    next = Pick(_starts);
                    if (next < 0) next = (int)(NextFloat() * _starts.Length);
                    walker.Point = new Vector3(NextFloat() * 2 - 1, NextFloat() * 2 - 1, NextFloat() * 2 - 1);
                    walker.Color = NextFloat();
                    walker.Age = 0;
                }
                walker.Point = Apply(next, walker.Point);
                walker.Color += (_colorIndex[next] - walker.Color) * _colorSpeed[next];
                walker.Iterator = next;
                TotalIterations++;
                if (++walker.Age > warmup && _opacity[next] > 0 && view.Project(walker.Point) is int pixel)
                {
                    var colour = _palette[(int)(Math.Clamp(walker.Color, 0, 1) * (PaletteSize - 1))] * _opacity[next];
                    _histogram[pixel * 4] += colour.X;
                    _histogram[pixel * 4 + 1] += colour.Y;
                    _histogram[pixel * 4 + 2] += colour.Z;
                    _histogram[pixel * 4 + 3] += _opacity[next];
                }
            }
        }
    }

    /// <summary>The camera's projection onto the histogram, whose row 0 is the bottom one.</summary>
    private readonly struct View(Camera camera, int width, int height)
    {
        private readonly int _width = width, _height = height;
        private readonly Vector3 _position = camera.Position;
        private readonly Quaternion _toCamera = Quaternion.Inverse(Quaternion.Normalize(camera.Orientation))
            * Quaternion.CreateFromYawPitchRoll(
                float.DegreesToRadians(camera.ProjectionTilt.Y),
                float.DegreesToRadians(camera.ProjectionTilt.X),
                float.DegreesToRadians(camera.ProjectionTilt.Z));
        private readonly float _tanHalf = (float)Math.Tan(Math.Clamp(camera.FieldOfView, 1, 179) * Math.PI / 360);
        private readonly ProjectionType _projection = camera.Projection;

        public int? Project(Vector3 point)
        {
            var p = Vector3.Transform(point - _position, _toCamera);
            float x, y;
            switch (_projection)
            {
                case ProjectionType.Spherical:
                    p = Vector3.Normalize(p);
                    x = MathF.Atan2(p.X, p.Z) / MathF.PI;
                    y = MathF.Asin(Math.Clamp(p.Y, -1, 1)) / (MathF.PI / 2);
                    break;
                case ProjectionType.AzimuthalEquidistant:
                    p = Vector3.Normalize(p);
                    float r = MathF.Acos(Math.Clamp(p.Z, -1, 1)) / MathF.PI, phi = MathF.Atan2(p.Y, p.X);
                    x = r * MathF.Cos(phi);
                    y = r * MathF.Sin(phi);
                    break;
                default:
                    if (p.Z <= 1e-4f) return null;
                    y = p.Y / (p.Z * _tanHalf);
                    x = p.X / (p.Z * _tanHalf * _width / _height);
                    break;
            }
            if (!(x is >= -1 and < 1 && y is >= -1 and < 1)) return null;
            // Just under 1, the float product can round up to the size itself: that is the last
            // row or column.
            return Math.Min((int)((y + 1) * 0.5f * _height), _height - 1) * _width + Math.Min((int)((x + 1) * 0.5f * _width), _width - 1);
        }
    }

    /// <summary>Tone-maps the histogram over the background into BGRA rows, bottom row first.</summary>
    public void RenderImage()
    {
        int pixels = HistogramWidth * HistogramHeight;
        if (_image.Length != pixels * 4) _image = new byte[pixels * 4];
        PrepareHistogram();
        var ifs = _ifs;
        if (ifs is null) return;
        var bg = new Vector3(ifs.BackgroundColor.R, ifs.BackgroundColor.G, ifs.BackgroundColor.B) / 255f;
        double perPixel = (double)TotalIterations / pixels;
        double gamma = ifs.Gamma, threshold = ifs.GammaThreshold, vibrancy = ifs.Vibrancy;
        for (int i = 0; i < pixels; i++)
        {
            var outColour = bg;
            float density = _histogram[i * 4 + 3];
            if (density > 0 && perPixel > 0)
            {
                var mean = new Vector3(_histogram[i * 4], _histogram[i * 4 + 1], _histogram[i * 4 + 2]) / density;
                // Log density, scaled so that an evenly covered image would sit near the middle.
                double ls = ifs.Brightness * Math.Log10(1 + density / perPixel) / 2;
                double alpha = Curve(ls, gamma, threshold);
                var vivid = mean * (float)alpha;
                var flat = new Vector3((float)Curve(mean.X * ls, gamma, threshold), (float)Curve(mean.Y * ls, gamma, threshold), (float)Curve(mean.Z * ls, gamma, threshold));
                var colour = Vector3.Lerp(flat, vivid, (float)Math.Clamp(vibrancy, 0, 1));
                outColour = colour + bg * (float)(1 - Math.Clamp(alpha, 0, 1));
            }
            _image[i * 4] = ToByte(outColour.Z);
            _image[i * 4 + 1] = ToByte(outColour.Y);
            _image[i * 4 + 2] = ToByte(outColour.X);
            _image[i * 4 + 3] = 255;
        }
    }

    /// <summary>x to the power gamma, linear below the threshold so faint parts are not blown up.</summary>
    private static double Curve(double x, double gamma, double threshold) =>
        x <= 0 ? 0 : x >= threshold || threshold <= 0 ? Math.Pow(x, gamma) : x / threshold * Math.Pow(threshold, gamma);

    private static byte ToByte(float v) => (byte)Math.Clamp(v * 255f + 0.5f, 0, 255);

    /// <summary>Copies the last rendered image, BGRA rows bottom row first, to the address.</summary>
    public Task CopyPixelDataToBitmap(IntPtr destination)
    {
        Marshal.Copy(_image, 0, destination, _image.Length);
        return Task.CompletedTask;
    }

    /// <summary>The unscaled histogram as [row][column][R, G, B, density], top row first.</summary>
    public Task<float[][][]> ReadHistogramData()
    {
        PrepareHistogram();
        var rows = new float[HistogramHeight][][];
        for (int y = 0; y < HistogramHeight; y++)
        {
            rows[y] = new float[HistogramWidth][];
            int row = (HistogramHeight - 1 - y) * HistogramWidth;
            for (int x = 0; x < HistogramWidth; x++)
                rows[y][x] = _histogram.AsSpan((row + x) * 4, 4).ToArray();
        }
        return Task.FromResult(rows);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
