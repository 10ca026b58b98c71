using Avalonia.Controls;
using Avalonia.Interactivity;
using IFSEngine.Model;
using IFSRenderer.AvaloniaShell.Rendering;

namespace IFSRenderer.AvaloniaShell;

/// <summary>
/// The IFS workbench: menu bar, the settings column (fractal + camera), the
/// viewport showing what the GPU wrote, and the progress status bar.
/// </summary>
public partial class MainWindow : Window
{
    // ── menu: file ────────────────────────────────────────────────────

    private async void OnOpenClick(object? sender, RoutedEventArgs e) => await OpenFractal();
    private async void OnSaveClick(object? sender, RoutedEventArgs e) => await SaveFractal();
    private async void OnSaveAsClick(object? sender, RoutedEventArgs e) => await SaveFractalAs();
    private void OnNewClick(object? sender, RoutedEventArgs e) => NewFractal();

    private async void OnExportPngClick(object? sender, RoutedEventArgs e) => await Export(".png");
    private async void OnExportExrClick(object? sender, RoutedEventArgs e) => await Export(".exr");

    // Close may be refused (the unsaved-changes confirmation's Cancel);
    // _confirmedExit marks a close already approved.
    private void OnExitClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Closing is always cancelled first because the confirmation dialog is awaited; once approved,
    /// the flag is set and Close is called again so this handler returns early.
    /// </summary>
    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_confirmedExit) return;

        e.Cancel = true;
        var choice = await Dialogs.ConfirmExit(this);
        if (choice == Dialogs.ExitChoice.Cancel) return;
        if (choice == Dialogs.ExitChoice.Save)
        {
            // SaveFractal may fall back to save-as; a null path afterwards means no file was
            // written, so the window stays open.
            await SaveFractal();
            if (_editedFilePath is null) return; // save-as was cancelled: stay
        }

        _confirmedExit = true;
        // The render service is disposed only on an approved close, just before the second Close
        // call.
        _service.Dispose();
        Close();
    }

    // ── menu: edit ────────────────────────────────────────────────────

    private void OnRandomClick(object? sender, RoutedEventArgs e) => GenerateRandom();

    // ── menu: view ────────────────────────────────────────────────────

    private void OnResetCameraClick(object? sender, RoutedEventArgs e) => ResetCamera();

    // ── fractal parameters ────────────────────────────────────────────

    private void OnProjectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Skipped while the UI is being filled from the model, so syncing doesn't record edits.
        if (_syncingUi || ProjectionCombo.SelectedItem is not ProjectionType type) return;

        // Taken before the camera change so undo restores the previous projection.
        Snapshot(); // switching projection is an edit
        CameraChange(c => c.Projection = type);
        var ifs = _service.Current;
        if (ifs is null) return;
        // Spherical frames a 90 degree view with output width by half the width; azimuthal
        // equidistant uses a square width by width frame, e.g. 1920 by 960 versus 1920 by 1920.
        if (type == ProjectionType.Spherical)
            ApplyProjectionFraming(ifs, 90.0, ifs.ImageResolution.Width,
                ifs.ImageResolution.Width / 2);
        else if (type == ProjectionType.AzimuthalEquidistant)
            ApplyProjectionFraming(ifs, 90.0, ifs.ImageResolution.Width,
                ifs.ImageResolution.Width);
    }

    private void OnEnableDeChanged(object? sender, RoutedEventArgs e)
    {
        if (_syncingUi) return;
        bool on = EnableDe.IsChecked ?? false;
        // The toggle is posted to the renderer rather than set directly.
        _service.Post(r => r.EnableDE = on);
    }
}
