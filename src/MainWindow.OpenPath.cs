/*
 * Opens a file and routes it by extension: PNG files are checked for embedded fractal parameters,
 * .gradient and .ugr files supply palettes, and anything else is loaded as a JSON fractal. Any
 * exception from these steps becomes a status-bar message instead of escaping the async call.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using IFSEngine.Serialization;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell;

public partial class MainWindow : Window
{
    readonly record struct Shortcut(KeyGesture Gesture, Action Invoke, bool BeatsTextInput);

    // --- file actions ---------------------------------------------------------------

    private async Task OpenPath(string path, bool addToRecents = true)
    {
        try
        {
            // Extension checks ignore case, so "Image.PNG" takes this branch.
            if (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                if (PngParams.TryExtractParams(path, _service.Transforms, _service.Effects, out var fromPng))
                {
                    // The PNG path is not passed on, unlike the JSON branch below.
                    LoadFractal(fromPng, null);
                    StatusText.Text = $"Parameters recovered from {Path.GetFileName(path)}";
                }
                else
                {
                    StatusText.Text = "That PNG has no embedded parameters";
                }
            }
            else if (path.EndsWith(".gradient", StringComparison.OrdinalIgnoreCase)
                  || path.EndsWith(".ugr", StringComparison.OrdinalIgnoreCase))
            {
                // The imported list replaces any previously loaded palettes.
                _loadedPalettes = (await FlameFormatImporter.ImportFromFileAsync(path)).Palettes;
                if (_loadedPalettes.Count == 0)
                {
                    StatusText.Text = $"No palettes found in {Path.GetFileName(path)}";
                }
                else
                {
                    // The picker appears only when there is a choice beyond the first palette,
                    // which is applied at once.
                    BtnPickPalette.IsVisible = _loadedPalettes.Count > 1;
                    Snapshot();
                    ApplyPalette(_loadedPalettes[0]);
                    StatusText.Text = $"{_loadedPalettes.Count} palette(s) loaded";
                }
            }
            else
            {
                LoadFractal(await IfsNodesSerializer.LoadJsonFileAsync(path, _service.Transforms, _service.Effects, true), path);
                // Only JSON loads can enter the recent list; PNG and palette files never do.
                if (addToRecents)
                {
                    _settings.AddRecent(path);
                    RebuildRecentMenu();
                }
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not open: {ex.Message}";
        }
    }
}
