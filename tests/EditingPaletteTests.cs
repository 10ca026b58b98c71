/*
 * Checks palette editing in the main window: a dropped gradient file sets the fractal's palette,
 * the pick dialog switches between the palettes in that file, and a click on the palette strip
 * sets the selected iterator's colour index.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;

namespace IFSRenderer.AvaloniaShell.Tests;

public class EditingPaletteTests
{
    [AvaloniaFact]
    public async Task A_dropped_gradient_file_sets_the_palette_and_the_pick_dialog_switches_it()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "two.ugr");
        // The file has two gradient blocks, Fire and Ice, so the pick dialog has a second entry to
        // switch to.
        File.WriteAllText(path, "Fire {\ngradient:\n title=\"Fire\" smooth=no\n index=0 color=255\n index=399 color=65535\n}\n" +
                                "Ice {\ngradient:\n title=\"Ice\" smooth=no\n index=0 color=16711680\n index=399 color=16777215\n}\n");
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var f = service.Current!;

        window.Drop(window.Viewport, path);
        await TestApp.Until(() => f.Palette.Name == "Fire");
        Assert.True(window.BtnPickPalette.IsVisible);

        window.BtnPickPalette.Press();
        // The pick dialog opens as an owned window whose content is a list of the file's palettes.
        // Choosing entry 1 applies Ice and closes the dialog.
        await TestApp.Until(() => window.OwnedWindows.Count == 1);
        var list = (ListBox)window.OwnedWindows[0].Content!;
        list.SelectedIndex = 1;
        await TestApp.Until(() => f.Palette.Name == "Ice" && window.PaletteBar.Palette == f.Palette);
        Assert.Empty(window.OwnedWindows);

        // A click on the strip sets the selected iterator's colour index.
        window.Click(window.PaletteBar.Centre(window, -window.PaletteBar.Bounds.Width / 4));
        var core = f.Iterators[0];
        await TestApp.Until(() => core.ColorIndex == window.PaletteBar.ColorIndex);
        // The click was a quarter of the strip's width left of centre, about 0.25 along, which
        // this range allows for.
        Assert.InRange(core.ColorIndex, 0.1, 0.4);
        Assert.Equal(core.ColorIndex, window.ItColorIndex.Value);
    }
}
