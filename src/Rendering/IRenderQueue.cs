using IFSEngine.Model;

namespace IFSRenderer.AvaloniaShell.Rendering;

/// <summary>
/// Facade over the renderer used by the UI.
/// </summary>
public interface IRenderQueue : IDisposable
{
    Task StartAsync(string libraryDir, string transformsDir);

    Task ReloadPluginsAsync(string libraryDir, string transformsDir);

    IReadOnlyList<TransformPlugin> Transforms { get; }
    IReadOnlyList<EffectPlugin> Effects { get; }

    /// <summary>The fractal currently loaded into the renderer.</summary>
    IFS? Current { get; }

    /// <summary>
    /// The viewport size is passed with the fractal so the first frame can be sized before any
    /// SetViewport call.
    /// </summary>
    void LoadFractal(IFS fractal, int viewportWidth, int viewportHeight);

    /// <summary>Run <paramref name="action"/> on the render thread (fire-and-forget).</summary>
    void Post(Action<IRenderer> action);
    /// <summary>Run <paramref name="action"/> on the render thread and await it.</summary>
    Task PostAsync(Action<IRenderer> action);

    void SetViewport(int width, int height, bool fillViewport = true);

    /// <summary>Guards <see cref="FrameBuffer"/>. Hold it while reading the pixels.</summary>
    object FrameLock { get; }
    /// <summary>Latest framebuffer. Read it under <see cref="FrameLock"/>.</summary>
    byte[]? FrameBuffer { get; }
    /// <summary>
    /// Frame size in pixels; pair it with FrameBuffer under FrameLock so the dimensions match the
    /// pixels read.
    /// </summary>
    int FrameWidth { get; }
    int FrameHeight { get; }

    /// <summary>
    /// Handlers must not assume they run on the UI thread; the interface does not say which thread
    /// raises it.
    /// </summary>
    event Action FrameReady;
    event Action<Exception> Failed;

    // --- read-only status for an info display ---
    string GpuName { get; }
    Exception? LastError { get; }
    ulong TotalIterations { get; }
    int IterationLevel { get; }
    double Fps { get; }
    double IterationSpeed { get; }
    int InvocationIters { get; }
    int WorkgroupCount { get; }

    /// <summary>
    /// Reads and writes go through the property; callers should not touch the renderer directly to
    /// pause.
    /// </summary>
    bool Paused { get; set; }

    Task SetWorkgroupCountAsync(int count);
    Task ExportAsync(string path, int width, int height, int targetLevel, Action<int>? onLevel = null, ExportMetadata? metadata = null);
    /// <summary>
    /// isCancelled is polled by the implementation; onProgress receives two integers, and
    /// frameSink, when given, receives each frame's bytes with its width and height.
    /// </summary>
    Task ExportFramesAsync(string directory, int width, int height, int targetLevel, Action<int, int> onProgress, Func<bool> isCancelled, bool rawExr = false, Action<byte[], int, int>? frameSink = null);

    Task<byte[]> RenderThumbnailAsync(IFS candidate, int width, int height, int level);
}
