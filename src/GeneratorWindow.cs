using Avalonia.Controls;
using IFSEngine.Model;
using IFSRenderer.AvaloniaShell.Rendering;

namespace IFSRenderer.AvaloniaShell;

/// <summary>Shows random candidate fractals as thumbnails; a click sends one to the main window.</summary>
public sealed class GeneratorWindow : Window
{
    public GeneratorWindow(IRenderQueue service) => throw new NotImplementedException("area E");

    /// <summary>The main window's fractal, which candidates are built from.</summary>
    public Func<IFS?>? CurrentFractal { get; set; }

    public event Action<IFS>? SendToMain;
}
