using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using IFSEngine.Model;
using IFSRenderer.AvaloniaShell.Controls;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell.Tests;

/// <summary>Helpers for driving the main window's editing controls.</summary>
internal static class EditingWindow
{
    /// <summary>Types a value into the slider's box, as a user edit.</summary>
    public static void Type(this ValueSlider slider, double value) =>
        slider.GetLogicalDescendants().OfType<NumericUpDown>().Single().Value = (decimal)value;

    /// <summary>The control's centre in the window's coordinates, plus an offset.</summary>
    public static Point Centre(this Control control, MainWindow window, double dx = 0, double dy = 0) =>
        control.TranslatePoint(new Point(control.Bounds.Width / 2 + dx, control.Bounds.Height / 2 + dy), window)!.Value;

    /// <summary>Where a place in the graph shows in the window, with the graph fitted as it is after loading.</summary>
    public static Point GraphPoint(this MainWindow window, IFS f, double x, double y)
    {
        var editor = window.NodeEditorView;
        var nodes = f.Iterators.Select(it => IteratorPositions.GetPosition(it)!).ToList();
        double pad = f.Iterators.Max(it => 50 + Math.Clamp(10 * it.BaseWeight, 0, 50));
        double x0 = nodes.Min(p => p.X) - pad, x1 = nodes.Max(p => p.X) + pad, y0 = nodes.Min(p => p.Y) - pad, y1 = nodes.Max(p => p.Y) + pad;
        double zoom = Math.Clamp(Math.Min(editor.Bounds.Width / (x1 - x0 + 56), editor.Bounds.Height / (y1 - y0 + 56)), 0.25, 4);
        return editor.Centre(window, (x - (x0 + x1) / 2) * zoom, (y - (y0 + y1) / 2) * zoom);
    }

    public static void Click(this MainWindow window, Point at, MouseButton button = MouseButton.Left)
    {
        window.MouseDown(at, button);
        window.MouseUp(at, button);
    }

    public static void Press(this Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static void Key(this MainWindow window, PhysicalKey key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        window.KeyPressQwerty(key, modifiers);
        window.KeyReleaseQwerty(key, modifiers);
    }

    /// <summary>Drops a file on the control, as from a file manager.</summary>
    public static void Drop(this MainWindow window, Control on, string path)
    {
        var file = DispatchProxy.Create<IStorageItem, LocalItem>();
        ((LocalItem)(object)file).Path = new Uri(path);
        var data = new DataObject();
        data.Set(DataFormats.Files, new[] { file });
        foreach (var type in new[] { Avalonia.Input.Raw.RawDragEventType.DragEnter, Avalonia.Input.Raw.RawDragEventType.DragOver, Avalonia.Input.Raw.RawDragEventType.Drop })
            window.DragDrop(on.Centre(window), type, data, DragDropEffects.Copy, RawInputModifiers.None);
    }

    public class LocalItem : DispatchProxy
    {
        public Uri? Path;
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method?.Name == "get_Path" ? Path : null;
    }
}
