using IFSEngine.Model;

namespace IFSRenderer.AvaloniaShell.Rendering;

/// <summary>
/// The slice of the renderer API the Avalonia viewport needs.
/// </summary>
public interface IRenderer
{
    // Parameter/buffer lifecycle.
    void LoadParams(IFS ifs);
    /// <summary>
    /// These mark GPU buffers for rebuild after the matching data changes.
    /// </summary>
    void InvalidateParamsBuffer();
    void InvalidateHistogramBuffer();
    void InvalidatePaletteBuffer();

    // Histogram placement.
    void SetHistogramScale(double scale);
    void SetHistogramScaleToDisplay();

    bool MarkAreaInFocus { get; set; }
    bool EnableDE { get; set; }
    int DEMaxRadius { get; set; }
    double DEPower { get; set; }
    double DEThreshold { get; set; }
    int MaxFilterRadius { get; set; }
    bool EnablePerceptualUpdates { get; set; }

    int TargetFramerate { get; set; }

    // GPU work rate.
    int WorkgroupCount { get; }
    /// <summary>
    /// Async because the change has to reach the GPU side; await it before reading WorkgroupCount.
    /// </summary>
    Task SetWorkgroupCount(int count);
}
