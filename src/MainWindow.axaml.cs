/*
 * Holds the editor window's mutable state: the viewport bitmap, pointer-drag tracking, the
 * selected iterator and effect layer, pause and exit flags, the edited file path, and export
 * cancellation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using IFSEngine.Model;
using EffectLayer = IFSEngine.Model.EffectLayer;

namespace IFSRenderer.AvaloniaShell;

/// <summary>
/// Single-window editor: rendered viewport, left panel with sliders,
/// transform graph canvas and menu.
/// </summary>
public partial class MainWindow : Window
{
    private WriteableBitmap? _bitmap;
    private bool _syncingUi;
    private Point _lastPointer;
    private bool _dragging;
    private bool _cameraDragSnapshotted;
    private Iterator? _selectedIterator;
    private bool _renderingPaused;
    private bool _confirmedExit;
    private string? _editedFilePath;
    private double _aspect;
    /// <summary>
    /// Null when no connection is held; otherwise a named pair of iterators, ordered Source then
    /// Target.
    /// </summary>
    private (Iterator Source, Iterator Target)? _connection;
    private EffectLayer? _selectedLayer;
    private bool _exportCancelled;
}
