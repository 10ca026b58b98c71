/*
 * Tests plugin reloading, opening plugin files and the transform browser. The first test edits the
 * shipped Linear and Vignette files, reloads, and checks that the fractal and the UI lists pick up
 * the new text; it restores the files in finally. The second test works on a temporary copy of the
 * library instead, because it deletes a file. The browser test builds a TransformBrowser alone in
 * a window. It finds rows and detail flyouts by layout: each row is a Button whose Grid holds the
 * name TextBlock first and the ⋮ button second.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using IFSRenderer.AvaloniaShell.Controls;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell.Tests;

public class PluginTests
{
    [AvaloniaFact]
    public async Task Reload_plugins_follows_transform_and_effect_files_changed_on_disk()
    {
        var transform = Path.Combine(AssetPaths.Transforms, "Linear.ifstf");
        var effect = Path.Combine(AssetPaths.Library, "PostEffects", "Vignette.ifsfx");
        var (transformText, effectText) = (File.ReadAllText(transform), File.ReadAllText(effect));
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        try
        {
            // Every `"Description": "` in the file gets an "Edited. " prefix, so each description
            // now starts with a marker the checks can look for.
            Write(transform, transformText.Replace("\"Description\": \"", "\"Description\": \"Edited. "));
            Write(effect, effectText.Replace("\"Description\": \"", "\"Description\": \"Edited. "));
            Shell.Click(window.BtnReloadPlugins);
            // The service's list updates before the status text, so the test waits for the service
            // first and then for the message.
            await TestApp.Until(() => service.Transforms.Any(t => t.Description!.StartsWith("Edited.")));
            await TestApp.Until(() => window.StatusText.Text!.StartsWith("Reloaded"));

            // The fractal's iterators and layers use the reloaded plugins, and so do the lists.
            var fractal = service.Current!;
            // Contains compares against the new plugin objects, so an iterator still pointing at a
            // pre-reload instance fails here.
            Assert.All(fractal.Iterators, it => Assert.Contains(it.Transform, service.Transforms));
            Assert.StartsWith("Edited.", fractal.PostEffects.Single().Effect.Description);
            // A selection of -1 would mean the combo lost its item when its source list was
            // replaced.
            Assert.True(window.TransformCombo.SelectedIndex >= 0);
            Assert.Contains(Details(window.TransformBrowserView, "Linear").GetLogicalDescendants().OfType<TextBlock>(), t => t.Text!.StartsWith("Edited."));
        }
        finally
        {
            // Runs even if an assertion throws, so other tests read the unedited assets again.
            Write(transform, transformText);
            Write(effect, effectText);
        }
    }

    [Fact]
    public async Task A_reload_keeps_parameter_values_and_drops_a_transform_whose_include_is_missing()
    {
        // A private copy of the whole library, because this test deletes an include that the
        // shared assets need.
        var library = Directory.CreateTempSubdirectory("ifsrenderer-library").FullName;
        foreach (var file in Directory.GetFiles(AssetPaths.Library, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(library, Path.GetRelativePath(AssetPaths.Library, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        var transforms = Path.Combine(library, "Transforms");
        using var service = new RenderService();
        // Plain [Fact], so the service is started directly without a window.
        await service.StartAsync(library, transforms);
        var fractal = await IfsNodesSerializer.LoadJsonFileAsync(TestApp.Template, service.Transforms, service.Effects, true);
        service.LoadFractal(fractal, 64, 64);
        var swirl = fractal.Iterators.Single(it => it.Transform.Name == "Swirl");
        var oldSwirl = swirl.Transform;
        var core = fractal.Iterators[0];
        // Scale gets a non-default value so that the check after the reload shows it was carried
        // over, not re-read from the file.
        core.RealParams["Scale"] = 0.7;

        // Linear gains a parameter; Swirl's include goes away.
        var linear = Path.Combine(transforms, "Linear.ifstf");
        // The edit adds Shift with default 0.25 as the first entry of Linear's RealParams.
        File.WriteAllText(linear, File.ReadAllText(linear).Replace("\"RealParams\": {", "\"RealParams\": { \"Shift\": 0.25,"));
        // Removing this include makes Swirl fail to load, which is why only three names remain
        // after the reload.
        File.Delete(Path.Combine(library, "Includes", "complex.glsl"));
        await service.ReloadPluginsAsync(library, transforms);

        Assert.Equal(["Linear", "Sinusoidal", "Spherical"], service.Transforms.Select(t => t.Name).Order());
        // The Swirl iterator keeps its old plugin object instead of being removed or left without
        // a transform.
        Assert.Same(oldSwirl, swirl.Transform);
        Assert.Contains(core.Transform, service.Transforms);
        // core is Iterators[0] and gains Shift, so it is a Linear iterator: its old value 0.7
        // survives and the new parameter takes its 0.25 default.
        Assert.Equal((0.7, 0.25), (core.RealParams["Scale"], core.RealParams["Shift"]));
        Directory.Delete(library, true);
    }

    [AvaloniaFact]
    public async Task Plugin_folder_and_sources_open_with_the_default_program()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var browser = window.TransformBrowserView;
        // Shell.Opened returns the path handed to the default program while the action runs, so
        // each line compares the target path, not any window.
        Assert.Equal(AssetPaths.Transforms, await Shell.Opened(() => Shell.Click(Tool(browser, "📂"))));
        Assert.Equal(AssetPaths.Library, await Shell.Opened(() => Shell.Click(window.BtnOpenEffectDir)));
        Assert.Equal(service.Current!.Iterators[0].Transform.FilePath, await Shell.Opened(() => Shell.Click(window.BtnEditTransform)));
        var swirl = service.Transforms.Single(t => t.Name == "Swirl").FilePath;
        Assert.Equal(swirl, await Shell.Opened(() => Shell.Click(Shell.Find<Button>(Details(window.TransformBrowserView, "Swirl"), "✏️ Edit source"))));
        // The only button in the PostFx layers with a flyout is the effect card's info button; its
        // flyout holds the edit-source button.
        var effectInfo = window.PostFxLayers.GetLogicalDescendants().OfType<Button>().Single(b => b.Flyout != null);
        var vignette = service.Effects.Single(e => e.Name == "Vignette").FilePath;
        Assert.Equal(vignette, await Shell.Opened(() => Shell.Click(Shell.Find<Button>((StackPanel)((Flyout)effectInfo.Flyout!).Content!, "✏️ Edit source"))));
        // The effect card last chosen is the one the panel's edit button opens.
        window.PostFxLayers.Children[0].GetLogicalDescendants().OfType<CheckBox>().First().Focus();
        Assert.Equal(vignette, await Shell.Opened(() => Shell.Click(window.BtnEditEffect)));
    }

    [AvaloniaFact]
    public async Task The_transform_browser_filters_by_name_first_then_by_tag_and_its_details_do_not_add_the_transform()
    {
        // Uses the browser on its own in a bare window, so filtering and the ⋮ flyout are checked
        // without the main window.
        var browser = new TransformBrowser();
        var window = new Window { Width = 300, Height = 400, Content = browser };
        window.Show();
        var (transforms, _) = await TestApp.LoadPlugins();
        browser.SetTransforms(transforms);
        var activated = new List<string>();
        browser.TransformActivated += p => activated.Add(p.Name);
        var filter = browser.GetLogicalDescendants().OfType<TextBox>().Single();

        filter.Text = "w";
        // With "w", Swirl matches by name and Sinusoidal by its "wave" tag; Swirl's "twist" tag is
        // not counted a second time.
        await TestApp.Until(() => Rows(browser).Count == 2);
        // A name that holds it, then a tag that does ("wave"); Swirl's tag "twist" does not list it twice.
        Assert.Equal(["Swirl", "Sinusoidal"], Rows(browser));
        filter.Text = "s";
        await TestApp.Until(() => Rows(browser).Count == 4);
        // The three names that start with it come before Linear, which only a tag ("basic") holds.
        Assert.All(Rows(browser).Take(3), name => Assert.StartsWith("S", name));
        Assert.Equal("Linear", Rows(browser)[3]);
        // "SW" still finds Swirl, so matching does not depend on case.
        filter.Text = "SW";
        await TestApp.Until(() => Rows(browser).Count == 1);

        // The ⋮ button shows on hover and opens the details, without adding the transform.
        var row = Row(browser, "Swirl");
        var more = (Button)((Grid)row.Content!).Children[1];
        // The mouse first moves onto the row, because the ⋮ button only shows on hover; RunJobs
        // lets the hover state apply before the click.
        window.MouseMove(row.TranslatePoint(new Point(10, 10), window)!.Value);
        Dispatcher.UIThread.RunJobs();
        // Clicks the button's centre, converted into window coordinates, so the press lands on the
        // ⋮ button and not on the row under it.
        var point = more.TranslatePoint(new Point(more.Bounds.Width / 2, more.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        Assert.True(((Flyout)more.Flyout!).IsOpen);
        // No TransformActivated event means opening the details did not add Swirl.
        Assert.Empty(activated);
        var texts = Details(browser, "Swirl").GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(transforms.Single(t => t.Name == "Swirl").Description, texts);
        Assert.Contains("complex.glsl", texts);
    }

    private static void Write(string path, string text)
    {
        // Written whole in one move, so a test starting beside this one never reads half a file.
        File.WriteAllText(path + ".part", text);
        // Move with overwrite replaces the target in one step, so the file is never seen
        // half-written.
        File.Move(path + ".part", path, true);
    }

    /// <summary>
    /// Single throws unless exactly one button shows the glyph, so a duplicate or missing tool
    /// fails the test here.
    /// </summary>
    private static Button Tool(Control root, string glyph) =>
        root.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == glyph);

    /// <summary>The names in the Transforms browser, top to bottom.</summary>
    private static List<string> Rows(TransformBrowser browser) =>
        browser.GetLogicalDescendants().OfType<Button>().Where(b => b.Content is Grid)
            .Select(b => ((TextBlock)((Grid)b.Content!).Children[0]).Text!).ToList();

    private static Button Row(TransformBrowser browser, string name) =>
        browser.GetLogicalDescendants().OfType<Button>().Single(b => b.Content is Grid g && ((TextBlock)g.Children[0]).Text == name);

    /// <summary>The body of a transform's ⋮ details flyout in the browser.</summary>
    private static StackPanel Details(TransformBrowser browser, string name) =>
        (StackPanel)((Flyout)((Button)((Grid)Row(browser, name).Content!).Children[1]).Flyout!).Content!;
}
