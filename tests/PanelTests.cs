/*
 * Checks the main window's View toggles and the animation panel's detach button. Each toggle is
 * clicked twice: the first click hides the panel or hint, zeroes its grid track and drops the "✓"
 * from the menu header, and the second click restores all three. The animation panel moves into a
 * window of its own when detached. It returns to the host it started in either by a second click
 * on the same toggle or by closing that window.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;

namespace IFSRenderer.AvaloniaShell.Tests;

public class PanelTests
{
    [AvaloniaFact]
    public async Task Panels_and_hints_hide_and_show_and_the_animation_panel_detaches_and_docks_back()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        // Column 0 of PaneGrid holds the iterator panel and column 4 the properties panel, so the
        // same steps check both.
        foreach (var (item, panel, column) in new[]
                 {
                     (window.MenuPanelIterators, (Control)window.LeftPanel, 0),
                     (window.MenuPanelProperties, window.PropertiesPanel, 4),
                 })
        {
            Shell.Click(item);
            Assert.False(panel.IsVisible);
            Assert.Equal(0, window.PaneGrid.ColumnDefinitions[column].Width.Value);
            Assert.DoesNotContain("✓", (string)item.Header!);
            Shell.Click(item);
            Assert.True(panel.IsVisible);
            Assert.True(window.PaneGrid.ColumnDefinitions[column].Width.Value > 0);
            Assert.StartsWith("✓", (string)item.Header!);
        }
        Shell.Click(window.MenuPanelGraph);
        Assert.Equal((false, 0.0), (window.GraphPanel.IsVisible, window.ViewportSplit.RowDefinitions[2].Height.Value));
        Shell.Click(window.MenuPanelGraph);
        // The graph row comes back at 300 rather than at whatever height it had, so the restored
        // height is fixed.
        Assert.Equal((true, 300.0), (window.GraphPanel.IsVisible, window.ViewportSplit.RowDefinitions[2].Height.Value));
        Shell.Click(window.MenuToggleHints);
        Assert.False(window.HintText.IsVisible);
        Shell.Click(window.MenuToggleHints);
        Assert.True(window.HintText.IsVisible);

        // Detached by its ⧉ button and docked back by the button, then by closing its window.
        var host = (ContentControl)window.AnimationView.Parent!;
        var detach = window.AnimationView.GetLogicalDescendants().OfType<ToggleButton>().Single(b => b.Content as string == "⧉");
        Shell.Click(detach);
        var own = await Shell.Dialog(window, "Animation");
        // While detached, the view's parent is the new window itself, not a container inside it.
        Assert.Same(own, window.AnimationView.Parent);
        Shell.Click(detach);
        await TestApp.Until(() => window.AnimationView.Parent == host);
        Shell.Click(detach);
        own = await Shell.Dialog(window, "Animation");
        own.Close();
        await TestApp.Until(() => window.AnimationView.Parent == host);
        // Closing the window docks the view back and leaves that window hidden; the toggle has to
        // work again after a close.
        Assert.False(own.IsVisible);
    }
}
