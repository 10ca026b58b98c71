/*
 * Wraps a single RendererGL and satisfies IRenderer by passing each method call and property
 * access straight to it, keeping no state of its own.
 */
using System.Threading.Tasks;
using IFSEngine.Model;
using IFSEngine.Rendering;

namespace IFSRenderer.AvaloniaShell.Rendering;

/// <summary>
/// Adapts the engine's OpenGL renderer to the shell seam, forwarding configuration
/// straight through.
/// </summary>
public sealed class RendererGLAdapter : IRenderer
{
    /// <summary>
    /// The only forwarding target; it is assigned once in the constructor and never replaced.
    /// </summary>
    private readonly RendererGL _renderer;

    public RendererGLAdapter(RendererGL renderer) => _renderer = renderer;

    public void LoadParams(IFS ifs) => _renderer.LoadParams(ifs);

    public void InvalidateParamsBuffer() => _renderer.InvalidateParamsBuffer();

    public void InvalidateHistogramBuffer() => _renderer.InvalidateHistogramBuffer();

    public void InvalidatePaletteBuffer() => _renderer.InvalidatePaletteBuffer();

    public void SetHistogramScale(double scale) => _renderer.SetHistogramScale(scale);

    public void SetHistogramScaleToDisplay() => _renderer.SetHistogramScaleToDisplay();

    /// <summary>
    /// Each getter and setter reads or writes the renderer's own value directly, so the adapter
    /// holds no copy that could drift out of step.
    /// </summary>
    public bool MarkAreaInFocus { get => _renderer.MarkAreaInFocus; set => _renderer.MarkAreaInFocus = value; }

    public bool EnableDE { get => _renderer.EnableDE; set => _renderer.EnableDE = value; }

    public int DEMaxRadius { get => _renderer.DEMaxRadius; set => _renderer.DEMaxRadius = value; }

    public double DEPower { get => _renderer.DEPower; set => _renderer.DEPower = value; }

    public double DEThreshold { get => _renderer.DEThreshold; set => _renderer.DEThreshold = value; }

    public int MaxFilterRadius { get => _renderer.MaxFilterRadius; set => _renderer.MaxFilterRadius = value; }

    public bool EnablePerceptualUpdates { get => _renderer.EnablePerceptualUpdates; set => _renderer.EnablePerceptualUpdates = value; }

    public int TargetFramerate { get => _renderer.TargetFramerate; set => _renderer.TargetFramerate = value; }

    public int WorkgroupCount => _renderer.WorkgroupCount;

    /// <summary>
    /// Returns the renderer's Task unchanged, so awaiting it waits on the renderer's own work.
    /// </summary>
    public Task SetWorkgroupCount(int count) => _renderer.SetWorkgroupCount(count);
}
