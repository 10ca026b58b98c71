/*
 * Drives the main window headlessly against a live RenderService to check iterator editing:
 * adding, deleting, splitting and duplicating iterators through buttons and keys, editing the
 * selected iterator through its fields, and picking nodes and connections in the graph. Each test
 * opens the window through TestApp and takes the loaded fractal from service.Current. It then acts
 * on the window's controls and waits with TestApp.Until until the change shows in both the model
 * and the iterator list, because edits land asynchronously. The asserts expect the loaded fractal
 * to start with five iterators, with Core first.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using IFSEngine.Model;
using IFSRenderer.AvaloniaShell.Controls;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell.Tests;

public class EditingIteratorTests
{
    /// <summary>The label the list shows for the row.</summary>
    private static string Label(MainWindow window, int index) => (string)((ContentControl)window.IteratorList.ContainerFromIndex(index)!).Content!;

    [AvaloniaFact]
    public async Task The_iterator_buttons_keys_and_fields_edit_the_selected_iterator()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var f = service.Current!;
        // Core is kept by reference so its edits can still be checked after the selection has
        // moved around.
        var core = f.Iterators[0];

        // Adding an iterator appends a sixth row and selects it, which is index 5.
        window.BtnAddIterator.Press();
        await TestApp.Until(() => window.IteratorList.ItemCount == 6);
        Assert.Equal(5, window.IteratorList.SelectedIndex);
        // The graph places the new node when it draws.
        await TestApp.Until(() => IteratorPositions.GetPosition(f.Iterators[5]) != null);
        // Presses the transform browser's button whose text is Swirl, which appends a seventh
        // iterator using that transform.
        window.TransformBrowserView.GetLogicalDescendants().OfType<Button>()
            .First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Swirl")).Press();
        await TestApp.Until(() => window.IteratorList.ItemCount == 7);
        Assert.Equal("Swirl", f.Iterators[6].Transform.Name);
        // Delete removes the selected iterator, the new Swirl one, so both the list and the model
        // drop back to six.
        window.Key(PhysicalKey.Delete);
        await TestApp.Until(() => window.IteratorList.ItemCount == 6);
        Assert.Equal(6, f.Iterators.Count);

        // Selecting row 0 makes every following edit target core.
        window.IteratorList.SelectedIndex = 0;
        window.BtnFlipOpacity.Press();
        await TestApp.Until(() => window.ItOpacity.Value == 0);
        Assert.Equal(0, core.Opacity);
        // An edit leaves the panel scrolled where it was.
        var panel = window.PropertiesPanel.GetLogicalDescendants().OfType<ScrollViewer>().First();
        // The offset is set and captured in one step, so the check after the weight edit compares
        // against exactly this value.
        var offset = panel.Offset = new Avalonia.Vector(0, 600);
        window.ItWeight.Type(2);
        await TestApp.Until(() => Label(window, 0).EndsWith("(2.00)"));
        // Running pending UI jobs lets any relayout caused by the weight edit finish before the
        // offset is compared.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(offset, panel.Offset);
        window.IteratorNameBox.Text = "Hub";
        await TestApp.Until(() => Label(window, 0).StartsWith("Hub"));
        var swirl = service.Transforms.Single(t => t.Name == "Swirl");
        // The combo lists service.Transforms in the same order, so Swirl's index in that list
        // selects it.
        window.TransformCombo.SelectedIndex = service.Transforms.ToList().IndexOf(swirl);
        // The parameter sliders are rebuilt for the new transform, and their labels must match
        // Swirl's real parameter names in order.
        await TestApp.Until(() => window.IteratorParams.Children.OfType<ValueSlider>().Select(s => s.Label).SequenceEqual(swirl.RealParams.Keys));
        window.ShadingCombo.SelectedItem = ShadingMode.Speed;
        await TestApp.Until(() => core.ShadingMode == ShadingMode.Speed);
        // One tuple assert confirms that the weight, name and transform edits all stuck on core.
        Assert.Equal((2, "Hub", swirl), (core.BaseWeight, core.Name, core.Transform));
    }

    [AvaloniaFact]
    public async Task Split_makes_the_copy_the_child_and_duplicate_a_twin()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var f = service.Current!;
        // Deconstructs the five starting iterators by position, in the order the loaded sample
        // holds them.
        var (core, spherical, sinusoidal, swirl, linear) = (f.Iterators[0], f.Iterators[1], f.Iterators[2], f.Iterators[3], f.Iterators[4]);
        // Core's outgoing weights are copied before the split changes them.
        var coreOut = core.WeightTo.ToDictionary();

        // Split acts on the selected iterator, Core here. The new child takes over Core's outgoing
        // weights, and Core then leads only into the child, with weight 1.
        window.BtnSplit.Press();
        await TestApp.Until(() => window.IteratorList.ItemCount == 6);
        var child = f.Iterators[5];
        Assert.Equal(coreOut, child.WeightTo);
        Assert.Equal(new Dictionary<Iterator, double> { [child] = 1 }, core.WeightTo);
        // No other iterator gains an edge into the child, so the incoming edges stay on Core.
        Assert.DoesNotContain(f.Iterators, it => it != core && it.WeightTo.ContainsKey(child));
        Assert.Equal(5, window.IteratorList.SelectedIndex);

        // Linear leads into itself, Core and Spherical; Sinusoidal and Swirl lead into it.
        window.IteratorList.SelectedIndex = 4;
        // Duplicate copies edges in both directions. The twin keeps Linear's outgoing weights, and
        // Linear's self-loop also becomes a twin-to-twin loop. Every iterator that leads into
        // Linear, Linear included, gets an edge of the same weight into the twin.
        window.BtnDuplicate.Press();
        await TestApp.Until(() => window.IteratorList.ItemCount == 7);
        var twin = f.Iterators[6];
        Assert.Equal(new Dictionary<Iterator, double> { [linear] = 1, [core] = 1, [spherical] = 0.6, [twin] = 1 }, twin.WeightTo);
        Assert.Equal((1, 0.6, 1.0), (linear.WeightTo[twin], sinusoidal.WeightTo[twin], swirl.WeightTo[twin]));
        Assert.Equal(linear.RealParams, twin.RealParams);
        // The parameters are equal in value but held in a separate dictionary, so editing one
        // iterator's parameters leaves the other's alone.
        Assert.NotSame(linear.RealParams, twin.RealParams);
    }

    [AvaloniaFact]
    public async Task The_graph_selects_nodes_and_connections_and_removing_a_node_drops_its_connections()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var f = service.Current!;
        var (core, spherical) = (f.Iterators[0], f.Iterators[1]);
        // These are the graph-space positions of Core and Spherical as laid out after loading.
        var (a, b) = (IteratorPositions.GetPosition(core)!, IteratorPositions.GetPosition(spherical)!);

        // GraphPoint maps a graph position to window coordinates. Clicking Spherical's centre
        // selects row 1.
        window.Click(window.GraphPoint(f, b.X, b.Y));
        Assert.Equal(1, window.IteratorList.SelectedIndex);
        // The arrow from Core to Spherical bows out beside the middle of the line between them.
        double bow = Math.Atan2(b.Y - a.Y, b.X - a.X) + Math.PI / 4;
        window.Click(window.GraphPoint(f, (a.X + b.X) / 2 + 22 * Math.Cos(bow), (a.Y + b.Y) / 2 + 22 * Math.Sin(bow)));
        // The connection panel is enabled once a connection is selected, and it shows that
        // connection's weight.
        Assert.True(window.ConnectionWeight.IsEnabled);
        Assert.Equal("Core → Spherical", window.ConnectionName.Text);
        Assert.Equal(core.WeightTo[spherical], window.ConnectionWeight.Value);
        window.ConnectionWeight.Type(0.3);
        await TestApp.Until(() => core.WeightTo[spherical] == 0.3);

        // Delete removes Spherical, leaving four iterators. Every edge into it goes too, and the
        // weight box is disabled because no connection is selected any more.
        window.Key(PhysicalKey.Delete);
        await TestApp.Until(() => window.IteratorList.ItemCount == 4);
        Assert.DoesNotContain(spherical, f.Iterators);
        Assert.DoesNotContain(f.Iterators, it => it.WeightTo.ContainsKey(spherical));
        Assert.False(window.ConnectionWeight.IsEnabled);
    }
}
