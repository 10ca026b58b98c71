using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IFSRenderer.AvaloniaShell;

/// <summary>
/// Feeds raw BGRA frames to an external ffmpeg process over stdin and, when the export is
/// animated, muxes in the track the frames were rendered against: the render loop
/// rasterises off-screen with the clock pinned to f/fps, so ffmpeg's own output clock lines up
/// with the audio muxed here from the same time base.
/// </summary>
internal sealed class FfmpegFramePipe : IDisposable
{
    // Lossless matters more than size on a tool that renders for hours: crf 18
    // is visually lossless while yuv420p keeps every decoder honest.
    public const string DefaultArgs = "-c:v libx264 -pix_fmt yuv420p -crf 18";

    Process? _process;
    Stream? _stdin;
    Task? _drain;
    int _rowBytes;
    readonly StringBuilder _stderr = new();

    public FfmpegFramePipe(string exePath, string userArgs, string outputPath,
        string? audioPath = null, double? durationSeconds = null)
    {
        // Blank values fall back to "ffmpeg", found on PATH when the process starts, and to
        // DefaultArgs.
        ExePath = string.IsNullOrWhiteSpace(exePath) ? "ffmpeg" : exePath;
        UserArgs = string.IsNullOrWhiteSpace(userArgs) ? DefaultArgs : userArgs;
        OutputPath = outputPath;
        AudioPath = audioPath;
        DurationSeconds = durationSeconds;
    }

    public string ExePath { get; }
    public string UserArgs { get; }
    public string OutputPath { get; }
    public string? AudioPath { get; }
    /// <summary>Trim both streams to the track length when there is one (the render ends after it).</summary>
    public double? DurationSeconds { get; }
    public int FramesWritten { get; private set; }

    /// <summary>
    /// Resolution order: explicit path → PATH search ("ffmpeg", then "ffmpeg.exe").
    /// Also the startup check — Resolve(custom path) == null is exactly "not found".
    /// </summary>
    public static string? Resolve(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
            return File.Exists(configured) ? configured : null;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                 .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        foreach (var name in new[] { "ffmpeg", "ffmpeg.exe" })
        {
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>ffmpeg's complete command line for passing-through (tests pin the ordering).</summary>
    internal static List<string> BuildArgs(int width, int height, int fps,
        string userArgs, string outputPath, string? audioPath = null, double? durationSeconds = null)
    {
        var args = new List<string>
        {
            "-y", "-nostdin",
            // Input side: exactly the frame layout the frame export produces.
            "-f", "rawvideo", "-pix_fmt", "bgra",
            "-s", $"{width}x{height}", "-framerate", fps.ToString(),
            "-i", "-",
        };
        // The audio becomes ffmpeg's second input, after the raw video on stdin.
        if (!string.IsNullOrWhiteSpace(audioPath))
        {
            args.Add("-i");
            args.Add(audioPath);
        }
        if (durationSeconds is > 0)
        {
            // Output-side trim: both inputs stop together, before the user's codec args.
            args.Add("-t");
            // Invariant culture keeps a decimal point where a comma would be misread by ffmpeg:
            // 12.3456 s gives "12.346".
            args.Add(durationSeconds.Value.ToString("0.###", CultureInfo.InvariantCulture));
        }

        // H.264/yuv420p need even dimensions; the padded border is black either way.
        // Skipped when the user's args carry their own -vf/-filter graph, which takes precedence.
        if ((width % 2 != 0 || height % 2 != 0) && !HasVideoFilter(userArgs))
        {
            args.Add("-vf");
            args.Add("pad=ceil(iw/2)*2:ceil(ih/2)*2");
        }

        // User codec args come after the inputs and -t, and the output path stays last, where
        // ffmpeg expects it.
        args.AddRange(SplitArgs(string.IsNullOrWhiteSpace(userArgs) ? DefaultArgs : userArgs));
        args.Add(outputPath);
        return args;
    }

    /// <summary>
    /// The container the output-filename preview must show for these args: ffmpeg
    /// picks its muxer from the extension, so a -c:v prores_ks export into an .mp4 name writes an
    /// .mov-coded file behind a .mp4 name that opens nowhere. Also the startup check when the
    /// user's args name a codec the chosen filename would mislabel.
    /// </summary>
    public static string ExtensionFor(string? args)
    {
        args ??= "";
        // ProRes is checked first, so args that name both codecs get ".mov".
        if (args.Contains("prores", StringComparison.OrdinalIgnoreCase)) return ".mov";
        if (args.Contains("libvpx", StringComparison.OrdinalIgnoreCase)) return ".webm";
        return ".mp4";
    }

    /// <summary>
    /// User args may carry their own video filter graph, which takes precedence over auto-padding
    /// — matched as a flag, not a substring, so a user path can't false-positive; an
    /// audio filter leaves the padding in place.
    /// </summary>
    internal static bool HasVideoFilter(string? userArgs)
        => SplitArgs(userArgs ?? "").Any(a =>
            a is "-vf" or "-filter:v" or "-filter_complex");

    public void Start(int width, int height, int fps)
    {
        var psi = new ProcessStartInfo(ExePath)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            // Relative IO names resolve next to the export, not next to the executable.
            WorkingDirectory = Path.GetDirectoryName(OutputPath) ?? ".",
        };
        _rowBytes = width * 4;
        foreach (var a in BuildArgs(width, height, fps, UserArgs, OutputPath, AudioPath, DurationSeconds))
            psi.ArgumentList.Add(a);
        // Failures from the process launch are rewrapped with a hint about where the path is set.
        try { _process = Process.Start(psi); }
        catch (Exception ex) { throw new InvalidOperationException(
            $"Could not start ffmpeg ('{ExePath}'): {ex.Message}. " +
            "Set its path in Settings > Animations, or untick video export to keep frames.", ex); }
        if (_process is null) throw new InvalidOperationException($"Could not start ffmpeg ('{ExePath}').");
        _stdin = _process.StandardInput.BaseStream;
        // Drain stderr as it arrives: ffmpeg fills the pipe buffer on a long export otherwise.
        _drain = Task.Run(async () =>
        {
            string? line;
            while ((line = await _process.StandardError.ReadLineAsync()) != null)
            {
                lock (_stderr)
                {
                    _stderr.AppendLine(line);
                    // Keeps only the last 8 KiB of stderr, which is enough for Tail's final line.
                    if (_stderr.Length > 8 * 1024) _stderr.Remove(0, _stderr.Length - 8 * 1024);
                }
            }
        });
    }

    public void Write(ReadOnlySpan<byte> bgra)
    {
        if (_stdin is null) throw new InvalidOperationException("The ffmpeg pipe was not started.");
        // FramesWritten counts only writes that finished, so the error message reports how many
        // frames ffmpeg took.
        // The renderer's rows come bottom first; ffmpeg reads the top row first.
        try
        {
            for (int row = bgra.Length - _rowBytes; row >= 0; row -= _rowBytes)
                _stdin.Write(bgra.Slice(row, _rowBytes));
            FramesWritten++;
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException(
                $"ffmpeg stopped accepting frames after {FramesWritten}. {Tail()}", ex);
        }
    }

    /// <summary>Closes stdin, flushes ffmpeg, and returns its error output on a non-zero exit.</summary>
    public string? Finish()
    {
        if (_process is null) return "The ffmpeg pipe was not started.";
        // Closing stdin is what signals end of input; ffmpeg will not finish until it happens.
        try { _stdin?.Flush(); _stdin?.Dispose(); _stdin = null; }
        catch (IOException) { /* pipe already gone — the exit code and stderr speak instead */ }
        if (!_process.WaitForExit(120000))
        {
            // A hung muxer must not wedge the render stage: the unit still ends, reported.
            try { _process.Kill(entireProcessTree: true); } catch { }
            return $"ffmpeg did not finish within 120s and was stopped. {Tail()}";
        }
        // The drain gets a short grace period so the tail holds ffmpeg's last lines before the
        // exit code is reported.
        try { _drain?.Wait(5000); } catch { }
        if (_process.ExitCode != 0) return $"ffmpeg exited with code {_process.ExitCode}. {Tail()}";
        return null;
    }

    string Tail()
    {
        lock (_stderr)
            return _stderr.ToString().Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
    }

    /// <summary>Quote-aware splitting of the user's flags (paths commonly hold spaces).</summary>
    internal static IEnumerable<string> SplitArgs(string args)
    {
        var current = new StringBuilder();
        bool quoted = false;
        foreach (var c in args ?? "")
        {
            // The quotes themselves are dropped: a"b c"d yields the single argument ab cd, and
            // there is no escape for a literal quote.
            if (c == '"') { quoted = !quoted; continue; }
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (current.Length > 0) { yield return current.ToString(); current.Clear(); }
            }
            else current.Append(c);
        }
        if (current.Length > 0) yield return current.ToString();
    }

    public void Dispose()
    {
        try { _stdin?.Dispose(); } catch { }
        // Kills a process that is still running, for example when the export stops without Finish.
        try { if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true); } catch { }
        _process?.Dispose();
    }
}
