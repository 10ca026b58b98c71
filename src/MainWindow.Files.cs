using System;
using System.Threading.Tasks;

namespace IFSRenderer.AvaloniaShell;

public partial class MainWindow
{
    private Task OpenFractal() => throw new NotImplementedException("area C");

    private Task SaveFractal() => throw new NotImplementedException("area C");

    private Task SaveFractalAs() => throw new NotImplementedException("area C");

    /// <summary>Renders at the export size and target level and writes ".png" or ".exr".</summary>
    private Task Export(string extension) => throw new NotImplementedException("area C");
}
