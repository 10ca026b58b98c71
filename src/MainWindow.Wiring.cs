/*
 * Connects every menu item, button, slider and view event of the main window to its action, in a
 * single pass when WireUi runs. Most edits follow one path: take a Snapshot of the state before
 * the change, change the model, and hand the renderer work through _service.Post or
 * PostThenRefresh, whose second action updates the controls once the render thread has applied the
 * first. The shared _syncingUi flag is raised around every programmatic write to a control, and
 * handlers return early while it is set, so values pushed into the UI are not treated as user
 * edits. The Closing handler and the _confirmedExit flag work together to ask once before the
 * window closes.
 */
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using IFSEngine.Model;
using IFSRenderer.AvaloniaShell.Controls;

namespace IFSRenderer.AvaloniaShell;

public partial class MainWindow
{
    #region Menus

    private void WireUi()
    {
        // ---- File / Edit / View / Help ----
        MenuOpen.Click += async (_, _) => await OpenFractal();
        MenuSave.Click += async (_, _) => await SaveFractal();
        MenuSaveAs.Click += async (_, _) => await SaveFractalAs();
        MenuNew.Click += (_, _) => NewFractal();
        MenuExportPng.Click += async (_, _) => await Export(".png");
        MenuExportExr.Click += async (_, _) => await Export(".exr");
        MenuExit.Click += (_, _) => Close();

        // An async handler cannot hold the close open while it awaits, so the first close is
        // always cancelled and the dialog decides. When the exit goes ahead, Close is called again
        // with _confirmedExit set, and that second pass returns at once without cancelling.
        Closing += async (_, e) =>
        {
            if (_confirmedExit) return;
            e.Cancel = true;
            switch (await Dialogs.ConfirmExit(this))
            {
                case Dialogs.ExitChoice.Cancel:
                    return;
                case Dialogs.ExitChoice.Save:
                    await SaveFractal();
                    // If the file still has no path after saving, for example because no save
                    // location was chosen, the window stays open. Any choice other than Cancel or
                    // Save falls through and exits without saving.
                    if (_editedFilePath == null) return;
                    break;
            }
            _confirmedExit = true;
            _service.Dispose();
            Close();
        };
        MenuRandom.Click += (_, _) => GenerateRandom();
        MenuResetCamera.Click += (_, _) => ResetCamera();
        ProjectionCombo.SelectionChanged += (_, _) =>
        {
            // The SelectedItem pattern also rejects a null selection, so clearing the combo
            // changes nothing.
            if (_syncingUi || ProjectionCombo.SelectedItem is not ProjectionType p) return;
            Snapshot();
            CameraChange(c => c.Projection = p);
            if (_service.Current is not { } f) return;
            // Both projections set a framing derived from the current image width: spherical gets
            // half the width as its last argument (1920 gives 1920 and 960, a 2:1 frame) and
            // azimuthal equidistant gets the width twice (a square). Other projections keep their
            // existing framing.
            if (p == ProjectionType.Spherical)
                ApplyProjectionFraming(f, 90, f.ImageResolution.Width, f.ImageResolution.Width / 2);
            else if (p == ProjectionType.AzimuthalEquidistant)
                ApplyProjectionFraming(f, 90, f.ImageResolution.Width, f.ImageResolution.Width);
        };

        WireKeyframing();
        WireToneMapping();
        WireQualitySliders();
        EnableDe.IsCheckedChanged += (_, _) =>
        {
            if (_syncingUi) return;
            var on = EnableDe.IsChecked == true;
            _service.Post(r => r.EnableDE = on);
        };
        FinalRenderMode.IsCheckedChanged += (_, _) =>
        {
            if (_syncingUi) return;
            var isFinal = FinalRenderMode.IsChecked == true;
            // The viewport size is read here on the UI thread, before any work is posted.
            var viewportSize = ViewportPixelSize();
            if (isFinal)
            {
                // The fractal and the export size are captured on the UI thread because the posted
                // lambda runs later on the render thread, where the controls must not be read.
                var final = _service.Current;
                var w = (int)ExportWidth.Value!.Value;
                var h = (int)ExportHeight.Value!.Value;
                _service.Post(r =>
                {
                    if (final == null) return;
                    // In final mode the fractal renders at the export resolution rather than at
                    // the viewport size, with a histogram scale of 1.
                    final.ImageResolution = new System.Drawing.Size(w, h);
                    r.LoadParams(final);
                    r.SetHistogramScale(1);
                });
            }
            else
                _service.SetViewport(viewportSize.Width, viewportSize.Height, fillViewport: true);
        };

        // ---- Export settings: presets, aspect link, background ----
        ResolutionPresets.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when the preset selection is cleared, and the upper bound
            // protects against a list that is shorter than the combo.
            if (_syncingUi || ResolutionPresets.SelectedIndex < 0 || ResolutionPresets.SelectedIndex >= _resolutionPresets.Count)
                return;
            var preset = _resolutionPresets[ResolutionPresets.SelectedIndex].Value;
            // Both numeric boxes are set under the sync flag so their ValueChanged handlers do not
            // apply the aspect link between the two writes; the link then takes the preset's
            // ratio, and the resolution is applied once afterwards.
            _syncingUi = true;
            try
            {
                ExportWidth.Value = preset[0];
                ExportHeight.Value = preset[1];
            }
            finally { _syncingUi = false; }
            RecomputeAspect();
            ApplyExportResolution();
        };
        ExportWidth.ValueChanged += (_, _) =>
        {
            if (_syncingUi) return;
            // The _aspect > 0 test avoids a division by zero before any ratio has been taken. The
            // write to the height is flagged so that the height handler does not link back to the
            // width.
            if (LinkAspect.IsChecked == true && _aspect > 0)
            {
                _syncingUi = true;
                // Example: width 1920 with _aspect 1.7778 gives 1920 / 1.7778 = 1080. An empty
                // width box reads as 0, which gives a height of 0.
                try { ExportHeight.Value = (int)Math.Round((double)ExportWidth.Value.GetValueOrDefault() / _aspect); }
                finally { _syncingUi = false; }
            }
            ApplyExportResolution();
        };
        ExportHeight.ValueChanged += (_, _) =>
        {
            if (_syncingUi) return;
            if (LinkAspect.IsChecked == true && _aspect > 0)
            {
                _syncingUi = true;
                // Mirror of the width rule: height 1080 times 1.7778 rounds to a width of 1920.
                try { ExportWidth.Value = (int)Math.Round((double)ExportHeight.Value.GetValueOrDefault() * _aspect); }
                finally { _syncingUi = false; }
            }
            ApplyExportResolution();
        };
        LinkAspect.IsCheckedChanged += (_, _) => RecomputeAspect();
        WireBackgroundChannel(BgR, "Red");
        WireBackgroundChannel(BgG, "Green");
        WireBackgroundChannel(BgB, "Blue");
        BgHex.TextChanged += (_, _) => ApplyBackgroundHex();
        BgHex.LostFocus += (_, _) => ShowBackgroundColour();

        // ---- Palette ----
        BtnLoadPalette.Click += async (_, _) => await LoadPaletteFile();
        BtnPickPalette.Click += async (_, _) => await PickPalette();
        // The snapshot is taken once, when a drag starts, instead of on every colour index change
        // made during the drag.
        PaletteBar.DragStarted += Snapshot;
        // The bar's value is written to the iterator and then mirrored into the numeric box under
        // the flag, so the box's own handler does not post the same change again.
        PaletteBar.ColorIndexChanged += v =>
        {
            if (_selectedIterator == null) return;
            IteratorChange(i => i.ColorIndex = v);
            _syncingUi = true;
            try { ItColorIndex.Value = v; }
            finally { _syncingUi = false; }
        };

        // ---- Iterators: full selected-iterator editor ----
        ShadingCombo.SelectionChanged += (_, _) =>
        {
            if (_syncingUi || _selectedIterator == null || ShadingCombo.SelectedItem is not ShadingMode mode) return;
            Snapshot();
            IteratorChange(i => i.ShadingMode = mode);
        };
        IteratorNameBox.TextChanged += (_, _) =>
        {
            if (_syncingUi || _selectedIterator is not { } it) return;
            // A blank or whitespace-only name is stored as null rather than as an empty string.
            var name = string.IsNullOrWhiteSpace(IteratorNameBox.Text) ? null : IteratorNameBox.Text;
            PostThenRefresh(_ => it.Name = name, () =>
            {
                RefreshIteratorLabel(it);
                NodeEditorView.InvalidateVisual();
            });
        };
        IteratorList.SelectionChanged += (_, _) =>
        {
            if (_syncingUi) return;
            var index = IteratorList.SelectedIndex;
            // An index outside the list, including -1 when nothing is selected, selects no
            // iterator. The same value is passed to the node editor so both views agree.
            var it = index >= 0 && index < _iterators.Count ? _iterators[index] : null;
            SelectIterator(it);
            NodeEditorView.Select(it);
        };
        BtnAddIterator.Click += (_, _) => AddIterator();
        BtnRemoveIterator.Click += (_, _) => RemoveSelected();
        BtnRemoveSelected.Click += (_, _) => RemoveSelected();
        BtnDuplicate.Click += (_, _) =>
        {
            Snapshot();
            DuplicateIterator(split: false);
        };
        BtnSplit.Click += (_, _) =>
        {
            Snapshot();
            DuplicateIterator(split: true);
        };
        BtnFlipOpacity.Click += (_, _) =>
        {
            if (_selectedIterator == null) return;
            Snapshot();
            // Toggles between 0 and 1: any positive opacity (0.4, say) becomes 0, and exactly 0
            // becomes 1. SelectIterator is called again afterwards to refresh the editor fields
            // with the new value.
            IteratorChange(i => i.Opacity = i.Opacity > 0 ? 0 : 1);
            SelectIterator(_selectedIterator);
            NodeEditorView.InvalidateVisual();
        };
        BtnFlipWeight.Click += (_, _) =>
        {
            if (_selectedIterator == null) return;
            Snapshot();
            // The weight uses the same 0/1 toggle as opacity.
            IteratorChange(i => i.BaseWeight = i.BaseWeight > 0 ? 0 : 1);
            SelectIterator(_selectedIterator);
            NodeEditorView.InvalidateVisual();
        };
        MenuAutoLayout.Click += (_, _) =>
        {
            Snapshot();
            NodeEditorView.ResetView();
        };
        TransformBrowserView.TransformActivated += p => AddIteratorWith(p);
        TransformBrowserView.ReloadRequested += async () => await ReloadPlugins();
        TransformBrowserView.OpenDirectoryRequested += () => OpenDirectory(Shared.AssetPaths.Transforms);
        TransformBrowserView.EditSourceRequested += p => OpenPluginSource(p?.FilePath, "transform");

        // ---- Rendering toggle ----
        MenuToggleRender.Click += (_, _) => ToggleRendering();
        BtnToggleRender.Click += (_, _) => ToggleRendering();
        MenuGenerator.Click += async (_, _) => await ShowGenerator();
        WorkgroupBox.ValueChanged += async (_, _) =>
        {
            if (_syncingUi) return;
            // An empty box falls back to 256 workgroups.
            await _service.SetWorkgroupCountAsync((int)(WorkgroupBox.Value ?? 256));
        };

        // ---- Plugin authoring ----
        BtnEditTransform.Click += (_, _) => OpenPluginSource(_selectedIterator?.Transform?.FilePath, "transform");
        BtnEditEffect.Click += (_, _) => OpenPluginSource(_selectedLayer?.Effect?.FilePath, "effect");
        BtnReloadPlugins.Click += async (_, _) => await ReloadPlugins();

        // ---- Animation: dopesheet wiring ----
        AnimationView.ParamsProvider = BuildAnimatableParams;
        AnimationView.SnapshotRequested = Snapshot;
        AnimationView.AudioFilePicker = PickAudioFile;
        AnimationView.ChannelCsvPicker = PickChannelCsv;
        AnimationView.ImportReported += message => StatusText.Text = message;
        // The sliders of the fractal, the camera and the selected iterator show the animated
        // values; the iterator's are only set, as rebuilding them at each frame stalls playback.
        void ShowAnimatedValues(IFS f)
        {
            PushStateToUi(f);
            RefreshCameraFields();
            if (_selectedIterator is { } it)
            {
                (ItWeight.Value, ItOpacity.Value, ItColorIndex.Value, ItColorSpeed.Value, ItStartWeight.Value, ItMix.Value, ItAdd.Value) =
                    (it.BaseWeight, it.Opacity, it.ColorIndex, it.ColorSpeed, it.StartWeight, it.Mix, it.Add);
                // Each slider's Label is the key into the iterator's RealParams.
                foreach (var slider in IteratorParams.Children.OfType<ValueSlider>())
                    slider.Value = it.RealParams[slider.Label];
            }
            ValueSlider.NotifyAnimationStateChanged();
        }
        AnimationView.TimeChanged += t =>
        {
            // With no animation channels there is nothing to evaluate, so time scrubbing leaves
            // the parameters as they are. The time t is in seconds.
            if (_service.Current is not { } f || f.Dopesheet.Channels.Count == 0) return;
            PostThenRefresh(r =>
            {
                f.EvaluateAt(TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(t)));
                // Evaluating the dopesheet changes the model's values, so the parameter buffer has
                // to be rebuilt for the GPU to see them.
                r.InvalidateParamsBuffer();
            }, () => ShowAnimatedValues(f));
        };
        AnimationView.Changed += () =>
        {
            if (_service.Current is not { } f) return;
            // With no channels left, for example after the last one is deleted, the controls are
            // only refreshed from the model's static values.
            if (f.Dopesheet.Channels.Count == 0) { PushStateToUi(f); ValueSlider.NotifyAnimationStateChanged(); return; }
            PostThenRefresh(r =>
            {
                f.EvaluateAt(TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(AnimationView.CurrentTime)));
                r.InvalidateParamsBuffer();
            }, () => ShowAnimatedValues(f));
        };
        AnimationView.ExportRequested += async () => await ExportClip();
        MenuSaveQuick.Click += async (_, _) => await SaveFractal();
        MenuExportFrames.Click += async (_, _) => await ExportClip();
        MenuExportVideo.Click += async (_, _) => await ExportVideo();
        // The button only sets the flag and the overlay text; it does not stop anything directly.
        BtnCancelExport.Click += (_, _) => { _exportCancelled = true; OverlayText.Text = "Cancelling…"; };
        MenuExportClipboard.Click += async (_, _) => await ExportToClipboard();
        MenuTutorials.Click += (_, _) => Dialogs.OpenUrl("https://ifsrenderer.example/wiki");
        MenuIssues.Click += (_, _) => Dialogs.OpenUrl("https://ifsrenderer.example/issues");
        MenuCheckUpdates.Click += (_, _) => Dialogs.OpenUrl("https://ifsrenderer.example/releases");

        // ---- Document metadata + toolbar quick actions ----
        TitleBox.TextChanged += (_, _) =>
        {
            // TextChanged arrives after the write that PushStateToUi makes under the flag, so
            // that echo is told apart by the text matching the document's title.
            if (_syncingUi || _service.Current is not { } fractal || TitleBox.Text == fractal.Title) return;
            var title = TitleBox.Text ?? "";
            _service.Post(_ => fractal.Title = title);
            // The window caption shows the saved file's name when there is one, and the edited
            // title otherwise.
            Title = $"IFSRenderer — {(_editedFilePath == null ? title : Path.GetFileName(_editedFilePath))}";
        };
        MenuSettings.Click += async (_, _) => await Dialogs.ShowSettings(this, _settings, ApplySettings);
        MenuAbout.Click += async (_, _) => await Dialogs.ShowAbout(this, _service.GpuName);
        MenuWiki.Click += (_, _) => Dialogs.OpenUrl("https://ifsrenderer.example/wiki");
        MenuForum.Click += (_, _) => Dialogs.OpenUrl("https://ifsrenderer.example/discussions");
        MenuReportBug.Click += (_, _) => Dialogs.OpenUrl("https://ifsrenderer.example/issues/new?assignees=&labels=&template=bug_report.md");
        MenuPanelIterators.Click += (_, _) => TogglePanel(LeftPanel, MenuPanelIterators, "_Tone mapping panel", 0, LeftSplitter, 200);
        MenuPanelProperties.Click += (_, _) => TogglePanel(PropertiesPanel, MenuPanelProperties, "_Properties panel", 4, RightSplitter, 250);
        MenuPanelGraph.Click += (_, _) =>
        {
            var show = !GraphPanel.IsVisible;
            GraphPanel.IsVisible = show;
            GraphSplitter.IsVisible = show;
            // Row 2 holds the graph panel at 300 pixels and row 1 the 4-pixel splitter. Both
            // collapse to zero height when the panel is hidden, so the viewport takes the freed
            // space.
            ViewportSplit.RowDefinitions[2].Height = show ? new GridLength(300) : new GridLength(0);
            ViewportSplit.RowDefinitions[1].Height = show ? new GridLength(4) : new GridLength(0);
            // The check mark in the header reflects the new visibility.
            MenuPanelGraph.Header = $"{(show ? "✓ " : "")}Node _graph panel";
        };
        MenuToggleHints.Click += (_, _) =>
        {
            HintText.IsVisible = !HintText.IsVisible;
            MenuToggleHints.Header = HintText.IsVisible ? "Hide control _hints" : "Show control _hints";
        };

        WireShortcuts();
        WireCameraSliders();
        BtnAnimateCamera.Click += (_, _) => AnimateCamera();
        NavLeft.Click += (_, _) => Orbit(-1, 0);
        NavRight.Click += (_, _) => Orbit(1, 0);
        NavUp.Click += (_, _) => Orbit(0, -1);
        NavDown.Click += (_, _) => Orbit(0, 1);
        // The camera moves a fixed 0.25 along its local z axis, forward for In and backward for
        // Out.
        NavIn.Click += (_, _) => CameraChange(c => c.Translate(new System.Numerics.Vector3(0, 0, 0.25f)));
        NavOut.Click += (_, _) => CameraChange(c => c.Translate(new System.Numerics.Vector3(0, 0, -0.25f)));
        NavHome.Click += (_, _) => ResetCamera();
        MenuUndo.Click += (_, _) => Undo();
        MenuRedo.Click += (_, _) => Redo();
        MenuCopyParams.Click += async (_, _) => await CopyParamsToClipboard();
        MenuPasteParams.Click += async (_, _) => await PasteParamsFromClipboard();
        // Only drags that carry files show the copy effect; any other drag is refused.
        AddHandler(DragDrop.DragOverEvent, (_, e) => e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            // Only the first dropped file is opened, and only when it has a local path.
            if (e.Data.GetFiles()?.FirstOrDefault()?.Path?.LocalPath is { } path)
                await OpenPath(path, true);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // ---- Node graph ----
        NodeEditorView.IteratorSelected += it =>
        {
            SelectIterator(it);
            var index = _iterators.IndexOf(it);
            // The index is -1 for an iterator that is not in the list, and then the list selection
            // is left unchanged. The write is flagged so the list handler does not call back into
            // the node editor.
            if (index >= 0)
            {
                _syncingUi = true;
                try { IteratorList.SelectedIndex = index; }
                finally { _syncingUi = false; }
            }
        };
        // Graph edits change weights and links that live in the parameter buffer, so the buffer is
        // invalidated on the render thread.
        NodeEditorView.GraphChanged += () => _service.Post(r => r.InvalidateParamsBuffer());
        NodeEditorView.SnapshotRequested = Snapshot;
        NodeEditorView.ConnectionSelected += OnConnectionSelected;
        NodeEditorView.FlipOpacityRequested += it =>
        {
            // Each graph context action first makes the clicked node the selection, because the
            // flip and duplicate helpers act on the selected iterator.
            SelectFromGraph(it);
            Snapshot();
            IteratorChange(i => i.Opacity = i.Opacity > 0 ? 0 : 1);
            SelectIterator(it);
            NodeEditorView.InvalidateVisual();
        };
        NodeEditorView.FlipWeightRequested += it =>
        {
            SelectFromGraph(it);
            Snapshot();
            IteratorChange(i => i.BaseWeight = i.BaseWeight > 0 ? 0 : 1);
            SelectIterator(it);
            NodeEditorView.InvalidateVisual();
        };
        NodeEditorView.DuplicateRequested += it =>
        {
            SelectFromGraph(it);
            Snapshot();
            DuplicateIterator(split: false);
        };
        NodeEditorView.SplitRequested += it =>
        {
            SelectFromGraph(it);
            Snapshot();
            DuplicateIterator(split: true);
        };
        TransformCombo.SelectionChanged += (_, _) =>
        {
            if (_syncingUi || _selectedIterator == null) return;
            // The index is checked against the service's transform list, since the combo's items
            // are indexed into it.
            if (TransformCombo.SelectedIndex < 0 || TransformCombo.SelectedIndex >= _service.Transforms.Count) return;
            Snapshot();
            var plugin = _service.Transforms[TransformCombo.SelectedIndex];
            // The iterator is captured now so that the posted work still targets it if the
            // selection changes before the work runs.
            var it = _selectedIterator;
            // Choosing the transform the iterator already has does nothing more.
            if (ReferenceEquals(plugin, it.Transform)) return;
            IteratorName.Text = plugin.Name;
            // The parameter sliders are rebuilt for the new transform's parameter set, with edits
            // invalidating the render parameter buffer, once the render thread has switched it.
            PostThenRefresh(r =>
            {
                it.SetTransform(plugin);
                r.InvalidateParamsBuffer();
            }, () =>
            {
                BuildParamSliders(IteratorParams, it.RealParams, it.Vec3Params, () =>
                    _service.Post(r => r.InvalidateParamsBuffer()), it.Transform?.RealParams, it.Transform?.Vec3Params, $"[{it.Id}]");
                RefreshIteratorLabel(it);
                NodeEditorView.InvalidateVisual();
            });
        };

        // The connection weight reuses the slider control; label, range and step are set here.
        ConnectionWeight.SliderSettings = new ValueSliderSettings
        {
            Label = "Weight",
            ToolTip = "The weight of the connection controls the transition probability between the two iterators. 0 weight means no connection.",
            DefaultValue = 1,
            MinValue = 0,
            Increment = 0.01,
            ValueWillChange = Snapshot,
            ValueChanged = v =>
            {
                // With no connection selected the slider changes nothing. The connection is
                // unpacked into its source and target iterators.
                if (_connection is not { } connection) return;
                var (from, to) = connection;
                PostThenRefresh(r =>
                {
                    // A weight of 0 removes the transition between the two iterators, as the
                    // tooltip states.
                    from.WeightTo[to] = v;
                    r.InvalidateParamsBuffer();
                }, NodeEditorView.InvalidateVisual);
            },
        };

        // ---- Post-process ----
        PostFxAddCombo.SelectionChanged += (_, _) =>
        {
            // The -1 index that the combo reports when its selection is cleared is ignored, so
            // only a real pick adds an effect.
            if (_syncingUi || PostFxAddCombo.SelectedIndex < 0) return;
            AddPostFx();
        };
        BtnReloadEffects.Click += async (_, _) => await ReloadPlugins();
        BtnOpenEffectDir.Click += (_, _) => OpenDirectory(Shared.AssetPaths.Library);

        // ---- Viewport camera navigation ----
        ViewportHost.PointerPressed += OnPointerPressed;
        ViewportHost.PointerMoved += OnPointerMoved;
        // Releasing the pointer ends any drag in progress.
        ViewportHost.PointerReleased += (_, _) => _dragging = false;
        ViewportHost.PointerWheelChanged += OnPointerWheel;
        ViewportHost.PropertyChanged += (_, e) =>
        {
            // Resizes only when a fractal is loaded. Only when final mode is off does the render
            // fill the viewport; otherwise the export resolution set above is kept.
            if (e.Property == BoundsProperty && _service.Current != null)
            {
                var s = ViewportPixelSize();
                _service.SetViewport(s.Width, s.Height, fillViewport: FinalRenderMode.IsChecked != true);
            }
        };
    }

    #endregion
}
