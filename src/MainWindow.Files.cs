using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell;

public partial class MainWindow
{
    /// <summary>
    /// Shared by Open and Save as, so both show the same scene filter.
    /// </summary>
    private static readonly FilePickerFileType SceneFiles = new("IFSRenderer scene") { Patterns = ["*.ifsjson"] };

    private async Task OpenFractal()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open", AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Scenes, PNGs with parameters, gradients") { Patterns = ["*.ifsjson", "*.png", "*.gradient", "*.ugr"] },
                SceneFiles,
                new FilePickerFileType("PNG with parameters") { Patterns = ["*.png"] },
                new FilePickerFileType("Gradients") { Patterns = ["*.gradient", "*.ugr"] },
            ],
        });
        if (files.Count > 0)
            await OpenPath(files[0].Path.LocalPath);
    }

    /// <summary>Writes to the linked file; an unlinked document (new, or a template) goes through Save as.</summary>
    private async Task SaveFractal()
    {
        if (_editedFilePath == null)
            await SaveFractalAs();
        else
            await SaveTo(_editedFilePath);
    }

    private async Task SaveFractalAs()
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save as", DefaultExtension = "ifsjson", ShowOverwritePrompt = true,
            SuggestedFileName = _service.Current?.Title + ".ifsjson",
            FileTypeChoices = [SceneFiles],
        });
        if (file != null)
            await SaveTo(file.Path.LocalPath);
    }

    /// <summary>Writes the scene, then links the document to the file and puts it in Recent.</summary>
    private async Task SaveTo(string path)
    {
        if (_service.Current is not { } fractal)
            return;
        if (IsShippedTemplate(path))
        {
            StatusText.Text = "The shipped templates are not saved over; choose another file";
            return;
        }
        try
        {
            // Edits still queued for the render thread reach the model before it is written.
            await _service.PostAsync(_ => { });
            await IfsNodesSerializer.SaveJsonFileAsync(fractal, path);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not save: " + ex.Message;
            return;
        }
        // The document is relinked only after a successful write, so a failed Save as keeps the
        // old link and title.
        _editedFilePath = path;
        _settings.AddRecent(path);
        RebuildRecentMenu();
        Title = "IFSRenderer — " + Path.GetFileName(path);
        StatusText.Text = "Saved " + path;
    }

    /// <summary>The image metadata the settings ask for; the parameters go in only with the metadata.</summary>
    private ExportMetadata MetadataFromSettings() => new()
    {
        SaveMetadata = _settings.SaveMetadata,
        IncludeParams = _settings.SaveMetadata && _settings.IncludeParamsInMetadata,
        Author = _settings.AuthorName,
    };

    /// <summary>Renders at the export size and target level and writes ".png" or ".exr".</summary>
    private async Task Export(string extension)
    {
        if (_service.Current is not { } fractal)
            return;
        bool png = extension == ".png";
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = png ? "Export PNG image" : "Export OpenEXR image (raw histogram)",
            DefaultExtension = extension[1..], ShowOverwritePrompt = true,
            SuggestedFileName = fractal.Title + extension,
            FileTypeChoices = [png ? FilePickerFileTypes.ImagePng : new FilePickerFileType("OpenEXR image") { Patterns = ["*.exr"] }],
        });
        if (file == null)
            return;
        var path = file.Path.LocalPath;
        // An emptied size box falls back to 1920 by 1080, and any fraction is dropped.
        var width = (int)(ExportWidth.Value ?? 1920);
        var height = (int)(ExportHeight.Value ?? 1080);
        var level = (int)QualitySlider.Value;
        OverlayText.IsVisible = true;
        OverlayText.Text = $"Rendering {width}x{height}…";
        try
        {
            await _service.ExportAsync(path, width, height, level,
                reached => Dispatcher.UIThread.Post(() => OverlayText.Text = $"Rendering {width}x{height}: level {reached} of {level}"),
                MetadataFromSettings());
            StatusText.Text = "Exported " + path;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Export failed: " + ex.Message;
        }
        finally
        {
            // The overlay is hidden whether the export finished or failed.
            OverlayText.IsVisible = false;
        }
    }
}
