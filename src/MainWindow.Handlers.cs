/*
 * Turns the main window's control, menu, shortcut and node-graph events into edits on the current
 * fractal and its iterators. Changes to shared render data are handed to the render thread through
 * `_service.Post` or `PostThenRefresh`, and widget updates happen on the UI thread. The
 * `_syncingUi` flag is raised while code writes to controls itself, so the guarded change handlers
 * ignore those writes instead of re-applying or looping. Toggles, duplicates and transform
 * switches call `Snapshot()` before editing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using IFSEngine.Model;
using IFSRenderer.AvaloniaShell.Controls;
using IFSRenderer.AvaloniaShell.Rendering;
using IFSRenderer.Shared;
using System;
using System.IO;
using System.Linq;
using System.Numerics;

namespace IFSRenderer.AvaloniaShell;

public partial class MainWindow : Window
{
    /// <summary>
    /// Picks where the render resolution comes from: the export width and height in final-render
    /// mode, otherwise the viewport's pixel size.
    /// </summary>
    private void ApplyExportResolution()
    {
        if (_syncingUi) return;
        var finalMode = FinalRenderMode.IsChecked == true;
        var vp = ViewportPixelSize();
        // In final-render mode the export resolution is the resolution rendered at, so it has to
        // reach the GPU; otherwise the preview follows the viewport size.
        if (finalMode)
        {
            var doc = _service.Current;
            // The spinner values are read here on the UI thread, so the posted action uses the
            // values as they were when it was queued.
            int w = (int)ExportWidth.Value!.Value, h = (int)ExportHeight.Value!.Value;
            // `doc` is captured before posting and tested inside the action, so with no document
            // loaded the queued work does nothing. The histogram scale is set to 1.0 together with
            // the new resolution.
            _service.Post(r => { if (doc == null) return; doc.ImageResolution = new System.Drawing.Size(w, h); r.LoadParams(doc); r.SetHistogramScale(1.0); });
        }
        else _service.SetViewport(vp.Width, vp.Height, true);
    }

    private void OnResolutionPresetSelected(object? sender, SelectionChangedEventArgs e)
    {
        // `SelectedIndex` is -1 when the selection is cleared; those cases and any index past the
        // preset list end here.
        if (_syncingUi || ResolutionPresets.SelectedIndex < 0 || ResolutionPresets.SelectedIndex >= _resolutionPresets.Count)
            return;
        var res = _resolutionPresets[ResolutionPresets.SelectedIndex].Value;
        // Writing both spinners fires `OnWidthChanged` and `OnHeightChanged`. The flag makes them
        // return early, so the linked aspect does not overwrite the preset height and the
        // resolution is applied once, below.
        _syncingUi = true;
        try { ExportWidth.Value = res[0]; ExportHeight.Value = res[1]; }
        finally { _syncingUi = false; }
        ApplyExportResolution();
    }

    private void OnWidthChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_syncingUi) return;
        // Only the width is edited — re-derive the (locked) height from the remembered aspect.
        if (LinkAspect.IsChecked == true && _aspect > 0)
        {
            // `_aspect` is width over height, for example 16/9 ≈ 1.778, so a width of 1920 gives
            // 1920 / 1.778 ≈ 1080. The `_aspect > 0` test avoids dividing by zero. The flag stops
            // `OnHeightChanged` from then re-deriving the width.
            _syncingUi = true; try { ExportHeight.Value = (int)Math.Round((double)ExportWidth.Value.GetValueOrDefault() / _aspect); } finally { _syncingUi = false; }
        }
        ApplyExportResolution();
    }

    private void OnHeightChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_syncingUi) return;
        // Only the height is edited — re-derive the (locked) width from the remembered aspect.
        if (LinkAspect.IsChecked == true && _aspect > 0)
        {
            // This is the inverse of the width case: with `_aspect` 1.5, a height of 1080 gives a
            // width of 1080 × 1.5 = 1620. An empty height counts as 0.
            _syncingUi = true; try { ExportWidth.Value = (int)Math.Round((double)ExportHeight.Value.GetValueOrDefault() * _aspect); } finally { _syncingUi = false; }
        }
        ApplyExportResolution();
    }

    private void OnLinkChanged(object? sender, RoutedEventArgs e) => RecomputeAspect();
    private void OnBackgroundHexChanged(object? sender, TextChangedEventArgs e) => ApplyBackgroundHex();
    private void OnBackgroundSwatchClicked(object? sender, RoutedEventArgs e) => ShowBackgroundColour();
    private async void OnPaletteLoadClicked(object? sender, RoutedEventArgs e) => await LoadPaletteFile();
    private async void OnPalettePickClicked(object? sender, RoutedEventArgs e) => await PickPalette();

    /// <summary>
    /// Unlike most handlers here, this has no `_syncingUi` test at entry. It edits the iterator
    /// first, then mirrors the value into `ItColorIndex` under the flag, so handlers guarded by the
    /// flag skip that write.
    /// </summary>
    private void OnColourIndexChanged(double v)
    {
        if (_selectedIterator == null) return;
        IteratorChange(it => it.ColorIndex = v);
        _syncingUi = true;
        try { ItColorIndex.Value = v; } finally { _syncingUi = false; }
    }

    private void OnShadingChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Any selected item that is not a `ShadingMode`, including null, ends the handler.
        if (_syncingUi || _selectedIterator == null || ShadingCombo.SelectedItem is not ShadingMode mode) return;
        IteratorChange(it => it.ShadingMode = mode);
    }

    private void OnNameChanged(object? sender, TextChangedEventArgs e)
    {
        if (_syncingUi || _selectedIterator == null) return;
        // An empty box clears the name.
        string? name = string.IsNullOrWhiteSpace(IteratorNameBox.Text) ? null : IteratorNameBox.Text;
        // The iterator is captured so the render-thread action names the one selected now, even if
        // the selection changes before it runs.
        var it = _selectedIterator;
        _service.Post(_ => it.Name = name);
        RefreshIteratorLabel(it);
        NodeEditorView.InvalidateVisual();
    }

    private void OnIteratorSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncingUi) return;
        int i = IteratorList.SelectedIndex;
        // A -1 or out-of-range index becomes null, which clears the selection in both the panel
        // and the graph.
        Iterator? it = i >= 0 && i < _iterators.Count ? _iterators[i] : null;
        SelectIterator(it);
        NodeEditorView.Select(it);
    }


    private void OnAddIterator(object? sender, RoutedEventArgs e) => AddIterator();
    private void OnRemoveIterator(object? sender, RoutedEventArgs e) => RemoveSelected();
    private void OnRemoveIteratorButton(object? sender, RoutedEventArgs e) => RemoveSelected();
    private void OnDuplicate(object? sender, RoutedEventArgs e) { Snapshot(); DuplicateIterator(false); }
    private void OnDuplicateChild(object? sender, RoutedEventArgs e) { Snapshot(); DuplicateIterator(true); }

    /// <summary>
    /// The toggle maps any positive opacity to 0 and 0 to 1. An opacity of 0.4 therefore comes back
    /// as 1 after two toggles, not as 0.4.
    /// </summary>
    private void OnToggleSelectedEnabled(object? sender, RoutedEventArgs e)
    {
        if (_selectedIterator == null) return;
        Snapshot();
        IteratorChange(it => it.Opacity = it.Opacity > 0 ? 0 : 1);
        // The iterator is selected again so its panel widgets show the toggled value.
        SelectIterator(_selectedIterator);
        NodeEditorView.InvalidateVisual();
    }

    /// <summary>
    /// Works like the opacity toggle: any positive base weight becomes 0 and 0 becomes 1.
    /// </summary>
    private void OnToggleSelectedWeight(object? sender, RoutedEventArgs e)
    {
        if (_selectedIterator == null) return;
        Snapshot();
        IteratorChange(it => it.BaseWeight = it.BaseWeight > 0 ? 0 : 1);
        SelectIterator(_selectedIterator);
        NodeEditorView.InvalidateVisual();
    }

    /// <summary>Reset the node graph's view.</summary>
    private void OnResetView(object? sender, RoutedEventArgs e)
    {
        Snapshot();
        NodeEditorView.ResetView();
    }

    private async void OnReloadPlugins() => await ReloadPlugins();

    private void OnOpenTransformDir()
        => OpenDirectory(AssetPaths.Transforms);

    private void OnToggleStartStop(object? sender, RoutedEventArgs e) => ToggleRendering();
    private void OnToggleStartStopShortcut(object? sender, RoutedEventArgs e) => ToggleRendering();
    private async void OnAutoGenerate(object? sender, RoutedEventArgs e) => await ShowGenerator();

    private async void OnWorkgroupChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_syncingUi) return;
        // An empty spinner falls back to 256 workgroups.
        await _service.SetWorkgroupCountAsync((int)(WorkgroupBox.Value ?? 256));
    }

    /// <summary>Open the selected iterator's transform script.</summary>
    private void OnEditScript(object? sender, RoutedEventArgs e)
        => OpenPluginSource(_selectedIterator?.Transform?.FilePath, "transform");

    /// <summary>Open the selected post-FX layer's effect script.</summary>
    private void OnEditLayerScript(object? sender, RoutedEventArgs e)
        => OpenPluginSource(_selectedLayer?.Effect?.FilePath, "effect");

    private async void OnReloadEffects(object? sender, RoutedEventArgs e) => await ReloadPlugins();

    private async void OnSaveFractal(object? sender, RoutedEventArgs e) => await SaveFractal();

    private async void OnExportClip(object? sender, RoutedEventArgs e) => await ExportClip();

    /// <summary>Render the animation as video.</summary>
    private async void OnExportVideo(object? sender, RoutedEventArgs e)
    {
        await ExportVideo();
    }

    /// <summary>Ask the running export to stop.</summary>
    private void OnCancelExport(object? sender, RoutedEventArgs e)
    {
        // Only the flag and the overlay text change here. The overlay shows the request right
        // away, while the running export decides when to stop.
        _exportCancelled = true;
        OverlayText.Text = "Cancelling…";
    }

    /// <summary>Render and place the image on the clipboard.</summary>
    private async void OnExportImage(object? sender, RoutedEventArgs e)
    {
        await ExportToClipboard();
    }

    private void OnTitleChanged(object? sender, TextChangedEventArgs e)
    {
        // The current fractal is read before the `_syncingUi` test, and an unloaded document
        // leaves the window caption unchanged.
        var fractal = _service.Current;
        if (_syncingUi || fractal == null) return;
        string title = TitleBox.Text ?? "";
        _service.Post(_ => fractal.Title = title);
        // The title doubles as the window caption; show the filename once one is known.
        Title = "IFSRenderer — " + (_editedFilePath == null ? title : Path.GetFileName(_editedFilePath));
    }
    /// <summary>
    /// `ApplySettings` is passed to the dialog as the callback for applying the edited settings.
    /// </summary>
    private async void OnOpenSettings(object? sender, RoutedEventArgs e)
        => await Dialogs.ShowSettings(this, _settings, ApplySettings);

    private async void OnOpenHelp(object? sender, RoutedEventArgs e)
        => await Dialogs.ShowAbout(this, _service.GpuName);

    private void OnEditTransformScript(TransformPlugin? p) => OpenPluginSource(p?.FilePath, "transform");

    /// <summary>Show a status message.</summary>
    private void OnStatus(string message)
    {
        StatusText.Text = message;
    }

    /// <summary>
    /// Evaluate the animation channels at a time on the render loop, without refreshing the widgets.
    /// </summary>
    private void OnClipTimeChanged(double t)
    {
        // With no animation channels there is nothing to evaluate, so nothing is posted and the
        // slider is not notified.
        var fractal = _service.Current;
        if (fractal == null || fractal.Dopesheet.Channels.Count == 0) return;
        // `t` is in seconds and goes through `TimeOnly`, so it must lie from zero up to, but not
        // including, one day.
        _service.Post(r => { fractal.EvaluateAt(TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(t))); r.InvalidateParamsBuffer(); });
        ValueSlider.NotifyAnimationStateChanged();
    }

    /// <summary>
    /// Animation-state change: re-evaluate at the current time, then refresh the widgets.
    /// </summary>
    private void OnAnimationStateChanged()
    {
        var fractal = _service.Current;
        if (fractal == null) return;
        // With no channels no render-thread work is queued. The widgets are refreshed straight
        // away from the fractal's current values.
        if (fractal.Dopesheet.Channels.Count == 0) { PushStateToUi(fractal); ValueSlider.NotifyAnimationStateChanged(); return; }   // nothing to play: no render
        // The evaluation runs on the render thread first, and only then are the widgets refreshed
        // on the UI thread, so they show the evaluated values.
        PostThenRefresh(r => { fractal.EvaluateAt(TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(AnimationView.CurrentTime))); r.InvalidateParamsBuffer(); },
            () => { PushStateToUi(fractal); ValueSlider.NotifyAnimationStateChanged(); });
    }
    // ===================================================================
    // Animation timeline
    // ===================================================================

    private async void OnExportAnimationClick() => await ExportClip();

    // ===================================================================
    // Workspace toggles
    // ===================================================================

    private void OnToggleLeftPanel(object? sender, RoutedEventArgs e)
        => TogglePanel(LeftPanel, MenuPanelIterators, "_Tone mapping panel", column: 0, LeftSplitter, 200);

    /// <summary>
    /// The properties panel sits in grid column 4, and 250 is passed alongside its splitter, as the
    /// left panel passes 200.
    /// </summary>
    private void OnTogglePropertiesPanel(object? sender, RoutedEventArgs e)
        => TogglePanel(PropertiesPanel, MenuPanelProperties, "_Properties panel", column: 4, RightSplitter, 250);

    private void OnToggleGraphPanel(object? sender, RoutedEventArgs e)
    {
        // Row 2 holds the graph at 300 px and row 1 the 4 px splitter. Hiding sets both rows to 0
        // so no gap is left behind.
        bool show = !GraphPanel.IsVisible;
        GraphPanel.IsVisible = show;
        GraphSplitter.IsVisible = show;
        ViewportSplit.RowDefinitions[2].Height = show ? new GridLength(300) : new GridLength(0);
        ViewportSplit.RowDefinitions[1].Height = show ? new GridLength(4) : new GridLength(0);
        // A leading check mark in the menu header shows that the panel is visible.
        MenuPanelGraph.Header = (show ? "✓ " : "") + "Node _graph panel";
    }
    private void OnToggleOverlay(object? sender, RoutedEventArgs e)
    {
        // The menu text flips between "Hide" and "Show" to match the new visibility.
        HintText.IsVisible = !HintText.IsVisible;
        MenuToggleHints.Header = HintText.IsVisible ? "Hide control _hints" : "Show control _hints";
    }

    // ===================================================================
    // Camera orbit
    // ===================================================================

    private void OnAnimateCamera(object? sender, RoutedEventArgs e) => AnimateCamera();

    /// <summary>
    /// The sign gives the direction. Up passes -1 as `dy`, which `Orbit` negates when Y is
    /// inverted.
    /// </summary>
    private void OnOrbitLeft(object? sender, RoutedEventArgs e) => Orbit(-1, 0);
    private void OnOrbitRight(object? sender, RoutedEventArgs e) => Orbit(+1, 0);
    private void OnOrbitUp(object? sender, RoutedEventArgs e) => Orbit(0, -1);
    private void OnOrbitDown(object? sender, RoutedEventArgs e) => Orbit(0, +1);

    /// <summary>
    /// Zooming is a fixed step of 0.25 along the camera's z axis, positive to zoom in and negative
    /// to zoom out.
    /// </summary>
    private void OnCameraZoomIn(object? sender, RoutedEventArgs e)
        => CameraChange(c => c.Translate(new Vector3(0, 0, 0.25f)));

    private void OnCameraZoomOut(object? sender, RoutedEventArgs e)
        => CameraChange(c => c.Translate(new Vector3(0, 0, -0.25f)));

    private void OnResetCamera(object? sender, RoutedEventArgs e)
        => ResetCamera();

    /// <summary>
    /// Orbit the camera around the point at its focus distance.
    /// </summary>
    private void Orbit(float dx, float dy)
    {
        // The controls are read here, on the UI thread; the action runs on the render thread.
        float sensitivity = (float)Sensitivity.Value;
        // Inverting Y only flips the vertical step; the horizontal step is unchanged.
        float pitch = InvertY.IsChecked == true ? -dy : dy;
        CameraChange(c =>
        {
            // The step scales with field of view. For example, at 60° with sensitivity 1, k ≈
            // 0.333, so each press turns by about 0.05 per axis (k × 0.15).
            float k = (float)c.FieldOfView / 180f * sensitivity;
            // The pivot is the point at focus distance along the view direction, so orbiting keeps
            // that point in place on screen.
            Vector3 anchor = c.Position + c.ForwardDirection * (float)c.FocusDistance;
            c.OrbitAround(anchor, new Vector3(dx * k * 0.15f, pitch * k * 0.15f, 0));
        });
    }
    private void OnUndoButton(object? sender, RoutedEventArgs e) => Undo();
    private void OnRedoButton(object? sender, RoutedEventArgs e) => Redo();
    private async void OnCopyParamsClicked(object? sender, RoutedEventArgs e) => await CopyParamsToClipboard();
    private async void OnPasteParamsClicked(object? sender, RoutedEventArgs e) => await PasteParamsFromClipboard();



    /// <summary>
    /// Opens the first dropped file and adds it to the recent list.
    /// </summary>
    private async void OnDropFile(object? sender, DragEventArgs e)
    {
        // Only the first dropped item is used, and only when it has a local path. Other drops are
        // ignored.
        if (e.Data.GetFiles()?.FirstOrDefault()?.Path?.LocalPath is { } path)
            await OpenPath(path, addToRecents: true);
    }
    // ===================================================================
    // Node graph
    // ===================================================================

    /// <summary>
    /// Selection made in the node graph: select the iterator and keep the list in step.
    /// </summary>
    private void SelectFromGraph(Iterator it)
    {
        // Selecting first sets the iterator that the graph handlers below then edit.
        SelectIterator(it);
        // `IndexOf` returns -1 for an iterator not in the list, and the list is then left as it
        // was.
        int i = _iterators.IndexOf(it);
        if (i >= 0)
        {
            // The flag keeps `OnIteratorSelected` from running and pushing the selection back into
            // the graph.
            _syncingUi = true;
            try { IteratorList.SelectedIndex = i; } finally { _syncingUi = false; }
        }
    }

    private void OnGraphParamsChanged()
    {
        _service.Post(r => r.InvalidateParamsBuffer());
    }

    /// <summary>
    /// Graph-panel shortcuts, forwarded from NodeEditor. Each routes to the same
    /// handler as the corresponding list-panel button, so edits remain fully undoable.
    /// </summary>
    private void OnGraphToggleEnabled(Iterator it)
    {
        // `IteratorChange` is not given the iterator, so selecting the clicked node first is what
        // makes it the one toggled.
        SelectFromGraph(it);
        Snapshot();
        IteratorChange(i => i.Opacity = i.Opacity > 0 ? 0 : 1);
        SelectIterator(it);
        NodeEditorView.InvalidateVisual();
    }

    private void OnGraphToggleWeight(Iterator it)
    {
        SelectFromGraph(it);
        Snapshot();
        IteratorChange(i => i.BaseWeight = i.BaseWeight > 0 ? 0 : 1);
        SelectIterator(it);
        NodeEditorView.InvalidateVisual();
    }

    private void OnGraphDuplicate(Iterator it)
    {
        // Duplication works on the current selection, so the clicked node is selected before the
        // snapshot and the copy.
        SelectFromGraph(it);
        Snapshot();
        DuplicateIterator(false);
    }

    private void OnGraphDuplicateChild(Iterator it)
    {
        SelectFromGraph(it);
        Snapshot();
        DuplicateIterator(true);
    }

    private void OnTransformChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncingUi || _selectedIterator == null) return;
        int index = TransformCombo.SelectedIndex;
        // A -1 or out-of-range index leaves the transform unchanged and takes no snapshot.
        if (index < 0 || index >= _service.Transforms.Count) return;
        // The snapshot comes before the same-transform test, so picking the current transform
        // again still records one.
        Snapshot();
        var plugin = _service.Transforms[index];
        var it = _selectedIterator;
        if (plugin == it.Transform) return;
        // The displayed name changes at once, before the render thread has switched the transform.
        IteratorName.Text = plugin.Name;
        // The sliders are rebuilt for the new transform's parameters once the render thread has
        // switched it. Each slider edit only invalidates the params buffer.
        PostThenRefresh(r =>
        {
            it.SetTransform(plugin);
            r.InvalidateParamsBuffer();
        }, () =>
        {
            // The sliders are built from the iterator's values after the switch. Each slider edit
            // only queues a params-buffer refresh, and `[Id]` labels the slider set.
            BuildParamSliders(IteratorParams, it.RealParams, it.Vec3Params,
                () => _service.Post(r => r.InvalidateParamsBuffer()),
                it.Transform?.RealParams, it.Transform?.Vec3Params, $"[{it.Id}]");
            RefreshIteratorLabel(it);
            NodeEditorView.InvalidateVisual();
        });
    }

    private void OnGraphWeightChanged(double v)
    {
        // With no connection selected the edit is dropped. Otherwise the weight is stored on the
        // source iterator, keyed by the target.
        if (_connection is not { } conn) return;
        var (from, to) = conn;
        _service.Post(r =>
        {
            from.WeightTo[to] = v;
            r.InvalidateParamsBuffer();
        });
        NodeEditorView.InvalidateVisual();
    }

    private void OnPostFxAddChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared selection (-1) does not add a layer; any real pick adds one.
        if (_syncingUi || PostFxAddCombo.SelectedIndex < 0) return;
        AddPostFx();
    }

    private async void OnReloadPostFx(object? sender, RoutedEventArgs e) => await ReloadPlugins();

    private void OnOpenLibraryFolder(object? sender, RoutedEventArgs e)
        => OpenDirectory(AssetPaths.Library);

    private void OnDragEnd(object? sender, PointerReleasedEventArgs e)
    {
        _dragging = false;
    }

    private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only bounds changes resize the viewport, and only once a document is loaded. The third
        // argument is true unless in final-render mode, matching the flag `ApplyExportResolution`
        // passes outside it.
        if (e.Property == BoundsProperty && _service.Current != null)
        {
            var vp = ViewportPixelSize();
            _service.SetViewport(vp.Width, vp.Height, FinalRenderMode.IsChecked != true);
        }
    }

    private void AddShortcut(string gesture, Action invoke, bool beatsTextInput = true)
    {
        // The gesture string is parsed here, so a malformed string fails when the shortcut is
        // registered, not when the key is pressed.
        _shortcuts.Add(new Shortcut(KeyGesture.Parse(gesture), invoke, beatsTextInput));
    }

    /// <summary>
    /// Gives 1 for a held key and 0 otherwise, so key states can be combined by arithmetic. For
    /// example, two opposite keys both held give 1 − 1 = 0.
    /// </summary>
    private float KeyValue(Key k) => _keysDown.Contains(k) ? 1f : 0f;
}
