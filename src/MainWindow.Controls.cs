/*
 * Builds and updates the main window's editing controls. These are per-axis numeric editors that
 * write vector parameters back into their dictionary, a post-effect layer list, template and
 * recent-file menus, clipboard copy and paste of the fractal as JSON, keyboard navigation that
 * moves the camera on a 16 ms timer, camera field refresh and panel toggling. Each layer edit
 * calls Snapshot(), posts the change through _service, and then rebuilds the layer cards from
 * f.PostEffects. _syncingUi is raised while the code itself writes control values, so handlers
 * that check it ignore those writes. _layers holds the order from the last rebuild, and MovePostFx
 * takes its indices from it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using IFSEngine.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

namespace IFSRenderer.AvaloniaShell;

public partial class MainWindow
{
    /// <summary>
    /// For each key, adds a label and three X/Y/Z rows of NumericUpDown. Each row writes its axis
    /// back into parameters[key] and then calls onChanged. An empty or null dictionary adds nothing
    /// to host.
    /// </summary>
    private void BuildVec3ParamSliders(
        StackPanel host,
        Dictionary<string, Vector3> parameters,
        Action onChanged,
        IReadOnlyDictionary<string, Vector3>? defaults,
        string? pathPrefix)
    {
        if (parameters == null || parameters.Count == 0)
            return;

        foreach (string key in parameters.Keys.ToList())
        {
            // A key with no entry in the defaults falls back to the zero vector; defaultValue is
            // passed to each axis but never read inside it.
            Vector3 def = defaults != null && defaults.TryGetValue(key, out Vector3 found) ? found : default;

            TextBlock label = new TextBlock { Text = key, FontSize = 13, Foreground = Brushes.Silver };
            label.Margin = new Thickness(0, 6, 0, 0);
            host.Children.Add(label);

            // Builds one axis row and wires it. The control takes decimals, so the double value is
            // converted on the way in and back to double on the way out.
            void axis(string axisName, double value, double defaultValue, Action<double> set)
            {
                string fmt = "0.####";
                const decimal lo = -1e6m;
                const decimal hi = 1e6m;
                decimal step = 0.01m;

                // Clamping before the decimal cast keeps the start value inside the control's ±1e6
                // range, so 2,000,000 is shown as 1000000.
                double initial = Math.Clamp(value, (double)lo, (double)hi);
                NumericUpDown num = new NumericUpDown
                {
                    FormatString = fmt,
                    Minimum = lo,
                    Maximum = hi,
                    Increment = step,
                    VerticalAlignment = VerticalAlignment.Center,
                    Value = (decimal)initial
                };
                num.Width = 100;
                host.Children.Add(new DockPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = axisName,
                            Width = 14,
                            Foreground = Brushes.Silver,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        num
                    }
                });

                void apply()
                {
                    // A cleared field has a null Value and is written as 0.
                    decimal v = num.Value ?? 0m;
                    set((double)v);
                    onChanged();
                }

                num.ValueChanged += (_, _) => apply();
            }

            // Each setter rebuilds the Vector3 from the dictionary's current entry and replaces
            // only its own axis, so earlier edits on the other axes stay: (1,2,3) with Y set to 5
            // becomes (1,5,3).
            axis("X", parameters[key].X, def.X, x => parameters[key] = new Vector3((float)x, parameters[key].Y, parameters[key].Z));
            axis("Y", parameters[key].Y, def.Y, y => parameters[key] = new Vector3(parameters[key].X, (float)y, parameters[key].Z));
            axis("Z", parameters[key].Z, def.Z, z => parameters[key] = new Vector3(parameters[key].X, parameters[key].Y, (float)z));
        }
    }

    private void RefreshIteratorLabel(Iterator it)
    {
        // The list row index is the iterator's position in _iterators. Nothing happens if the
        // iterator is absent or ItemsSource is not a List<string>.
        int index = _iterators.IndexOf(it);
        if (index < 0 || IteratorList.ItemsSource is not List<string> items)
            return;

        // Replacing an element in place does not notify the list box, so the row's container is
        // given the new label. Resetting the source would reselect the row, and the list would
        // bring it into view, scrolling the properties panel back up.
        items[index] = Describe(it);
        // If no container comes back for that index, only the backing list entry is updated.
        if (IteratorList.ContainerFromIndex(index) is ContentControl row)
            row.Content = items[index];
    }

    private void RebuildPostFxList(IFS f)
    {
        // _layers becomes a copy of the effect order, which MovePostFx later indexes. Every card
        // is then recreated, and the empty hint shows only when there are no layers.
        _layers = f.PostEffects.ToList();

        PostFxLayers.Children.Clear();
        PostFxEmpty.IsVisible = _layers.Count == 0;
        foreach (EffectLayer layer in _layers)
            PostFxLayers.Children.Add(BuildLayerCard(layer));
    }

    /// <summary>
    /// Builds the layer row: an enable checkbox, the effect name and reorder/remove buttons, with the
    /// layer's parameters in an expandable panel below.
    /// </summary>
    private Control BuildLayerCard(EffectLayer layer)
    {
        // The enable checkbox ignores changes while _syncingUi is set and snapshots before each
        // change. The new state is read into a local on the UI thread, and only the assignment is
        // posted through _service.
        CheckBox enabled = new CheckBox
        {
            IsChecked = layer.Enabled,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        enabled.IsCheckedChanged += (_, _) =>
        {
            if (_syncingUi)
                return;
            Snapshot();
            bool on = enabled.IsChecked == true;
            _service.Post(_ => layer.Enabled = on);
        };

        TextBlock title = new TextBlock
        {
            Text = layer.Effect?.Name ?? "effect",
            VerticalAlignment = VerticalAlignment.Center
        };
        // Header columns: checkbox in the Auto column 0, title filling the * column, tool buttons
        // in the Auto column 2.
        Grid.SetColumn(title, 1);

        // Action buttons reveal themselves when the mouse is over the layer's card.
        StackPanel tools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            IsVisible= false
        };
        Grid.SetColumn(tools, 2);
        // The information button gets a flyout and no click action. The other buttons get click
        // actions and no flyout target.
        tools.Children.Add(LayerButton("ℹ️", "Effect information", null, layer));
        tools.Children.Add(LayerButton("▲", "Move up", () => MovePostFx(layer, -1), null));
        tools.Children.Add(LayerButton("▼", "Move down", () => MovePostFx(layer, 1), null));
        Button removeButton = LayerButton("✕", "Remove layer", () => RemovePostFx(layer), null);
        removeButton.Foreground = Brushes.Red;
        tools.Children.Add(removeButton);

        Grid header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            MinHeight = 32
        };
        header.Children.Add(enabled);
        header.Children.Add(title);
        header.Children.Add(tools);

        StackPanel parameters = new StackPanel();
        // Parameter editors write straight into the layer's dictionaries with a no-op change
        // callback. Defaults come from the effect plugin and are null when the layer has no
        // effect.
        BuildParamSliders(parameters, layer.RealParams, layer.Vec3Params, () => { }, layer.Effect?.RealParams, layer.Effect?.Vec3Params, null);

        Expander expander = new Expander
        {
            Header = header,
            Content = parameters,
            Margin = new Thickness(0, 2),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        expander.PointerEntered += (_, _) => tools.IsVisible = true;
        expander.PointerExited += (_, _) => tools.IsVisible = false;
        // Focus anywhere inside the card makes this layer _selectedLayer.
        expander.GotFocus += (_, _) => _selectedLayer = layer;

        return expander;
    }

    /// <summary>
    /// With infoFor set, the button opens the effect details flyout and onClick is not attached.
    /// Otherwise onClick runs on each click.
    /// </summary>
    private Button LayerButton(string glyph, string tip, Action? onClick, EffectLayer? infoFor)
    {
        Button button = new Button
        {
            Content = glyph,
            Classes = { "Flat" },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(3, 0),
            MinWidth = 0,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(button, tip);

        if (infoFor != null)
        {
            button.Flyout = EffectDetails(infoFor);
        }
        else
        {
            button.Click += (_, _) => onClick.Invoke();
        }

        return button;
    }

    /// <summary>The flyout body of an information button: the effect's description, tags and source links.</summary>
    private Flyout EffectDetails(EffectLayer layer)
    {
        // The plugin may be null. The name then falls back to "effect", the description to "—" and
        // include uses to "None", and the tag row and reference button are left out.
        EffectPlugin? plugin = layer.Effect;
        StackPanel panel = new StackPanel { MaxWidth = 300, Spacing = 4 };

        panel.Children.Add(new TextBlock
        {
            Text = plugin?.Name ?? "effect",
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap
        });

        // The tag row is added only when the plugin has at least one tag, with one rounded badge
        // per tag.
        if (plugin?.Tags is { Count: > 0 })
        {
            WrapPanel tagRow = new WrapPanel();
            foreach (string tag in plugin.Tags)
            {
                tagRow.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.Parse("#5a5a5a"), 1),
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(8, 2),
                    Margin = new Thickness(0, 2, 4, 2),
                    Child = new TextBlock { Text = tag, FontSize = 11 }
                });
            }
            panel.Children.Add(tagRow);
        }

        panel.Children.Add(new TextBlock { Text = "Description", FontWeight = FontWeight.Bold, Margin = new Thickness(0, 6, 0, 0) });
        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(plugin?.Description) ? "—" : plugin.Description,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8, 0, 0, 0)
        });

        panel.Children.Add(new TextBlock { Text = "Include uses", FontWeight = FontWeight.Bold, Margin = new Thickness(0, 6, 0, 0) });
        panel.Children.Add(new TextBlock
        {
            Text = plugin?.IncludeUses is { Count: > 0 } ? string.Join(", ", plugin.IncludeUses) : "None",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8, 0, 0, 0)
        });

        if (plugin?.ReferenceUrl != null)
        {
            Button info = new Button
            {
                Content = "ℹ️ Information…",
                Classes = { "Flat" },
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The reference URL is passed to Dialogs.OpenUrl as a string.
            info.Click += (_, _) => Dialogs.OpenUrl(plugin.ReferenceUrl.ToString());
            panel.Children.Add(info);
        }

        Button source = new Button
        {
            Content = "✏️ Edit source",
            Classes = { "Flat" },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // OpenPluginSource receives the plugin's file path, or null when the layer has no effect,
        // with the kind "effect".
        source.Click += (_, _) => OpenPluginSource(plugin?.FilePath, "effect");
        panel.Children.Add(source);

        return new Flyout { Content = panel };
    }

    private void AddPostFx()
    {
        IFS? f = _service.Current;
        // The combo index selects from _service.Effects. -1 (nothing selected) or an index past
        // the end returns before any snapshot is taken.
        int wanted = PostFxAddCombo.SelectedIndex;
        if (f == null || wanted < 0 || wanted >= _service.Effects.Count)
            return;

        Snapshot();
        EffectLayer layer = new EffectLayer(_service.Effects[wanted]);
        // The new layer is added through the posted action. The refresh then rebuilds the cards
        // and clears the combo inside _syncingUi, so handlers that check the flag ignore the
        // reset.
        PostThenRefresh(_ => f.AddPostEffectLayer(layer), () =>
        {
            RebuildPostFxList(f);
            _syncingUi = true;
            try
            {
                PostFxAddCombo.SelectedIndex = -1;
            }
            finally
            {
                _syncingUi = false;
            }
        });
    }

    private void RemovePostFx(EffectLayer layer)
    {
        IFS? f = _service.Current;
        if (f == null || layer == null)
            return;

        Snapshot();
        // Removal is posted through _service, and the cards are rebuilt in the refresh.
        PostThenRefresh(_ => f.RemovePostEffectLayer(layer), () => RebuildPostFxList(f));
    }

    private void MovePostFx(EffectLayer layer, int delta)
    {
        IFS? f = _service.Current;
        if (f == null || layer == null)
            return;

        // The target is computed against _layers as last rebuilt. With three layers, moving index
        // 0 up gives -1 and moving index 2 down gives 3, and both return before a snapshot.
        int target = _layers.IndexOf(layer) + delta;
        if (target < 0 || target >= _layers.Count)
            return;

        Snapshot();
        PostThenRefresh(_ => f.MovePostEffectLayer(layer, target), () => RebuildPostFxList(f));
    }

    private async Task CopyParamsToClipboard()
    {
        if (_service.Current == null || Clipboard == null)
            return;

        // The whole current fractal is serialized to JSON. The status text changes only after the
        // clipboard write completes.
        await Clipboard.SetTextAsync(IFSRenderer.Shared.IfsNodesSerializer.SerializeJsonString(_service.Current));
        StatusText.Text = "Parameters copied to clipboard";
    }

    private async Task PasteParamsFromClipboard()
    {
        if (Clipboard == null)
            return;

        string text = await Clipboard.GetTextAsync();
        if (string.IsNullOrWhiteSpace(text))
            return;

        try
        {
            // Node types are resolved against the service's loaded transforms and effects. Any
            // exception from parsing or from LoadFractal is caught and shown in the status bar
            // instead of propagating.
            IFS f = IFSRenderer.Shared.IfsNodesSerializer.DeserializeJsonString(text, _service.Transforms, _service.Effects, true);
            LoadFractal(f, null);
            StatusText.Text = "Parameters pasted from clipboard";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Clipboard does not contain valid parameters: " + ex.Message;
        }
    }

    /// <summary>Fills the Templates submenu with one entry per bundled .ifsjson file.</summary>
    private void BuildTemplatesMenu(string library)
    {
        // Templates live in the library's "Templates" subfolder. A missing folder leaves the menu
        // as it was.
        string folder = Path.Combine(library, "Templates");
        if (!Directory.Exists(folder))
            return;

        List<MenuItem> items = new List<MenuItem>();
        foreach (string path in Directory.GetFiles(folder, "*.ifsjson").OrderBy(f => f))
        {
            // The menu title is the file name with underscores turned into spaces, so
            // "Deep_Space.ifsjson" becomes "Deep Space". Templates open without being added to the
            // recent files.
            string title = Path.GetFileNameWithoutExtension(path).Replace('_', ' ');
            MenuItem item = new MenuItem { Header = title };
            item.Click += async (_, _) => await OpenPath(path, addToRecents: false);
            items.Add(item);
        }
        MenuTemplates.ItemsSource = items;
    }

    /// <summary>Rebuilds the recent-files submenu from <see cref="AppSettings.RecentFiles"/>.</summary>
    private void RebuildRecentMenu()
    {
        // Entries follow the order of _settings.RecentFiles, each showing the file name with the
        // full path as its tooltip. The submenu is disabled when the list is empty.
        List<MenuItem> items = new List<MenuItem>();
        foreach (string path in _settings.RecentFiles)
        {
            MenuItem item = new MenuItem { Header = Path.GetFileName(path) };
            ToolTip.SetTip(item, path);
            item.Click += async (_, _) => await OpenPath(path, addToRecents: true);
            items.Add(item);
        }

        MenuRecent.ItemsSource = items;
        MenuRecent.IsEnabled = items.Count > 0;
    }

    private void StartNavigationTick()
    {
        // Tracked globally (tunnel events) so the shortcuts work no matter which control has focus.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (IsTypingTarget())
                return;

            // Control or Alt chords are left to other handlers and are not recorded as held keys.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Alt))
                return;

            _keysDown.Add(e.Key);
            if (e.Key == Key.Space)
            {
                ToggleRendering();
                e.Handled = true;
            }
            // The curve editor deletes its own selected key.
            else if (e.Key == Key.Delete && e.Source is not CurveCanvas)
            {
                RemoveSelected();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        // Key-up removes the key whatever the modifiers or focus, so a key recorded earlier is
        // always released.
        AddHandler(KeyUpEvent, (_, e) => _keysDown.Remove(e.Key), RoutingStrategies.Tunnel);

        // Release everything if focus changes mid-hold, so a key going up elsewhere never leaves the
        // navigation latched on.
        LostFocus += (_, _) => _keysDown.Clear();

        // Every 16 ms tick (about 60 per second) applies one step of motion for the keys held at
        // that moment.
        DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            if (_keysDown.Count == 0 || _service.Current == null || _renderingPaused)
                return;

            // Each axis is an opposing key pair: D/A, E/Q and W/S for moving, and L/J, K/I and U/O
            // for turning. Moves are scaled by 0.005 and turns by 0.03, so holding both keys of a
            // pair cancels that axis.
            Vector3 translate =
                new Vector3(KeyValue(Key.D) - KeyValue(Key.A), KeyValue(Key.E) - KeyValue(Key.Q), KeyValue(Key.W) - KeyValue(Key.S)) * 0.005f;
            Vector3 rotate =
                new Vector3(KeyValue(Key.L) - KeyValue(Key.J), KeyValue(Key.K) - KeyValue(Key.I), KeyValue(Key.U) - KeyValue(Key.O)) * 0.03f;

            // If every pair cancels out, no camera change is made.
            if (translate.LengthSquared() <= 0f && rotate.LengthSquared() <= 0f)
                return;

            float sensitivity = (float)Sensitivity.Value;
            // Shift slows movement to 5%, so a sensitivity of 1 becomes 0.05.
            if (_keysDown.Contains(Key.LeftShift) || _keysDown.Contains(Key.RightShift))
                sensitivity *= 0.05f;
            if (InvertY.IsChecked == true)
                rotate.Y = -rotate.Y;

            CameraChange(c =>
            {
                // Pitch and yaw scale with field of view, and roll does not: at 60° the factor is
                // 0.333, so a 0.03 turn becomes 0.01 before sensitivity. Moves scale with twice
                // the absolute focus distance, so at distance 5 a W step is 0.005 × 10 ×
                // sensitivity.
                float fovFactor = (float)c.FieldOfView / 180f;
                Vector3 rot = new Vector3(rotate.X * fovFactor, rotate.Y * fovFactor, rotate.Z);
                float zoomFocus = Math.Abs((float)c.FocusDistance) * 2;
                if (translate.LengthSquared() > 0f)
                    c.Translate(translate * sensitivity * zoomFocus);
                if (rot.LengthSquared() > 0f)
                    c.Rotate(rot * sensitivity);
            });
        };
        timer.Start();
    }

    /// <summary>True while the user is editing an actual text/number field — Space/Delete shortcuts stay out of the way then.</summary>
    private bool IsTypingTarget()
    {
        // A null focus manager yields no focused element, which counts as not typing.
        IInputElement? focused = FocusManager?.GetFocusedElement();
        return focused is TextBox or NumericUpDown;
    }

    private void ToggleRendering()
    {
        // The state is kept both locally, where the navigation tick reads it, and on the service,
        // and the menu, button and status text are updated to match.
        _renderingPaused = !_renderingPaused;
        _service.Paused = _renderingPaused;
        MenuToggleRender.Header = _renderingPaused ? "Resume _rendering" : "Pause _rendering";
        BtnToggleRender.Content = _renderingPaused ? "▶" : "||";
        StatusText.Text = _renderingPaused ? "Rendering paused" : "Rendering resumed";
    }

    private void RefreshCameraFields()
    {
        IFS? f = _service.Current;
        if (f == null || IsTypingTarget())
            return; // never stomp a field the user is editing

        // The flag stays up during the writes, so value-changed handlers that check it don't push
        // the values back into the camera. The finally block clears it even if a write throws.
        _syncingUi = true;
        try
        {
            PosX.Value = f.Camera.Position.X;
            PosY.Value = f.Camera.Position.Y;
            PosZ.Value = f.Camera.Position.Z;
            OriX.Value = f.Camera.Orientation.X;
            OriY.Value = f.Camera.Orientation.Y;
            OriZ.Value = f.Camera.Orientation.Z;
            OriW.Value = f.Camera.Orientation.W;
            TiltX.Value = f.Camera.ProjectionTilt.X;
            TiltY.Value = f.Camera.ProjectionTilt.Y;
            TiltZ.Value = f.Camera.ProjectionTilt.Z;
        }
        finally
        {
            _syncingUi = false;
        }
    }

    /// <summary>
    /// Shows or hides a dockable panel together with its splitter, resizing the panel's grid column
    /// and the splitter's column. The toggle's header carries the check mark.
    /// </summary>
    private void TogglePanel(Control panel, MenuItem item, string label, int column,
        Control splitter, double width)
    {
        // The new state is the opposite of the panel's current visibility. Column 0 pairs with
        // splitter column 1, and any other column pairs with column 3. When shown, the panel gets
        // the given width and the splitter 4; when hidden, both get 0.
        bool show = !panel.IsVisible;
        panel.IsVisible = show;
        splitter.IsVisible = show;
        PaneGrid.ColumnDefinitions[column].Width = show ? new GridLength(width) : new GridLength(0);
        PaneGrid.ColumnDefinitions[column == 0 ? 1 : 3].Width = show ? new GridLength(4) : new GridLength(0);
        item.Header = (show ? "✓ " : "") + label;
    }
}
