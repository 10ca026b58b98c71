using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;

using OpenTK.Graphics.OpenGL;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.Common;

using IFSRenderer.AvaloniaShell.Rendering;

using IFSEngine.Model;
using IFSEngine.Rendering;
using IFSEngine.Utility;

namespace IFSRenderer.AvaloniaShell;

/// <summary>
/// Drives the engine's <see cref="RendererGL"/> from a
/// dedicated render thread that keeps the GL context of the
/// shared <see cref="NativeWindow"/> current from startup
/// until exit.
/// <para>
/// The UI thread drives the renderer through
/// <see cref="Post"/> (fire-and-forget) and
/// <see cref="PostAsync"/> (awaitable). The render thread
/// pumps that queue, dispatches compute passes while not
/// paused, and periodically presents the accumulated image
/// by copying it into <see cref="FrameBuffer"/> under
/// <see cref="FrameLock"/>.
/// </para>
/// <para>
/// No GL calls happen on the UI thread.
/// </para>
/// </summary>
/// <seealso cref="IRenderQueue"/>
public sealed class RenderService : IRenderQueue, IDisposable
{
    // -----------------------------------------------------
    //
    //  Ownership
    //
    // -----------------------------------------------------

    private readonly BlockingCollection<Action> _queue
        = new();

    private readonly ManualResetEventSlim _started
        = new(false);

    private Thread? _thread;
    private NativeWindow? _window;

    /// <summary>
    /// Non-null once startup has completed. Touched only on
    /// the render thread afterwards.
    /// </summary>
    private RendererGL? _renderer;

    private IRenderer? _api;

    private volatile bool _running;
    private volatile bool _paused;
    private bool _disposed;

    /// <summary>
    /// Guards <see cref="FrameBuffer"/>.
    /// </summary>
    public object FrameLock { get; } = new();

    /// <summary>
    /// BGRA8, <see cref="FrameWidth"/> × <see cref="FrameHeight"/>.
    /// Swapped out for a freshly sized allocation whenever
    /// the render resolution changes.
    /// </summary>
    public byte[] FrameBuffer { get; private set; }
        = Array.Empty<byte>();

    public int FrameWidth { get; private set; }

    public int FrameHeight { get; private set; }

    /// <summary>
    /// Raised on the render thread after a fresh frame has
    /// landed in <see cref="FrameBuffer"/>. Subscribers must
    /// not touch GL.
    /// </summary>
    public event Action? FrameReady;

    /// <summary>
    /// Raised on the render thread when the engine throws.
    /// </summary>
    public event Action<Exception>? Failed;

    /// <summary>
    /// The exception that aborted startup, if any. Valid
    /// once <see cref="StartAsync"/> has returned.
    /// </summary>
    public Exception? StartupError { get; private set; }

    // -----------------------------------------------------
    //
    //  Plugin inventory
    //
    // -----------------------------------------------------

    public IFS Current { get; private set; }

    public IReadOnlyList<TransformPlugin> Transforms { get; private set; }
        = Array.Empty<TransformPlugin>();

    public IReadOnlyList<EffectPlugin> Effects { get; private set; }
        = Array.Empty<EffectPlugin>();

    public IReadOnlyList<string> IncludeSources { get; private set; }
        = Array.Empty<string>();

    // -----------------------------------------------------
    //
    //  Live counters — render thread writes, UI thread reads
    //
    // -----------------------------------------------------

    public ulong TotalIterations => _renderer?.TotalIterations ?? 0;

    /// <summary>
    /// <c>log₂(1 + totalIterations / pixelCount)</c>; 0
    /// before the renderer exists or has a histogram.
    /// </summary>
    public int IterationLevel
    {
        get
        {
            // Copied into a local so the null check and the reads below all use the same instance.
            var renderer = _renderer;

            if (renderer == null
             || renderer.HistogramWidth == 0)
                return 0;

            // Integer division, then Log2 of one plus the result. For example, 8,000,000
            // iterations on a 1000 × 1000 histogram gives 8 per pixel and Log2(9) = 3. The leading
            // 1 keeps the argument above zero, so the result is 0 rather than undefined when fewer
            // iterations than pixels have run.
            return BitOperations.Log2(
                1UL + renderer.TotalIterations
                    / (ulong)(renderer.HistogramWidth * renderer.HistogramHeight));
        }
    }

    /// <summary>Presents per second, measured over the last window.</summary>
    public double Fps { get; private set; }

    /// <summary>Iterations per second, measured over the last window.</summary>
    public double IterationSpeed { get; private set; }

    public int InvocationIters => _renderer?.InvocationIters ?? 0;

    public int WorkgroupCount => _renderer?.WorkgroupCount ?? 0;

    /// <summary>
    /// Read-out string for the settings view; set once the
    /// context is current on the render thread.
    /// </summary>
    public string GpuName { get; private set; } = "(not initialised)";

    // -----------------------------------------------------
    //
    //  Flow control
    //
    // -----------------------------------------------------

    /// <summary>
    /// Stops and restarts iteration without destroying GL
    /// state. Clearing the flag also clears
    /// <see cref="LastError"/>.
    /// </summary>
    public bool Paused
    {
        get => _paused;

        set
        {
            if (!value)
                LastError = null;

            _paused = value;
        }
    }

    /// <summary>
    /// The exception that last paused the service, or
    /// <c>null</c> once it has been resumed.
    /// </summary>
    public Exception? LastError { get; private set; }

    // -----------------------------------------------------
    //
    //  Startup
    //
    // -----------------------------------------------------

    /// <summary>
    /// Loads include / transform / post-effect plugins,
    /// spawns the render thread, creates the
    /// <see cref="RendererGL"/> and the
    /// <c>RendererGLAdapter</c>, and waits until the
    /// renderer reports ready.
    /// </summary>
    public async Task StartAsync(
        string libraryDir,
        string transformsDir)
    {
        var includeDir = Path.Combine(libraryDir, "Includes");
        var postFxDir  = Path.Combine(libraryDir, "PostEffects");

        var includeFiles = Directory.Exists(includeDir)
            ? Directory.GetFiles(includeDir)
            : Array.Empty<string>();

        var includes = await Task.WhenAll(
            includeFiles.Select(f => File.ReadAllTextAsync(f)));

        IncludeSources = includes.ToList();

        var includeNames = includeFiles
            .Select(Path.GetFileName)
            .ToList();

        var raw = await Task.WhenAll(Directory
            .GetFiles(transformsDir, "*.ifstf", SearchOption.AllDirectories)
            .Select(TransformPlugin.FromFile));

        // Transforms that name an include file which is missing are dropped silently. The names
        // compared here are file names only, without their directories.
        Transforms = raw
            .Where(t => t.IncludeUses.All(
                u => includeNames.Contains(u)))
            .ToList();

        var rawFx = Directory.Exists(postFxDir)
            ? await Task.WhenAll(
                Directory.GetFiles(
                    postFxDir, "*.ifsfx", SearchOption.AllDirectories)
                .Select(EffectPlugin.FromFile))
            : Array.Empty<EffectPlugin>();

        Effects = rawFx
            .Where(t => t.IncludeUses.All(
                u => includeNames.Contains(u)))
            .ToList();

        // Set before the thread starts; otherwise the loop would see false and exit at once, and
        // Post would drop commands.
        _running = true;

        _thread = new Thread(ThreadMain)
        {
            Name         = "IFSEngine GL",
            IsBackground = true,
        };

        _thread.Start();

        // Wait for the render thread's startup without
        // blocking the UI thread.

        await Task.Run(() => _started.Wait());

        // Startup errors on the render thread are raised again here on the caller's side, wrapped
        // as the inner exception.
        if (StartupError != null)
            throw new InvalidOperationException(
                "Renderer failed to start.", StartupError);
    }

    private void ThreadMain()
    {
        try
        {
            // Continuations of the engine's awaits are posted
            // back to this service's queue, so they run on the
            // thread that owns the GL context.
            SynchronizationContext.SetSynchronizationContext(
                new QueueSynchronizationContext(_queue));

            _window = Program.GlWindow;

            _window.Context.MakeCurrent();

            GpuName = GL.GetString(StringName.Renderer);

            _renderer = new RendererGL(_window.Context);
            _api      = new RendererGLAdapter(_renderer);

            // The engine's awaits post their continuations back to this queue through the
            // synchronization context, so blocking on the task without pumping would never let
            // them run; this pumps until Initialize completes.
            PumpUntilComplete(_renderer.Initialize(
                IncludeSources, Transforms, Effects));
        }
        catch (Exception ex)
        {
            // The error has to be stored before the event is set, because StartAsync reads
            // StartupError as soon as the wait returns.
            StartupError = ex;
            // No loop will run the queue, so later commands are dropped as after a stop.
            _running = false;
            _started.Set();
            return;
        }

        _started.Set();

        // -------------------------------------------------

        var present = Stopwatch.StartNew();
        var report  = Stopwatch.StartNew();

        int frames = 0;
        ulong prevIterations = 0;

        while (_running)
        {
            // Commands run before each dispatch, so parameter changes take effect before the next
            // compute pass.
            DrainQueue();

            // Dispose clears _running and then posts an empty action to wake the loop; this check
            // stops the loop from dispatching again after that wake-up.
            if (!_running)
                break;

            // The only check is Current being non-null; no other loaded-state flag is consulted
            // here.
            if (!_paused && Current != null)
            {
                try
                {
                    _renderer!.DispatchCompute();
                }
                catch (Exception ex)
                {
                    // An engine failure pauses iteration instead of ending the thread; setting
                    // Paused to false clears LastError and retries.
                    LastError = ex;
                    _paused   = true;
                    Failed?.Invoke(ex);
                }
            }
            else
            {
                // Nothing to do — don't spin while paused
                // or before the first fractal arrives.

                Thread.Sleep(5);
            }

            // Presents at most about 30 times per second (one every 33 ms or more) and never while
            // paused or with no fractal, so the last good frame stays on screen.
            if (present.ElapsedMilliseconds >= 33
             && Current != null
             && !_paused)
            {
                Present();
                frames++;
                present.Restart();
            }

            if (report.ElapsedMilliseconds >= 1000)
            {
                // Divides by the measured elapsed time rather than a fixed second, because the
                // loop checks the timer only between dispatches and can overshoot.
                double secs = report.ElapsedMilliseconds / 1000.0;

                Fps = frames / secs;

                ulong it = _renderer!.TotalIterations;

                // The counter can fall, for example when new parameters restart accumulation; the
                // speed then reads 0 for that window instead of underflowing the unsigned
                // difference.
                IterationSpeed = it >= prevIterations
                    ? (it - prevIterations) / secs
                    : 0;

                prevIterations = it;

                frames = 0;

                report.Restart();
            }
        }

        try
        {
            // Disposal is pumped like any other engine task, because its continuations also come
            // back through this queue.
            PumpUntilComplete(_renderer!.DisposeAsync().AsTask());
            // Releases the context so the window's other users can make it current after this
            // thread exits.
            _window!.Context.MakeNoneCurrent();
        }
        catch
        {
            // Ignore failures while handing back the context.
        }
    }

    /// <summary>
    /// Copies the current image into
    /// <see cref="FrameBuffer"/> and raises
    /// <see cref="FrameReady"/>. Render thread only.
    /// </summary>
    private void Present()
    {
        _renderer!.RenderImage();

        int width  = _renderer.HistogramWidth;
        int height = _renderer.HistogramHeight;

        if (width <= 0 || height <= 0)
            return;

        // The lock is held across the whole GPU read-back, so a UI reader never sees a
        // half-written frame or a size that disagrees with the buffer.
        lock (FrameLock)
        {
            int byteSize = width * height * 4;

            if (FrameBuffer.Length != byteSize)
                FrameBuffer = new byte[byteSize];

            var pin = GCHandle.Alloc(
                FrameBuffer, GCHandleType.Pinned);

            try
            {
                // The buffer stays pinned until the copy task has completed, because the engine
                // writes through the raw address; freeing the handle earlier would let the
                // collector move the array mid-copy.
                PumpUntilComplete(_renderer.CopyPixelDataToBitmap(
                    pin.AddrOfPinnedObject()));
            }
            finally
            {
                pin.Free();
            }

            // Width and height are set only after the copy, still inside the lock, so readers
            // always see dimensions that match the buffer contents.
            FrameWidth  = width;
            FrameHeight = height;
        }

        FrameReady?.Invoke();
    }

    // -----------------------------------------------------
    //
    //  Queue
    //
    // -----------------------------------------------------

    public void Post(Action<IRenderer> action)
    {
        // Once the service has stopped, commands are dropped silently rather than queued where
        // nothing would ever run them.
        if (!_running)
            return;

        _queue.Add(() =>
        {
            try
            {
                // Exceptions go to Failed and are not rethrown, so a bad command never kills the
                // render loop.
                action(_api!);
            }
            catch (Exception ex)
            {
                Failed?.Invoke(ex);
            }
        });
    }

    public Task PostAsync(Action<IRenderer> action)
    {
        // The completion is signalled from the render
        // thread; the awaiter must not run inline there.

        var tcs = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // _running is also false before StartAsync, so calls made then complete at once without
        // running the action.
        if (!_running)
        {
            // Nothing to wait for; report completion rather
            // than leaving the caller hanging.

            tcs.SetResult();
            return tcs.Task;
        }

        _queue.Add(() =>
        {
            try
            {
                action(_api!);
                tcs.TrySetResult();
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });

        return tcs.Task;
    }

    // -----------------------------------------------------
    //
    //  Commands
    //
    // -----------------------------------------------------

    /// <summary>
    /// Installs a new IFS and, for a valid viewport size,
    /// sets the display resolution to it and scales the
    /// histogram to the display.
    /// </summary>
    public void LoadFractal(IFS fractal, int viewportWidth, int viewportHeight)
    {
        // Set on the calling thread straight away, so the loop starts dispatching as soon as the
        // queued LoadParams has run.
        Current = fractal;

        Post(r =>
        {
            r.LoadParams(fractal);

            // A zero or negative viewport, such as a view not yet laid out, loads the parameters
            // but leaves the resolution as it was.
            if (viewportWidth > 0 && viewportHeight > 0)
            {
                _renderer!.SetDisplayResolution(viewportWidth, viewportHeight);

                r.SetHistogramScaleToDisplay();
            }
        });
    }

    public void SetViewport(int width, int height, bool fillViewport = true)
    {
        if (width <= 0 || height <= 0)
            return;

        Post(r =>
        {
            _renderer!.SetDisplayResolution(width, height);

            var fractal = Current;

            if (fillViewport && fractal != null)
            {
                // Changes the shared fractal object from the render thread; the UI sees the new
                // resolution on this same instance.
                fractal.ImageResolution = new(width, height);

                r.LoadParams(fractal);

                r.SetHistogramScale(1.0);
            }
            else
            {
                r.SetHistogramScaleToDisplay();
            }
        });
    }

    /// <summary>
    /// Renders the current fractal at the given size until
    /// the iteration level reaches
    /// <paramref name="targetLevel"/> and writes it to
    /// <paramref name="path"/>: raw histogram data for
    /// <i>.exr</i>, otherwise a PNG. The preview settings
    /// are restored afterwards.
    /// </summary>
    /// <param name="onLevel">
    /// Called on the render thread once per change of the
    /// iteration level, including the first.
    /// </param>
    /// <param name="metadata">
    /// The file's metadata; <c>null</c> for
    /// <see cref="ExportMetadata.Default"/>.
    /// </param>
    public Task ExportAsync(
        string path,
        int width,
        int height,
        int targetLevel,
        Action<int>? onLevel = null,
        ExportMetadata? metadata = null)
    {
        var tcs = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);

        _queue.Add(() =>
        {
            try
            {
                // Current is not checked for null here; with no fractal loaded the export fails
                // through the catch below.
                var fractal = Current;

                // Point the fractal at the export size for the
                // duration of the export.

                var previousSize = fractal.ImageResolution;
                var previousLevel = fractal.TargetIterationLevel;

                try
                {
                    fractal.ImageResolution = new(width, height);
                    fractal.TargetIterationLevel = targetLevel;

                    _renderer!.LoadParams(fractal);

                    _renderer.SetHistogramScale(1.0);

                    // Blocks the render thread until the level is reached, so other commands and
                    // presents wait the whole time.
                    AccumulateToLevel(
                        targetLevel,
                        () => IterationLevel,
                        _renderer.DispatchCompute,
                        onLevel);

                    _renderer.RenderImage();

                    if (path.EndsWith(
                        ".exr", StringComparison.OrdinalIgnoreCase))
                    {
                        // The lambda assigns the result during pumping; by the time the write below
                        // runs, hdr has been filled.
                        float[][][] hdr = null!;

                        PumpUntilComplete(
                            _renderer.ReadHistogramData()
                            .ContinueWith(
                                t => hdr = t.Result));

                        using var stream = File.Create(path);

                        OpenEXR.WriteStream(stream, hdr);
                    }
                    else
                    {
                        int w = _renderer.HistogramWidth;
                        int h = _renderer.HistogramHeight;

                        var pixels = new byte[w * h * 4];

                        var pin = GCHandle.Alloc(
                            pixels, GCHandleType.Pinned);

                        try
                        {
                            PumpUntilComplete(
                                _renderer.CopyPixelDataToBitmap(
                                    pin.AddrOfPinnedObject()));
                        }
                        finally
                        {
                            pin.Free();
                        }

                        var options = metadata ?? ExportMetadata.Default;

                        IFSRenderer.Shared.PngParams.SavePng(
                            path, pixels, w, h, fractal,
                            includeParams: options.IncludeParams,
                            saveMetadata: options.SaveMetadata,
                            author: options.Author,
                            createdUtc: options.CreatedUtc);
                    }
                }
                finally
                {
                    // Restore so the preview stays usable, also after a failed export.
                    fractal.ImageResolution = previousSize;
                    fractal.TargetIterationLevel = previousLevel;

                    _renderer!.LoadParams(fractal);

                    _renderer.SetHistogramScaleToDisplay();
                }

                tcs.TrySetResult();
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Renders the animation frame by frame into
    /// <paramref name="directory"/>, as <i>.exr</i> or
    /// <i>.png</i> files, or hands each frame to
    /// <paramref name="frameSink"/>.
    /// </summary>
    /// <remarks>
    /// The seed varies per frame so the accumulated noise
    /// does not repeat between frames; the frame count is
    /// duration × fps.
    /// </remarks>
    public Task ExportFramesAsync(
        string directory,
        int width,
        int height,
        int targetLevel,
        Action<int, int> onProgress,
        Func<bool> isCancelled,
        bool rawExr = false,
        Action<byte[], int, int>? frameSink = null)
    {
        var tcs = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);

        _queue.Add(() =>
        {
            try
            {
                var fractal = Current;

                var previousSize = fractal.ImageResolution;
                var previousLevel = fractal.TargetIterationLevel;

                // Clamped to at least 1, so a zero fps cannot make the frame duration below divide
                // by zero.
                int frameRate = Math.Max(fractal.Dopesheet.Fps, 1);

                // For example, 2.5 s at 24 fps gives 60 frames; any length still yields at least
                // one frame.
                int frameCount = Math.Max(
                    (int)Math.Round(
                        fractal.Dopesheet.Length.TotalSeconds * frameRate),
                    1);

                try
                {
                    fractal.ImageResolution = new(width, height);
                    fractal.TargetIterationLevel = targetLevel;

                    Directory.CreateDirectory(directory);

                    for (int frame = 0; frame < frameCount; frame++)
                    {
                        // Cancellation is checked only between frames; a frame already accumulating
                        // runs to its target level.
                        if (isCancelled())
                            break;

                        double seconds = frame / (double)frameRate;

                        fractal.EvaluateAt(
                            TimeOnly.FromTimeSpan(
                                TimeSpan.FromSeconds(seconds)));

                        // Each frame gets a different seed, its index, so the noise pattern changes
                        // from frame to frame.
                        _renderer!.Seed = (uint)frame;

                        _renderer.LoadParams(fractal);

                        _renderer.SetHistogramScale(1.0);

                        // The level may be animated: each frame is finished at its own.
                        AccumulateToLevel(
                            (int)Math.Ceiling(fractal.TargetIterationLevel),
                            () => IterationLevel,
                            _renderer.DispatchCompute);

                        _renderer.RenderImage();

                        if (rawExr)
                        {
                            // 32-bit float, unscaled histogram data.

                            float[][][] hdr = null!;

                            PumpUntilComplete(
                                _renderer.ReadHistogramData()
                                .ContinueWith(t => hdr = t.Result));

                            using var stream = File.Create(
                                Path.Combine(
                                    directory,
                                    $"frame_{frame:D5}.exr"));

                            OpenEXR.WriteStream(stream, hdr);
                        }
                        else
                        {
                            int w = _renderer.HistogramWidth;
                            int h = _renderer.HistogramHeight;

                            var pixels = new byte[w * h * 4];

                            var pin = GCHandle.Alloc(
                                pixels, GCHandleType.Pinned);

                            try
                            {
                                PumpUntilComplete(
                                    _renderer.CopyPixelDataToBitmap(
                                        pin.AddrOfPinnedObject()));
                            }
                            finally
                            {
                                pin.Free();
                            }

                            // Either the sink takes the frame or it
                            // is written as a PNG file.

                            if (frameSink != null)
                            {
                                frameSink(pixels, w, h);
                            }
                            else
                            {
                                // No metadata for animation frames.

                                IFSRenderer.Shared.PngParams.SavePng(
                                    Path.Combine(
                                        directory,
                                        $"frame_{frame:D5}.png"),
                                    pixels, w, h, null);
                            }
                        }

                        // Reports frames finished so far, counting from 1.
                        onProgress?.Invoke(frame + 1, frameCount);
                    }
                }
                finally
                {
                    // Restored also after a failed export, so the preview stays usable.
                    fractal.ImageResolution = previousSize;
                    fractal.TargetIterationLevel = previousLevel;

                    _renderer!.LoadParams(fractal);

                    _renderer.SetHistogramScaleToDisplay();
                }

                tcs.TrySetResult();
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Changes the compute dispatch shape on the render
    /// thread; the returned task completes once the change
    /// has been applied.
    /// </summary>
    public Task SetWorkgroupCountAsync(int count)
    {
        return PostAsync(r =>
        {
            PumpUntilComplete(r.SetWorkgroupCount(count));
        });
    }

    /// <summary>
    /// Reloads include and plugin sources from disk and
    /// pushes them to the engine.
    /// </summary>
    public async Task ReloadPluginsAsync(
        string libraryDir,
        string transformsDir)
    {
        var includeDir   = Path.Combine(libraryDir, "Includes");
        var postFxDir    = Path.Combine(libraryDir, "PostEffects");

        var includeFiles = Directory.Exists(includeDir)
            ? Directory.GetFiles(includeDir)
            : Array.Empty<string>();

        var readIncludes = await Task.WhenAll(
            includeFiles.Select(f => File.ReadAllTextAsync(f)));

        var includes = readIncludes.ToList();

        var includeNames = includeFiles
            .Select(Path.GetFileName)
            .ToList();

        var raw = await Task.WhenAll(Directory
            .GetFiles(transformsDir, "*.ifstf", SearchOption.AllDirectories)
            .Select(TransformPlugin.FromFile));

        var transforms = raw
            .Where(t => t.IncludeUses.All(
                u => includeNames.Contains(u)))
            .ToList();

        var rawFx = Directory.Exists(postFxDir)
            ? await Task.WhenAll(
                Directory.GetFiles(
                    postFxDir, "*.ifsfx", SearchOption.AllDirectories)
                .Select(EffectPlugin.FromFile))
            : Array.Empty<EffectPlugin>();

        var effects = rawFx
            .Where(t => t.IncludeUses.All(
                u => includeNames.Contains(u)))
            .ToList();

        // Plugins are swapped on the render thread, so the engine never compiles against a
        // half-updated set.
        await PostAsync(r =>
        {
            PumpUntilComplete(_renderer!.LoadPlugins(
                includes, transforms, effects));

            IncludeSources = includes;
            Transforms     = transforms;
            Effects        = effects;

            Current?.ReloadPlugins(transforms, effects);

            // Reload the fractal so it uses the new plugins.

            if (Current != null)
                r.LoadParams(Current);
        });
    }

    /// <summary>
    /// Renders <paramref name="candidate"/> at the given size
    /// until the iteration level reaches
    /// <paramref name="level"/>, then restores the current
    /// fractal, if any. Returns the BGRA pixel data.
    /// </summary>
    public Task<byte[]> RenderThumbnailAsync(
        IFS candidate, int width, int height, int level)
    {
        var tcs = new TaskCompletionSource<byte[]>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        _queue.Add(() =>
        {
            try
            {
                // Captured before the candidate replaces the loaded parameters, so the work
                // fractal can be loaded again afterwards.
                var current = Current;

                candidate.ImageResolution = new(width, height);

                _renderer!.LoadParams(candidate);

                _renderer.SetHistogramScale(1.0);

                // Unlike the exports, this loop checks the level before dispatching, so a level
                // already met does no work.
                while (IterationLevel < level)
                    _renderer.DispatchCompute();

                _renderer.RenderImage();

                int w = _renderer.HistogramWidth;
                int h = _renderer.HistogramHeight;

                var pixels = new byte[w * h * 4];

                var pin = GCHandle.Alloc(
                    pixels, GCHandleType.Pinned);

                try
                {
                    PumpUntilComplete(
                        _renderer.CopyPixelDataToBitmap(
                            pin.AddrOfPinnedObject()));
                }
                finally
                {
                    pin.Free();
                }

                // Restore the work fractal, if one is loaded.

                if (current != null)
                {
                    _renderer.LoadParams(current);

                    _renderer.SetHistogramScaleToDisplay();
                }

                tcs.TrySetResult(pixels);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });

        return tcs.Task;
    }

    // -----------------------------------------------------
    //
    //  Queue pumping
    //
    // -----------------------------------------------------

    private void DrainQueue()
    {
        while (_queue.TryTake(out var action))
            action();
    }

    /// <summary>
    /// Runs posted actions until <paramref name="task"/>
    /// completes, so continuations posted to this thread's
    /// synchronization context can run.
    /// </summary>
    private void PumpUntilComplete(Task task)
    {
        while (!task.IsCompleted)
        {
            if (_queue.TryTake(out var action, 5))
                action();
        }

        // Rethrows the task's exception, or its cancellation, on the render thread; a failed
        // engine call therefore surfaces in the caller's catch rather than being lost.
        task.GetAwaiter().GetResult();
    }

    // -----------------------------------------------------
    //
    //  Cleanup
    //
    // -----------------------------------------------------

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _running  = false;

        try
        {
            // An empty action wakes a render thread that is blocked in a timed take while pumping.
            _queue.Add(() => { });
        }
        catch (ObjectDisposedException)
        {
        }

        // Waits at most 3 s; a thread still busy after that (a long export) keeps its queue, which
        // it goes on using until it ends.
        if (_thread?.Join(3000) == false)
            return;

        _queue.Dispose();
        _started.Dispose();
    }

    /// <summary>
    /// Dispatches iterations until
    /// <paramref name="level"/> reaches
    /// <paramref name="targetLevel"/>, firing
    /// <paramref name="onLevel"/> whenever the level changes,
    /// including after the first dispatch.
    /// </summary>
    internal static void AccumulateToLevel(
        int targetLevel,
        Func<int> level,
        Action dispatch,
        Action<int>? onLevel = null)
    {
        // Starting at -1, which no real level can be, makes the first dispatch always report.
        int previous = -1;
        int current;

        // Runs at least one dispatch even when the target is already met or is 0.
        do
        {
            dispatch();

            current = level();

            if (current != previous)
            {
                previous = current;

                onLevel?.Invoke(current);
            }
        }
        while (current < targetLevel);
    }

    // -----------------------------------------------------
    //
    //  Synchronization context
    //
    // -----------------------------------------------------

    /// <summary>
    /// Posts callbacks to the service queue; sends run
    /// inline.
    /// </summary>
    private sealed class QueueSynchronizationContext : SynchronizationContext
    {
        private readonly BlockingCollection<Action> _target;

        public QueueSynchronizationContext(BlockingCollection<Action> target)
        {
            _target = target;
        }

        public override void Post(SendOrPostCallback d, object? state)
        {
            _target.Add(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object? state)
        {
            // Send runs on the caller's thread, not the render thread.
            d(state);
        }
    }
}
