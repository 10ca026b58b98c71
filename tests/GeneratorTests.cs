using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;

namespace IFSRenderer.AvaloniaShell.Tests;

public class GeneratorTests
{
    [AvaloniaFact]
    public async Task The_generator_shows_rendered_candidates_makes_new_ones_and_sends_one_to_the_main_window()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var sample = service.Current!;
        Shell.Click(window.MenuGenerator);
        var generator = await Shell.Dialog(window, "Generator");

        var first = await Candidates(generator);
        Shell.Click(Shell.Find<Button>(generator, "New batch"));
        var second = await Candidates(generator);
        Assert.Empty(first.Intersect(second));

        Shell.Click(second[0]);
        await TestApp.Until(() => service.Current != sample);
        var sent = service.Current!;
        Assert.Equal("Random fractal", sent.Title);
        Assert.Equal(sent.Iterators.Count, window.IteratorList.ItemCount);
        // Built from the main window's fractal: it lends the palette and the image size, which the
        // thumbnail render does not leave at its own.
        Assert.Equal(sample.Palette.KeyColors, sent.Palette.KeyColors);
        Assert.Equal(sample.ImageResolution.Width, (int)window.ExportWidth.Value!);
        Assert.True(generator.IsVisible);
    }

    /// <summary>Waits until every candidate of the batch has its thumbnail and can be clicked.</summary>
    private static async Task<List<Button>> Candidates(Window generator)
    {
        List<Button> Buttons() => generator.GetLogicalDescendants().OfType<Button>().Where(b => b.Content is Image).ToList();
        await TestApp.Until(() => Buttons() is { Count: > 0 } all && all.All(b => b.IsEnabled && ((Image)b.Content!).Source != null));
        return Buttons();
    }
}
