/*
 * Checks document editing in the main window: post-effect layer cards, new and random fractals,
 * the undo stack, and clipboard copy and paste. Each test opens a window on its own RenderService,
 * sends key and pointer input or sets controls directly, and reads the result from
 * service.Current, the iterator list or the status text.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using IFSRenderer.AvaloniaShell.Controls;

namespace IFSRenderer.AvaloniaShell.Tests;

public class EditingDocumentTests
{
    [AvaloniaFact]
    public async Task Post_effect_cards_add_reorder_enable_edit_and_remove_layers_and_no_move_past_the_ends_is_recorded()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        string Order() => string.Join(",", service.Current!.PostEffects.Select(l => l.Effect.Name));
        Expander Card(int i) => (Expander)window.PostFxLayers.Children[i];
        Button Tool(int card, string glyph) => ((Grid)Card(card).Header!).Children.OfType<StackPanel>().Single()
            .Children.OfType<Button>().Single(b => (string?)b.Content == glyph);

        // Picks Color balance by its index in the service's effect list. Before this, the sample
        // has a Vignette layer only.
        window.PostFxAddCombo.SelectedIndex = service.Effects.ToList().FindIndex(e => e.Name == "Color balance");
        await TestApp.Until(() => window.PostFxLayers.Children.Count == 2);
        Assert.Equal("Vignette,Color balance", Order());
        // Moving the first card up and the last card down both go past the ends; only the third
        // press swaps the two cards. The two undos that follow go back to before the swap and then
        // to before the add, so the moves past the ends left no undo step.
        Tool(0, "▲").Press();
        Tool(1, "▼").Press();
        Tool(0, "▼").Press();
        await TestApp.Until(() => Order() == "Color balance,Vignette");
        window.Key(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal("Vignette,Color balance", Order());
        window.Key(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal("Vignette", Order());

        // Redo brings back the added layer, so there are two cards again.
        window.Key(PhysicalKey.Y, RawInputModifiers.Control);
        var vignette = service.Current!.PostEffects[0];
        ((Grid)Card(0).Header!).Children.OfType<CheckBox>().Single().IsChecked = false;
        ((Control)Card(0).Content!).GetLogicalDescendants().OfType<ValueSlider>().First(s => s.Label == "Radius").Type(0.3);
        // The header check box disables the layer, and the Radius slider edits its parameter.
        await TestApp.Until(() => !vignette.Enabled);
        Assert.Equal(0.3, vignette.RealParams["Radius"]);
        // ✕ on the second card removes Color balance.
        Tool(1, "✕").Press();
        await TestApp.Until(() => window.PostFxLayers.Children.Count == 1);
        Assert.Equal("Vignette", Order());
    }

    [AvaloniaFact]
    public async Task New_and_random_fractals_replace_the_sample_and_draw()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var camera = service.Current!.Camera;

        // Ctrl+N makes a fractal of one iterator that jumps only to itself, with weight 1.
        window.Key(PhysicalKey.N, RawInputModifiers.Control);
        var fresh = service.Current!;
        var it = Assert.Single(fresh.Iterators);
        Assert.Equal(1, it.WeightTo[it]);
        await TestApp.Until(() => window.IteratorList.ItemCount == 1 && service.TotalIterations > 0);
        // The frame buffer is read under FrameLock. A byte above 100 shows that the new fractal
        // has drawn.
        await TestApp.Until(() => { lock (service.FrameLock) return service.FrameBuffer.Any(b => b > 100); });

        window.MenuRandom.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var random = service.Current!;
        Assert.Equal("Random fractal", random.Title);
        Assert.InRange(random.Iterators.Count, 2, 5);
        Assert.All(random.Iterators, i => Assert.NotEmpty(i.WeightTo));
        // The random fractal keeps the view of the one it replaced.
        Assert.Equal(fresh.Camera.Position, random.Camera.Position);
        // The sample's camera differs from the new fractal's, so the match above shows that the
        // view was carried over rather than reset.
        Assert.NotEqual(camera.Position, random.Camera.Position);
    }

    [AvaloniaFact]
    public async Task Undo_and_redo_step_back_and_forth_in_order_and_a_slider_drag_is_one_step()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        (double, double) State() => (service.Current!.Brightness, service.Current.Vibrancy);

        // Starting from the sample's (1.2, 1), two typed edits make two steps, which undo in
        // reverse order and redo one at a time.
        window.BrightnessSlider.Type(2);
        await TestApp.Until(() => State() == (2, 1));
        window.VibrancySlider.Type(0.5);
        await TestApp.Until(() => State() == (2, 0.5));
        window.Key(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal((2, 1), State());
        window.Key(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal((1.2, 1), State());
        window.Key(PhysicalKey.Y, RawInputModifiers.Control);
        Assert.Equal((2, 1), State());

        // Dragging the vibrancy label 40 px in three moves raises vibrancy from 1 to 1.2. One undo
        // reverts it all, so the drag is a single step.
        var label = window.VibrancySlider.GetLogicalDescendants().OfType<TextBlock>().First().Centre(window);
        window.MouseDown(label, MouseButton.Left);
        foreach (var dx in new[] { 10, 20, 40 })
            window.MouseMove(label + new Avalonia.Vector(dx, 0));
        window.MouseUp(label + new Avalonia.Vector(40, 0), MouseButton.Left);
        await TestApp.Until(() => Math.Abs(State().Item2 - 1.2) < 1e-9);
        window.Key(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal((2, 1), State());
    }

    [AvaloniaFact]
    public async Task Copied_parameters_paste_back_and_text_that_is_no_fractal_is_reported()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var messages = new List<string?>();
        window.StatusText.PropertyChanged += (_, e) => { if (e.Property == TextBlock.TextProperty) messages.Add((string?)e.NewValue); };

        // Ctrl+C copies the sample with brightness 1.2. After typing 3, Ctrl+V restores that
        // brightness together with the five iterators.
        window.Key(PhysicalKey.C, RawInputModifiers.Control);
        await TestApp.Until(() => messages.Contains("Parameters copied to clipboard"));
        window.BrightnessSlider.Type(3);
        await TestApp.Until(() => service.Current!.Brightness == 3);
        window.Key(PhysicalKey.V, RawInputModifiers.Control);
        await TestApp.Until(() => service.Current!.Brightness == 1.2);
        Assert.Equal(5, window.IteratorList.ItemCount);

        var current = service.Current;
        // Invalid text is reported in the status bar and leaves the same fractal object in place.
        await window.Clipboard!.SetTextAsync("not a fractal");
        window.Key(PhysicalKey.V, RawInputModifiers.Control);
        await TestApp.Until(() => messages.Any(m => m?.StartsWith("Clipboard does not contain valid parameters") == true));
        Assert.Same(current, service.Current);
    }
}
