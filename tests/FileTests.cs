/*
 * Opens and saves fractals through the main window's menus and by dropping files, checking the
 * window title, the status text, the recent list and the files on disk. The tests share the
 * settings read by AppSettings.Load, including the recent list, so entries added by one test are
 * visible to the next. The headless save picker is dismissed at once, so a Save that needs a path
 * writes nothing. Scenes are copies of the template in their own temporary directories, and
 * several tests check that the template itself stays unchanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell.Tests;

/// <summary>Opening and saving through the window. One class, so the tests that share the settings file run one at a time.</summary>
public class FileTests
{
    /// <summary>
    /// Each call makes a new temporary directory, so two tests' files with the same name do not
    /// collide.
    /// </summary>
    private static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("ifsrenderer-files").FullName, name);

    /// <summary>
    /// Takes the first item in the menu's ItemsSource whose header is exactly the given text, and
    /// throws if there is none.
    /// </summary>
    private static MenuItem Entry(MenuItem menu, string header) =>
        menu.ItemsSource!.Cast<MenuItem>().First(i => (string)i.Header! == header);

    [AvaloniaFact]
    public async Task A_scene_opened_from_Recent_is_saved_back_to_its_file_and_opens_again()
    {
        var path = TempFile("copy.ifsjson");
        File.Copy(TestApp.Template, path);
        // Adding the copy to the recent list before the window opens makes it appear in the Recent
        // menu.
        AppSettings.Load().AddRecent(path);
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);

        Shell.Click(Entry(window.MenuRecent, "copy.ifsjson"));
        // Opening from Recent links the document to its file, which shows as the file name in the
        // title.
        await TestApp.Until(() => window.Title == "IFSRenderer — copy.ifsjson");
        window.TitleBox.Text = "Edited";
        await TestApp.Until(() => service.Current!.Title == "Edited");
        Shell.Click(window.MenuSave);
        // Save writes back to the linked file without a picker, and the JSON then holds the edited
        // title.
        await TestApp.Until(() => File.ReadAllText(path).Contains("\"Title\": \"Edited\""));

        var saved = service.Current!;
        Shell.Click(Entry(window.MenuRecent, "copy.ifsjson"));
        // Reopening loads a new fractal object, so the wait is for the reference to change.
        await TestApp.Until(() => service.Current != saved);
        Assert.Equal("Edited", service.Current!.Title);
        Assert.Equal("IFSRenderer — copy.ifsjson", window.Title);
        // Reopening moves the path to the top of the recent list.
        Assert.Equal(path, AppSettings.Load().RecentFiles[0]);
    }

    [AvaloniaFact]
    public async Task Undo_past_an_open_unlinks_the_file_and_redo_links_it_again()
    {
        var path = TempFile("a.ifsjson");
        File.Copy(TestApp.Template, path);
        AppSettings.Load().AddRecent(path);
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);

        // A random fractal is loaded first, so undoing the open returns to it.
        Shell.Click(window.MenuRandom);
        Shell.Click(Entry(window.MenuRecent, "a.ifsjson"));
        await TestApp.Until(() => window.Title == "IFSRenderer — a.ifsjson");
        // Ctrl+Z undoes the open, which unlinks the file, so the title shows the random fractal's
        // again.
        window.Key(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal("IFSRenderer — Random fractal", window.Title);
        // The headless save picker is dismissed at once, so an unlinked document writes nothing.
        Shell.Click(window.MenuSave);
        // Nothing signals when the save is finished, so the test waits half a second and runs
        // pending UI jobs before comparing the file with the template.
        await Task.Delay(500);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(File.ReadAllText(TestApp.Template), File.ReadAllText(path));
        // Ctrl+Y redoes the open and links the file again.
        window.Key(PhysicalKey.Y, RawInputModifiers.Control);
        Assert.Equal("IFSRenderer — a.ifsjson", window.Title);
    }

    [AvaloniaFact]
    public async Task Save_on_a_template_asks_for_a_file_and_leaves_the_template_alone()
    {
        var before = File.ReadAllText(TestApp.Template);
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);

        var sample = service.Current;
        // A scene opened from Templates is not linked to its file, so Save has to ask for a path.
        Shell.Click(Entry(window.MenuTemplates, "nebula sample"));
        await TestApp.Until(() => service.Current != sample);
        window.TitleBox.Text = "Edited template";
        await TestApp.Until(() => service.Current!.Title == "Edited template");
        // The headless save picker is dismissed at once, so nothing is written and nothing is linked.
        Shell.Click(window.MenuSave);
        await Task.Delay(500);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.Equal(before, File.ReadAllText(TestApp.Template));
        Assert.Equal("IFSRenderer — Edited template", window.Title);
        // The template never enters the recent list.
        Assert.DoesNotContain(TestApp.Template, AppSettings.Load().RecentFiles);
    }

    [AvaloniaFact]
    public async Task A_png_dropped_on_the_window_gives_back_the_fractal_it_was_exported_with()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var path = TempFile("render.png");
        service.Current!.Title = "Exported";
        await service.ExportAsync(path, 32, 18, 1);
        // The title is changed after the export, so only parameters read back from the PNG can
        // restore Exported.
        service.Current.Title = "Changed since";

        await Drop(window, path);
        await TestApp.Until(() => service.Current.Title == "Exported");
        Assert.Equal("Parameters recovered from render.png", window.StatusText.Text);
    }

    /// <summary>A scene that does not parse and a PNG without parameters leave the fractal and say why.</summary>
    [AvaloniaTheory]
    [InlineData("broken.ifsjson", "Could not open: ")]
    [InlineData("plain.png", "That PNG has no embedded parameters")]
    public async Task A_file_that_holds_no_fractal_says_so_in_the_status_bar(string name, string message)
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var path = TempFile(name);
        // A PNG saved with a null fractal has no parameters; the other case writes JSON that
        // breaks off mid-object.
        if (name.EndsWith(".png"))
            PngParams.SavePng(path, new byte[4 * 4], 2, 2, null);
        else
            File.WriteAllText(path, "{ \"Title\": ");
        var loaded = service.Current;

        await Drop(window, path);
        await TestApp.Until(() => window.StatusText.Text?.StartsWith(message) == true);
        // The same fractal object stays loaded, and the failed path is not added to the recent
        // list.
        Assert.Same(loaded, service.Current);
        Assert.DoesNotContain(path, AppSettings.Load().RecentFiles);
    }

    /// <summary>
    /// Gets a storage file for the path from the window's provider, then raises DragEnter and Drop
    /// at the window point (400, 300).
    /// </summary>
    private static async Task Drop(MainWindow window, string path)
    {
        var data = new DataObject();
        data.Set(DataFormats.Files, new[] { (await window.StorageProvider.TryGetFileFromPathAsync(path))! });
        window.DragDrop(new Point(400, 300), RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        window.DragDrop(new Point(400, 300), RawDragEventType.Drop, data, DragDropEffects.Copy);
    }

    [Fact]
    public void Recent_keeps_the_ten_newest_files_newest_first_across_runs()
    {
        var settings = AppSettings.Load();
        for (int i = 0; i < 12; i++)
            settings.AddRecent($"/scenes/{i}.ifsjson");
        // Twelve paths are added, then path 5 again. The list keeps ten, newest first, and a
        // repeated path moves to the front instead of appearing twice.
        settings.AddRecent("/scenes/5.ifsjson");

        // After adding 0 to 11, the list runs from 11 down to 2. Re-adding 5 takes it out of the
        // middle and puts it first, so 2 still fills the tenth place.
        string[] expected = ["/scenes/5.ifsjson", "/scenes/11.ifsjson", "/scenes/10.ifsjson", "/scenes/9.ifsjson",
            "/scenes/8.ifsjson", "/scenes/7.ifsjson", "/scenes/6.ifsjson", "/scenes/4.ifsjson", "/scenes/3.ifsjson", "/scenes/2.ifsjson"];
        Assert.Equal(expected, settings.RecentFiles);
        // A fresh Load returns the same list, so AddRecent saves the settings as it goes.
        Assert.Equal(expected, AppSettings.Load().RecentFiles);
    }
}
