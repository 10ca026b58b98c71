using System.Threading.Tasks;
using Avalonia.Controls;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell;

public static partial class Dialogs
{
    /// <summary>What the video export dialog returns: where to write, the encoder arguments, and whether to keep the frames.</summary>
    public sealed record VideoExport(string OutputPath, string Args, bool KeepFrames);

    /// <summary>Asks for the video's output path and encoding; null when cancelled.</summary>
    public static Task<VideoExport?> ShowVideoExport(Window owner, AppSettings settings, string title, int width, int height,
        bool rawFrames, string? audioPath) => throw new NotImplementedException("area D");
}
