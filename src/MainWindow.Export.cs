/*
 * Connects the main window to the renderer service for settings, animation, export and plugins. It
 * pushes saved settings into the controls and posts renderer changes through `_service`, and it
 * lists the current fractal's animatable parameters. Clip and video exports share one flow: the
 * overlay and cancel button are shown and `_exportCancelled` is reset, then `ExportFramesAsync`
 * renders frames while reading that flag, and a `finally` block hides the UI again. Frames either
 * stream into an `FfmpegFramePipe` or land on disk, where `EncodeWithFfmpeg` encodes them
 * afterwards using arguments tokenised by `SplitArgs`.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using IFSEngine.Model;
using IFSRenderer.AvaloniaShell.Controls;
using IFSRenderer.AvaloniaShell.Rendering;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell;

public partial class MainWindow : Window
{
    void ApplySettings()
    {
        // `_syncingUi` stays raised only while the controls are being assigned, and the `finally`
        // lowers it even if a setter throws.
        _syncingUi = true;
        try
        {
            InvertY.IsChecked = _settings.InvertAxisY;
            // Out-of-range stored sensitivity is pulled into the slider's range, so 25 shows as 10
            // and 0 shows as 0.1.
            Sensitivity.Value = Math.Clamp(_settings.Sensitivity, 0.1, 10.0);
        }
        finally
        {
            _syncingUi = false;
        }
        // The settings are copied into locals so the posted lambdas use the values read now, not
        // whatever `_settings` holds when they run.
        var framerate = _settings.TargetFramerate;
        var workgroups = _settings.WorkgroupCount;
        var perceptual = _settings.PerceptuallyUniformUpdates;
        _service.Post(r => r.EnablePerceptualUpdates = perceptual);
        _service.Post(r =>
        {
            r.TargetFramerate = framerate;
            // `SetWorkgroupCount` is called only when the count actually differs from the
            // renderer's current one.
            if (r.WorkgroupCount != workgroups)
                r.SetWorkgroupCount(workgroups);
        });
    }

    // The animatable parameters of the current fractal: the core env params, every node's
    // base parameters and the post effects' real params.
    private IReadOnlyList<AnimatableParam> BuildAnimatableParams()
    {
        var ifs = _service.Current;
        var result = new List<AnimatableParam>();
        // With no fractal loaded the list is empty.
        if (ifs == null)
            return result;
        // Each entry pairs a display label with a path string; core parameters use their bare name
        // as both.
        foreach (var n in new[] { "Brightness", "Gamma", "GammaThreshold", "Vibrancy", "FogEffect", "Entropy" })
            result.Add(new AnimatableParam(n, n));
        foreach (var n in new[] { "FieldOfView", "FocusDistance", "Aperture", "DepthOfField" })
            result.Add(new AnimatableParam("Camera " + n, "Camera." + n));
        foreach (var ax in new[] { "X", "Y", "Z" })
            result.Add(new AnimatableParam("Camera position " + ax, "Camera.Position." + ax));
        foreach (var it in ifs.Iterators)
        {
            // The label falls back from the iterator's own name to its transform's name, then to
            // "iterator".
            var nodeName = !string.IsNullOrWhiteSpace(it.Name) ? it.Name : it.Transform?.Name ?? "iterator";
            var p = $"Node[{it.Id}]";
            foreach (var n in new[] { "BaseWeight", "Opacity", "ColorIndex", "ColorSpeed", "Mix", "Add", "StartWeight" })
                result.Add(new AnimatableParam($"{nodeName} · {n}", $"{p}.{n}"));
            // Paths are keyed by the iterator's Id, so an iterator with Id 3 and real param
            // "scale" yields path `Node[3].RealParams.[scale]`.
            foreach (var key in it.RealParams.Keys)
                result.Add(new AnimatableParam($"{nodeName} · {key}", $"{p}.RealParams.[{key}]"));
            // Each vec3 parameter expands into three entries, one per axis, ending in `.X`, `.Y`
            // and `.Z`.
            foreach (var key in it.Vec3Params.Keys)
                foreach (var ax in new[] { "X", "Y", "Z" })
                    result.Add(new AnimatableParam($"{nodeName} · {key}.{ax}", $"{p}.Vec3Params.[{key}].{ax}"));
        }
        foreach (var layer in ifs.PostEffects)
        {
            var p = $"PostFx[{layer.Id}]";
            foreach (var key in layer.RealParams.Keys)
                result.Add(new AnimatableParam($"{layer.Effect?.Name} · {key}", $"{p}.RealParams.[{key}]"));
        }
        return result;
    }

    async Task<string?> PickChannelCsv()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import animation channels", AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("CSV") { Patterns = ["*.csv"] }],
        });
        // A cancelled picker gives an empty list, reported as null.
        return files.Count == 0 ? null : files[0].Path.LocalPath;
    }

    async Task<string?> PickAudioFile()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Load audio", AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Audio") { Patterns = ["*.wav", "*.flac", "*.mp3", "*.ogg", "*.m4a"] }],
        });
        return files.Count == 0 ? null : files[0].Path.LocalPath;
    }

    /// <summary>
    /// Renders the dopesheet as a frame sequence into a chosen folder, or streams it into ffmpeg
    /// when video export is enabled in settings.
    /// </summary>
    private async Task ExportClip()
    {
        var ifs = _service.Current;
        if (ifs == null)
            return;
        var folder = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose an output folder for the frame sequence", AllowMultiple = false,
        });
        if (folder.Count == 0)
            return;
        var dir = folder[0].Path.LocalPath;
        // Empty size boxes fall back to 1920x1080.
        var width = (int)(ExportWidth.Value ?? 1920);
        var height = (int)(ExportHeight.Value ?? 1080);
        var level = (int)QualitySlider.Value;

        OverlayText.IsVisible = true;
        OverlayText.Text = "Rendering clip…";
        _exportCancelled = false;
        BtnCancelExport.IsVisible = true;
        bool exr = _settings.IsRawFrameExportEnabled;
        // Raw (exr) frames switch off piping, because the pipe is fed the rendered bgra frames and
        // the video path expects png-style frames.
        bool pipeToVideo = _settings.IsExportVideoFileEnabled && !exr;
        // Pipe-to-video: frames stream into ffmpeg instead of landing as pngs on disk.
        FfmpegFramePipe? pipe = null;
        try
        {
            if (pipeToVideo)
            {
                // The output extension is derived from the ffmpeg arguments, and the file is
                // always named "animation" inside the chosen folder.
                var outputPath = System.IO.Path.Combine(dir, "animation" + FfmpegFramePipe.ExtensionFor(_settings.FfmpegArgs));
                pipe = new FfmpegFramePipe(_settings.FfmpegPath, _settings.FfmpegArgs, outputPath, AnimationView.AudioPath, ifs.Dopesheet.Length.TotalSeconds);
                // The frame rate is forced to at least 1, so a dopesheet with Fps 0 still starts
                // the encoder.
                pipe.Start(width, height, Math.Max(ifs.Dopesheet.Fps, 1));
                OverlayText.Text = "Encoding clip…";
            }
            // Progress is posted to the UI thread; the predicate lets the renderer poll the cancel
            // flag; with a pipe, each frame's bgra buffer is written to ffmpeg.
            await _service.ExportFramesAsync(dir, width, height, level,
                (frame, total) => Avalonia.Threading.Dispatcher.UIThread.Post(() => OverlayText.Text = $"Rendering frame {frame}/{total}  ({width}x{height}, level {level})"),
                () => _exportCancelled,
                exr,
                pipe == null ? null : (bgra, _, _) => pipe.Write(bgra));
            if (pipeToVideo)
            {
                OverlayText.Text = "Finishing video…";
                // `Finish` returns an error text, or null on success; the status distinguishes a
                // failure, a partial cancelled video and a complete one.
                var error = pipe!.Finish();
                StatusText.Text = error != null ? "Video encoding failed: " + error :
                    _exportCancelled ? $"Cancelled — wrote the first {pipe.FramesWritten} frames to {pipe.OutputPath}" : "Wrote " + pipe.OutputPath;
            }
            else
                StatusText.Text = _exportCancelled ? "Frame render cancelled — frames written so far are in " + dir
                    : exr && _settings.IsExportVideoFileEnabled ? "Rendered exr frames to " + dir + " — video encoding needs png frames"
                    : "Rendered frames to " + dir;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Clip render failed: " + ex.Message;
        }
        finally
        {
            // The pipe is disposed on every exit path, including after an exception from `Start`
            // or the renderer.
            pipe?.Dispose();
            OverlayText.IsVisible = false;
            BtnCancelExport.IsVisible = false;
        }
    }

    // "Export video…": renders the frame range and writes the video in the chosen encoding.
    // "Keep frames" renders png frames into the output folder first and encodes them afterwards.
    private async Task ExportVideo()
    {
        var ifs = _service.Current;
        if (ifs == null)
            return;
        var width = (int)(ExportWidth.Value ?? 1920);
        var height = (int)(ExportHeight.Value ?? 1080);
        var level = (int)QualitySlider.Value;
        var fps = Math.Max(ifs.Dopesheet.Fps, 1);
        var rawFrames = _settings.IsRawFrameExportEnabled;

        // The dialog supplies the output path, ffmpeg args and the "Keep frames" choice; null
        // means the user cancelled.
        var choice = await Dialogs.ShowVideoExport(this, _settings, ifs.Title, width, height, rawFrames, AnimationView.AudioPath);
        if (choice == null)
            return;
        // A bare file name or a root path gives no directory, so the export stops before
        // rendering.
        var dir = System.IO.Path.GetDirectoryName(choice.OutputPath);
        if (string.IsNullOrWhiteSpace(dir))
        {
            StatusText.Text = "Video export needs a full output path.";
            return;
        }
        // The output folder is created if missing, since frames are written there in either mode.
        Directory.CreateDirectory(dir);

        OverlayText.IsVisible = true;
        OverlayText.Text = "Rendering clip…";
        _exportCancelled = false;
        BtnCancelExport.IsVisible = true;
        FfmpegFramePipe? pipe = null;
        try
        {
            // Frames stream into ffmpeg as they render, unless "Keep frames" asks for them on disk.
            if (!choice.KeepFrames)
            {
                pipe = new FfmpegFramePipe(_settings.FfmpegPath, choice.Args, choice.OutputPath,
                    AnimationView.AudioPath, ifs.Dopesheet.Length.TotalSeconds);
                pipe.Start(width, height, fps);
                OverlayText.Text = "Encoding clip…";
            }
            // The raw flag is fixed to false here, so this path never renders exr frames.
            await _service.ExportFramesAsync(dir, width, height, level,
                (frame, total) => Avalonia.Threading.Dispatcher.UIThread.Post(() => OverlayText.Text = $"Rendering frame {frame}/{total}  ({width}x{height}, level {level})"),
                () => _exportCancelled,
                false,
                pipe == null ? null : (bgra, _, _) => pipe.Write(bgra));
            // In piped mode the work ends here, and the encode-afterwards step below is skipped.
            if (pipe != null)
            {
                OverlayText.Text = "Finishing video…";
                var processError = pipe.Finish();
                StatusText.Text = processError != null ? "Video encoding failed: " + processError :
                    _exportCancelled ? $"Cancelled — wrote the first {pipe.FramesWritten} frames to {pipe.OutputPath}" : "Wrote " + pipe.OutputPath;
                return;
            }
            // A cancelled keep-frames export leaves the partial frames and does not encode them.
            if (_exportCancelled)
            {
                StatusText.Text = "Cancelled — frames written so far are in " + dir;
                return;
            }
            OverlayText.Text = "Encoding video…";
            // ffmpeg runs only after every frame is on disk, reading them from `dir`.
            var (ok, error) = await EncodeWithFfmpeg(dir, fps, choice.OutputPath);
            StatusText.Text = ok ? $"Wrote {choice.OutputPath} (frames kept in {dir})" : "Video encoding failed: " + error;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Video export failed: " + ex.Message;
        }
        finally
        {
            pipe?.Dispose();
            OverlayText.IsVisible = false;
            BtnCancelExport.IsVisible = false;
        }
    }

    /// <summary>
    /// Encodes the png sequence in `dir` and reports success or a one-line error; it never throws.
    /// With fps 30 and 12.5 s of audio the arguments are `-y -framerate 30 -i frame_%05d.png -i
    /// &lt;audio&gt; -t 12.5 &lt;encode args&gt; &lt;output&gt;`.
    /// </summary>
    private async Task<(bool Ok, string? Error)> EncodeWithFfmpeg(string dir, int fps, string outputPath)
    {
        // An empty ffmpeg path in settings falls back to resolving `ffmpeg` by name.
        var psi = new System.Diagnostics.ProcessStartInfo(
            string.IsNullOrWhiteSpace(_settings.FfmpegPath) ? "ffmpeg" : _settings.FfmpegPath)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            WorkingDirectory = dir,
        };
        // `-y` overwrites an existing output file, and the input pattern is resolved against the
        // working directory set above.
        foreach (var a in new[] { "-y", "-framerate", fps.ToString(), "-i", "frame_%05d.png" })
            psi.ArgumentList.Add(a);
        // The loaded audio is muxed in, cut at the clip's length as the piped export does.
        if (AnimationView.AudioPath is { } audio)
            foreach (var a in new[] { "-i", audio, "-t", _service.Current!.Dopesheet.Length.TotalSeconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) })
                psi.ArgumentList.Add(a);
        var encodeArgs = _settings.FfmpegArgs;
        // Blank custom args fall back to the pipe's default encoding arguments.
        if (string.IsNullOrWhiteSpace(encodeArgs))
            encodeArgs = FfmpegFramePipe.DefaultArgs;
        foreach (var a in SplitArgs(encodeArgs))
            psi.ArgumentList.Add(a);
        psi.ArgumentList.Add(outputPath);
        try
        {
            using var process = System.Diagnostics.Process.Start(psi);
            if (process == null)
                return (false, "Frames rendered, but ffmpeg could not be started.");
            // stderr is drained before waiting for exit, so ffmpeg cannot block on a full stderr
            // buffer while this method waits.
            var stderr = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            // On a nonzero exit only the last non-empty stderr line is reported.
            return process.ExitCode == 0 ? (true, null) : (false, "Frames rendered; ffmpeg failed: " + stderr.Split('\n').LastOrDefault(l => l.Length > 0));
        }
        catch (Exception ex)
        {
            // A start failure, such as a missing executable, is returned as an error instead of
            // propagating.
            return (false, "Frames rendered, but ffmpeg is unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// Renders a still at the export size to a temp png and places that file on the clipboard.
    /// </summary>
    private async Task ExportToClipboard()
    {
        if (_service.Current == null || Clipboard == null)
            return;
        var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            string.Join('-', ("ifsrenderer-" + _service.Current.Title + ".png").Split(System.IO.Path.GetInvalidFileNameChars())));
        var width = (int)(ExportWidth.Value ?? 1920);
        var height = (int)(ExportHeight.Value ?? 1080);
        var level = (int)QualitySlider.Value;
        OverlayText.IsVisible = true;
        OverlayText.Text = $"Rendering {width}x{height} for the clipboard…";
        try
        {
            // The settings metadata is passed into the export along with the temp path.
            await _service.ExportAsync(tempPath, width, height, level, null, MetadataFromSettings());
            // The rendered image goes on the clipboard as a file list.
            var file = new System.IO.FileInfo(tempPath).FullName;
            var data = new DataObject();
            // The path is made absolute before it goes on the clipboard, as the storage item that
            // the Files format holds.
            data.Set(DataFormats.Files, new[] { await StorageProvider.TryGetFileFromPathAsync(file) });
            await Clipboard.SetDataObjectAsync(data);
            StatusText.Text = "Rendered image copied to the clipboard";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Clipboard export failed: " + ex.Message;
        }
        finally
        {
            OverlayText.IsVisible = false;
        }
    }

    // Command line split: tokens separated by whitespace, single or double quotes group a token.
    private static IEnumerable<string> SplitArgs(string text)
    {
        // Tokens are built in one buffer. Quote characters are dropped but switch quoted mode, so
        // `-vf "scale=1280:-2"` yields `-vf` and `scale=1280:-2`, and `a"b c"d` yields `ab cd`.
        var current = new System.Text.StringBuilder();
        char quote = '\0';
        foreach (var c in text)
        {
            if (quote != '\0')
            {
                // Inside quotes only the same quote character closes the group, so a single quote
                // inside double quotes is kept literally.
                if (c == quote)
                    quote = '\0';
                else
                    current.Append(c);
            }
            else if (c is '"' or '\'')
                quote = c;
            else if (char.IsWhiteSpace(c))
            {
                // Whitespace runs and empty quotes never produce empty tokens, since only a
                // non-empty buffer is yielded.
                if (current.Length > 0)
                {
                    yield return current.ToString();
                    current.Clear();
                }
            }
            else
                current.Append(c);
        }
        // An unclosed quote still yields whatever was collected after it as the final token.
        if (current.Length > 0)
            yield return current.ToString();
    }

    private async Task ShowGenerator()
    {
        // The generator reads the main window's current fractal through a callback, so it always
        // sees the document at the time it asks.
        var window = new GeneratorWindow(_service)
        {
            CurrentFractal = () => _service.Current,
        };
        window.SendToMain += fractal =>
        {
            // A fractal sent back from the generator is loaded the same way as any other document,
            // with null as the second argument.
            LoadFractal(fractal, null);
            StatusText.Text = "Loaded a generated fractal";
        };
        await window.ShowDialog(this);
    }

    // Opens a folder in the system's file browser.
    private void OpenDirectory(string path)
    {
        // The message names the plugin directory whatever path was passed.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            StatusText.Text = "Plugin directory not found";
            return;
        }
        try
        {
            // Shell execution hands the folder to the system's default handler rather than running
            // it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open the folder: " + ex.Message;
        }
    }

    // Opens a plugin's source file in the default editor.
    private void OpenPluginSource(string path, string what)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            StatusText.Text = "No " + what + " source file to open";
            return;
        }
        // The file path is handed to `Dialogs.OpenUrl`, so it opens with whatever the system
        // associates with that file.
        Dialogs.OpenUrl(path);
        StatusText.Text = "Opened " + Path.GetFileName(path) + " — use Reload plugins after editing";
    }

    // Recompile the transform/effect libraries and refresh the dropdowns.
    private async Task ReloadPlugins()
    {
        try
        {
            // The dropdowns and the transform browser are refilled only after the reload has
            // completed.
            await _service.ReloadPluginsAsync(AssetPaths.Library, AssetPaths.Transforms);
            TransformCombo.ItemsSource = _service.Transforms.Select(t => t.Name).ToList();
            PostFxAddCombo.ItemsSource = _service.Effects.Select(t => t.Name).ToList();
            TransformBrowserView.SetTransforms(_service.Transforms);
            // If a document is loaded, rebuild its node rows, post-effect rows, node editor and
            // timeline against the reloaded plugins.
            if (_service.Current != null)
            {
                // Rows are rebuilt against the reloaded plugin lists.
                RebuildIteratorList(_service.Current);
                RebuildPostFxList(_service.Current);
                NodeEditorView.InvalidateVisual();
                AnimationView.RefreshParams();
            }
            // The counts come from the service's lists after the reload.
            StatusText.Text = $"Reloaded {_service.Transforms.Count} transforms and {_service.Effects.Count} effects";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Plugin reload failed: " + ex.Message;
        }
    }
}
