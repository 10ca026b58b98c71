using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Avalonia.Controls;
using IFSEngine.Model;
using IFSRenderer.AvaloniaShell.Controls;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell;

public partial class MainWindow
{
    /// <summary>Set while an undo or redo loads its state, which must not record another.</summary>
    private bool _restoring;

    /// <summary>The selected iterator's place in the fractal's list, as the Iterators[i] paths use it.</summary>
    private int _selectedIteratorIndex => _selectedIterator is null ? -1 : _iterators.IndexOf(_selectedIterator);

    /// <summary>Records the current fractal as the state an undo returns to.</summary>
    private void Snapshot()
    {
        if (_restoring || _service.Current is not { } f) return;
        _history.Push((IfsNodesSerializer.SerializeJsonString(f), _editedFilePath));
    }

    private void Undo() => Restore(_history.Undo);

    private void Redo() => Restore(_history.Redo);

    /// <summary>Loads the state the step gives back, linked to the file it was linked to.</summary>
    private void Restore(Func<(string State, string? Path), (string State, string? Path)?> step)
    {
        if (_service.Current is not { } f || step((IfsNodesSerializer.SerializeJsonString(f), _editedFilePath)) is not { } state) return;
        _restoring = true;
        try { LoadFractal(IfsNodesSerializer.DeserializeJsonString(state.State, _service.Transforms, _service.Effects, true), state.Path); }
        finally { _restoring = false; }
    }

    /// <summary>
    /// One slider per real parameter, then the vector parameters. An edit writes the dictionary
    /// and calls onChanged; with a path prefix (an iterator's "[id]") the sliders can be keyed.
    /// </summary>
    private void BuildParamSliders(StackPanel host, Dictionary<string, double> real, Dictionary<string, Vector3> vec3,
        Action onChanged, IReadOnlyDictionary<string, double>? realDefaults, IReadOnlyDictionary<string, Vector3>? vec3Defaults,
        string? pathPrefix)
    {
        host.Children.Clear();
        foreach (string key in real.Keys.ToList())
        {
            var slider = new ValueSlider
            {
                SliderSettings = new ValueSliderSettings
                {
                    Label = key,
                    DefaultValue = realDefaults?.GetValueOrDefault(key) ?? 0,
                    Increment = 0.01,
                    AnimationPath = pathPrefix is null ? null : $"Node{pathPrefix}.RealParams.[{key}]",
                    ValueWillChange = Snapshot,
                    ValueChanged = v =>
                    {
                        real[key] = v;
                        onChanged();
                    },
                },
                Value = real[key],
            };
            host.Children.Add(slider);
        }
        BuildVec3ParamSliders(host, vec3, onChanged, vec3Defaults, pathPrefix);
    }

    /// <summary>The export size's width over height, which the aspect link keeps.</summary>
    private void RecomputeAspect()
    {
        double w = (double)(ExportWidth.Value ?? 0), h = (double)(ExportHeight.Value ?? 0);
        _aspect = h > 0 ? w / h : 0;
    }

    /// <summary>Writes the background sliders' colour into the hex box.</summary>
    private void ShowBackgroundColour()
    {
        _syncingUi = true;
        try { BgHex.Text = $"#{(int)BgR.Value:X2}{(int)BgG.Value:X2}{(int)BgB.Value:X2}"; }
        finally { _syncingUi = false; }
    }

    private void ShowPalette(ColorPalette palette)
    {
        PaletteBar.Palette = palette;
        NodeEditorView.InvalidateVisual();
    }

    /// <summary>Whether the file is one of the shipped templates, which are never saved over.</summary>
    private static bool IsShippedTemplate(string path) =>
        Path.GetFullPath(path).StartsWith(Path.GetFullPath(Path.Combine(AssetPaths.Library, "Templates")) + Path.DirectorySeparatorChar);
}
