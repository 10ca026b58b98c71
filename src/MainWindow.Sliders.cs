/*
 * Hooks the window's sliders, keyframe buttons and keyboard shortcuts to the current fractal and
 * its renderer. Each slider gets a ValueSliderSettings whose callbacks route edits through
 * CameraChange, TonemapChange, QualityChange or IteratorChange, or post straight to the renderer.
 * Model edits run inside actions posted to _service, and the UI is refreshed separately. Undo
 * snapshots are taken once, when a value is about to change, rather than on every update. The
 * _syncingUi flag is raised while code writes to controls, so that handlers which test it skip
 * those writes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using IFSEngine.Model;
using IFSRenderer.AvaloniaShell.Controls;
using IFSRenderer.AvaloniaShell.Rendering;
using System.Collections.Generic;
using System.Linq;

namespace IFSRenderer.AvaloniaShell;

public partial class MainWindow : Window
{
    /// <summary>
    /// Installs three static callbacks on ValueSlider, so every slider shares one view of the
    /// dopesheet at AnimationView.CurrentTime.
    /// </summary>
    private void WireKeyframing()
    {
        // Highlight any animatable control whose path has a keyframe at the current time.
        ValueSlider.ChannelStateProvider = path =>
        {
            IFS? f = _service.Current;
            // Returns null when there is no fractal or the path has no channel, which keeps that
            // case separate from false, a channel with no key at the playhead.
            if (f == null || !f.Dopesheet.Channels.TryGetValue(path, out var ch)) return null;
            double now = AnimationView.CurrentTime;
            // Keys are stored to the tick of a TimeOnly, so a key within a microsecond of the
            // playhead is the one keyed there.
            return ch.Keyframes.Any(kf => System.Math.Abs(kf.t - now) < 1e-6);
        };

        // Mark a slider whose value differs from its channel's animated value at the current time.
        ValueSlider.ChannelModifiedProvider = (path, value) =>
        {
            IFS? f = _service.Current;
            if (f == null || !f.Dopesheet.Channels.TryGetValue(path, out var ch)) return false;
            // Compares against an absolute tolerance of 0.001: with an animated value of 2.0, a
            // slider at 2.0005 is not marked, but one at 2.002 is. A path without a channel is
            // never marked.
            return System.Math.Abs(ch.EvaluateAt(AnimationView.CurrentTime) - value) > 0.001;
        };

        // Add or update a keyframe for the requesting slider at the current time.
        ValueSlider.AnimateRequested = (label, path, value) =>
        {
            IFS? f = _service.Current;
            if (f == null) return;
            // The snapshot comes before the dopesheet is touched, so an undo restores the state
            // from before the key was added.
            Snapshot();
            double t = AnimationView.CurrentTime;
            // Seconds become a TimeOnly, so 1.5 s is stored as 00:00:01.5. TimeOnly.FromTimeSpan
            // throws for a span that is negative or one day or longer.
            f.Dopesheet.AddOrUpdateChannel(label, path, System.TimeOnly.FromTimeSpan(System.TimeSpan.FromSeconds(t)), value);
            // The channels are reloaded before the notification, so the state providers above see
            // the new key when the sliders query them again.
            AnimationView.ReloadChannels();
            ValueSlider.NotifyAnimationStateChanged();
        };
    }

    private void WireToneMapping()
    {
        // Each tone-mapping slider snapshots once before a change and then posts the setter
        // through TonemapChange. AnimationPath names the IFS property that the dopesheet channel
        // drives.
        BrightnessSlider.SliderSettings = new ValueSliderSettings
        {
            Label = "💡 Brightness",
            DefaultValue = IFS.Default.Brightness,
            MinValue = 0,
            Increment = 0.05,
            AnimationPath = "Brightness",
            ValueWillChange = Snapshot,
            ValueChanged = v => TonemapChange(f => f.Brightness = v),
        };
        GammaSlider.SliderSettings = new ValueSliderSettings
        {
            Label = "◑ 1/Gamma",
            DefaultValue = IFS.Default.Gamma,
            MinValue = 0,
            Increment = 0.005,
            AnimationPath = "Gamma",
            ValueWillChange = Snapshot,
            ValueChanged = v => TonemapChange(f => f.Gamma = v),
        };
        GammaThresholdSlider.SliderSettings = new ValueSliderSettings
        {
            Label = "◓ Gamma threshold",
            DefaultValue = IFS.Default.GammaThreshold,
            MinValue = 0,
            Increment = 0.0001,
            AnimationPath = "GammaThreshold",
            ValueWillChange = Snapshot,
            ValueChanged = v => TonemapChange(f => f.GammaThreshold = v),
        };
        // No MinValue is set here, so this slider's lower bound is whatever ValueSliderSettings
        // uses by default.
        VibrancySlider.SliderSettings = new ValueSliderSettings
        {
            Label = "🌷 Vibrancy",
            DefaultValue = IFS.Default.Vibrancy,
            Increment = 0.005,
            AnimationPath = "Vibrancy",
            ValueWillChange = Snapshot,
            ValueChanged = v => TonemapChange(f => f.Vibrancy = v),
        };
    }

    /// <summary>
    /// Sets up the frame, depth-of-field and vector sliders, which all edit Camera through
    /// CameraChange, plus the Sensitivity preference.
    /// </summary>
    private void WireCameraSliders()
    {
        // --- Frame group: vertical FoV slider ---
        FovSlider.SliderSettings = new ValueSliderSettings
        {
            Label = "🔬 Field of View",
            DefaultValue = 60,
            MinValue = 1,
            MaxValue = 179,
            Increment = 0.1,
            AnimationPath = "Camera.FieldOfView",
            ValueWillChange = Snapshot,
            ValueChanged = v => CameraChange(c => c.FieldOfView = v),
        };

        // --- Depth of field group ---
        ApertureSlider.SliderSettings = new ValueSliderSettings
        {
            Label = "✨ Aperture",
            DefaultValue = 0,
            MinValue = 0,
            Increment = 0.0001,
            AnimationPath = "Camera.Aperture",
            ValueWillChange = Snapshot,
            ValueChanged = v => CameraChange(c => c.Aperture = v),
        };
        // The focus and depth-of-field sliders also switch the renderer's in-focus marking on for
        // the length of a drag. When the drag completes, they clear it and then reset the
        // histogram buffer.
        FocusSlider.SliderSettings = new ValueSliderSettings
        {
            Label = "📏 Focus Distance",
            DefaultValue = 10,
            Increment = 0.01,
            AnimationPath = "Camera.FocusDistance",
            ValueWillChange = Snapshot,
            ValueChanged = v => CameraChange(c => c.FocusDistance = v),
            // Highlight the area in focus while the slider is dragged.
            ValueDraggingStarted = () => _service.Post(r => r.MarkAreaInFocus = true),
            ValueDraggingCompleted = _ => _service.Post(r =>
            {
                r.MarkAreaInFocus = false;
                r.InvalidateHistogramBuffer();
            }),
        };
        DofSlider.SliderSettings = new ValueSliderSettings
        {
            Label = "🔾 Depth of Field",
            ToolTip = "a.k.a. Range of focus",
            DefaultValue = 0,
            MinValue = 0,
            Increment = 0.01,
            AnimationPath = "Camera.DepthOfField",
            ValueWillChange = Snapshot,
            ValueChanged = v => CameraChange(c => c.DepthOfField = v),
            ValueDraggingStarted = () => _service.Post(r => r.MarkAreaInFocus = true),
            ValueDraggingCompleted = _ => _service.Post(r =>
            {
                r.MarkAreaInFocus = false;
                r.InvalidateHistogramBuffer();
            }),
        };

        // --- Position / Orientation / Projection-Tilt vector sliders ---
        // Unlabelled rows. Compound Camera fields are rebuilt whole
        // via the closure, since the properties return copies.
        void Axis(ValueSlider slider, string label, string tip, string path, double increment, System.Action<Camera, double> apply)
        {
            // Each vector row is a label-less slider that defaults to 0. Its value is written
            // through the given apply delegate inside CameraChange.
            slider.SliderSettings = new ValueSliderSettings
            {
                Label = label,
                IsLabelShown = false,
                ToolTip = tip,
                DefaultValue = 0,
                Increment = increment,
                AnimationPath = path,
                ValueWillChange = Snapshot,
                ValueChanged = v => CameraChange(c => apply(c, v)),
            };
        }

        // The slider value is narrowed to float for each component. The other components are read
        // back from the camera at the moment the change runs.
        Axis(PosX, "Camera-X", "Camera position on X axis.", "Camera.Position.X", 0.01,
            (c, v) => c.Position = new System.Numerics.Vector3((float)v, c.Position.Y, c.Position.Z));
        Axis(PosY, "Camera-Y", "Camera position on Y axis.", "Camera.Position.Y", 0.01,
            (c, v) => c.Position = new System.Numerics.Vector3(c.Position.X, (float)v, c.Position.Z));
        Axis(PosZ, "Camera-Z", "Camera position on Z axis.", "Camera.Position.Z", 0.01,
            (c, v) => c.Position = new System.Numerics.Vector3(c.Position.X, c.Position.Y, (float)v));

        // Each quaternion component is set by itself, with the other three kept as they are.
        Axis(OriX, "Orientation-X", "Camera rotation around X axis.", "Camera.Orientation.X", 0.001,
            (c, v) => c.Orientation = new System.Numerics.Quaternion((float)v, c.Orientation.Y, c.Orientation.Z, c.Orientation.W));
        Axis(OriY, "Orientation-Y", "Camera rotation around Y axis.", "Camera.Orientation.Y", 0.001,
            (c, v) => c.Orientation = new System.Numerics.Quaternion(c.Orientation.X, (float)v, c.Orientation.Z, c.Orientation.W));
        Axis(OriZ, "Orientation-Z", "Camera rotation around Z axis.", "Camera.Orientation.Z", 0.001,
            (c, v) => c.Orientation = new System.Numerics.Quaternion(c.Orientation.X, c.Orientation.Y, (float)v, c.Orientation.W));
        Axis(OriW, "Orientation-W", "Camera rotation around W axis.", "Camera.Orientation.W", 0.001,
            (c, v) => c.Orientation = new System.Numerics.Quaternion(c.Orientation.X, c.Orientation.Y, c.Orientation.Z, (float)v));

        // The tilt rows step by whole units, while position steps by 0.01 and orientation by
        // 0.001.
        Axis(TiltX, "Tilt-X", "Projection tilt on X axis.", "Camera.ProjectionTilt.X", 1,
            (c, v) => c.ProjectionTilt = new System.Numerics.Vector3((float)v, c.ProjectionTilt.Y, c.ProjectionTilt.Z));
        Axis(TiltY, "Tilt-Y", "Projection tilt on Y axis.", "Camera.ProjectionTilt.Y", 1,
            (c, v) => c.ProjectionTilt = new System.Numerics.Vector3(c.ProjectionTilt.X, (float)v, c.ProjectionTilt.Z));
        Axis(TiltZ, "Tilt-Z", "Projection tilt on Z axis.", "Camera.ProjectionTilt.Z", 1,
            (c, v) => c.ProjectionTilt = new System.Numerics.Vector3(c.ProjectionTilt.X, c.ProjectionTilt.Y, (float)v));

        // --- Sensitivity (user-side preference, not part of IFS) ---
        Sensitivity.SliderSettings = new ValueSliderSettings
        {
            Label = "Sensitivity",
            ToolTip = "Fine-tune the sensitivity of camera movement controls. This applies to mouse, keyboard and gamepad thumbsticks. Default value is 1.",
            DefaultValue = 1,
            MinValue = 0.1,
            MaxValue = 10,
            Increment = 0.1,
        };
    }

    /// <summary>
    /// Builds a new list on every access, holding the gestures in the order they were registered.
    /// </summary>
    internal IReadOnlyList<KeyGesture> BoundGestures => _shortcuts.Select(s => s.Gesture).ToList();

    /// <summary>
    /// The third argument becomes BeatsTextInput. With false, a shortcut such as Ctrl+C or Ctrl+V
    /// is left to a focused text field.
    /// </summary>
    private void WireShortcuts()
    {
        // The flag lets a shortcut fire even while a text field has focus.
        AddShortcut("Ctrl+N", NewFractal, true);
        AddShortcut("Ctrl+O", () => OpenFractal(), true);
        AddShortcut("Ctrl+S", () => SaveFractal(), true);
        AddShortcut("Ctrl+Shift+S", () => SaveFractalAs(), true);
        AddShortcut("Ctrl+R", GenerateRandom, true);
        AddShortcut("Ctrl+Shift+C", () => ExportToClipboard(), false);
        AddShortcut("Ctrl+Shift+E", () => Export(".exr"), true);
        AddShortcut("Ctrl+E", () => Export(".png"), true);
        AddShortcut("Ctrl+A", () => ExportClip(), false);
        AddShortcut("Ctrl+Shift+A", () => ExportVideo(), false);
        AddShortcut("Ctrl+C", () => CopyParamsToClipboard(), false);
        AddShortcut("Ctrl+V", () => PasteParamsFromClipboard(), false);
        AddShortcut("F1", () => Dialogs.OpenUrl("https://wiki.example/IFSRenderer/wiki"), true);
        AddShortcut("Pause", ToggleRendering, true);
        AddShortcut("Ctrl+Z", Undo, true);
        AddShortcut("Ctrl+Y", Redo, true);
        // One tunneling handler for all of them, so there is exactly one place a key can be swallowed.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Keys that are already marked handled are ignored here as well as by the
            // handledEventsToo flag.
            if (e.Handled) return;
            bool typing = IsTypingTarget();
            foreach (var s in _shortcuts)
            {
                // The search stops at the first registered gesture that matches, so registration
                // order decides between any entries that match the same key.
                if (!s.Gesture.Matches(e)) continue;
                // While typing, the key is left unhandled so the text field still receives it, and
                // no later entry is tried.
                if (typing && !s.BeatsTextInput) return;
                s.Invoke();
                e.Handled = true;
                return;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    /// <summary>
    /// Sets every listed camera property to the value a new Camera() holds, with a single undo
    /// snapshot for the whole reset.
    /// </summary>
    private void ResetCamera()
    {
        IFS? f = _service.Current;
        if (f == null) return;
        Snapshot();
        // The defaults are copied property by property into the existing Camera inside
        // CameraChange, rather than the object being replaced.
        var fresh = new Camera();
        CameraChange(c =>
        {
            c.Position = fresh.Position;
            c.Orientation = fresh.Orientation;
            c.FieldOfView = fresh.FieldOfView;
            c.Aperture = fresh.Aperture;
            c.FocusDistance = fresh.FocusDistance;
            c.DepthOfField = fresh.DepthOfField;
            c.Projection = fresh.Projection;
            c.ProjectionTilt = fresh.ProjectionTilt;
        });
        // The sliders do not follow model changes on their own, so the UI is refreshed after the
        // reset has run.
        PostThenRefresh(_ => { }, () => PushStateToUi(f));
    }

    /// <summary>
    /// Applies the given field of view and resolution to the fractal, reloads it in the renderer,
    /// and updates the field of view and export size controls to match.
    /// </summary>
    private void ApplyProjectionFraming(IFS f, double fieldOfView, int width, int height)
    {
        // LoadParams reloads the whole fractal into the renderer after both fields are set, and
        // the histogram buffer is then reset.
        _service.Post(r =>
        {
            f.Camera.FieldOfView = fieldOfView;
            // Height is clamped to at least 1, so a height of 0 is stored as 1. The same clamp is
            // applied to the export control below.
            f.ImageResolution = new System.Drawing.Size(width, System.Math.Max(height, 1));
            r.LoadParams(f);
            r.InvalidateHistogramBuffer();
        });
        // The flag stays raised while the three controls are written, and the finally block clears
        // it even if a setter throws.
        _syncingUi = true;
        try
        {
            FovSlider.Value = fieldOfView;
            ExportWidth.Value = width;
            ExportHeight.Value = System.Math.Max(height, 1);
        }
        finally { _syncingUi = false; }
        // Runs after the flag is cleared, so it sees the new width and height.
        RecomputeAspect();
    }

    /// <summary>
    /// Keys position and orientation (seven sliders, with tilt left out) at the playhead, using
    /// each slider's current Value, Label and AnimationPath, under one undo snapshot.
    /// </summary>
    private void AnimateCamera()
    {
        IFS? f = _service.Current;
        if (f == null) return;
        Snapshot();
        double t = AnimationView.CurrentTime;
        ValueSlider[] trackers =
        [
            PosX, PosY, PosZ,
            OriX, OriY, OriZ, OriW,
        ];
        foreach (ValueSlider s in trackers)
            f.Dopesheet.AddOrUpdateChannel(s.Label, s.AnimationPath, System.TimeOnly.FromTimeSpan(System.TimeSpan.FromSeconds(t)), s.Value);
        AnimationView.ReloadChannels();
        ValueSlider.NotifyAnimationStateChanged();
    }

    /// <summary>
    /// Quality sliders route model edits through QualityChange, except the iteration target, which
    /// goes through TonemapChange. Renderer-only settings post straight to the renderer.
    /// </summary>
    private void WireQualitySliders()
    {
        QualitySlider.SliderSettings = new ValueSliderSettings
        {
            Label = "🎌 Target Iteration Level",
            ToolTip = "The image is considered finished when the rendering progress reaches this level. It is recommended to animate this value when rendering animations, since certain frames may require a lot more iterations than others.",
            AnimationPath = "TargetIterationLevel",
            DefaultValue = IFS.Default.TargetIterationLevel,
            MinValue = 1,
            MaxValue = 50,
            Increment = 1,
            ValueWillChange = Snapshot,
            ValueChanged = v => TonemapChange(f => f.TargetIterationLevel = v),
        };
        // The slider shows syntropy, the reciprocal of the stored Entropy. An entropy of 0.01
        // shows as 100, and a slider value of 200 stores 0.005. The default is truncated by the
        // int cast.
        SyntropySlider.SliderSettings = new ValueSliderSettings
        {
            Label = "🧵 Syntropy",
            ToolTip = "Syntropy represents the tendency of the system to move towards more structure. High syntropy lets the system iterate deeper before the state resets. Syntropy is the inverse of entropy, which is the chance to reset state in each iteration.",
            DefaultValue = (int)(1.0 / IFS.Default.Entropy),
            MinValue = 10,
            MaxValue = 1e6,
            Increment = 10,
            ValueWillChange = Snapshot,
            ValueChanged = v => QualityChange(f => f.Entropy = 1.0 / v),
        };
        WarmupSlider.SliderSettings = new ValueSliderSettings
        {
            Label = "🌡 Warmup",
            ToolTip = "A.k.a. 'fuse count', the number of iterations before plotting starts.",
            DefaultValue = IFS.Default.Warmup,
            MinValue = 0,
            Increment = 10,
            ValueWillChange = Snapshot,
            ValueChanged = v => QualityChange(f => f.Warmup = (int)v),
        };
        // The null model change means only the renderer's filter radius is set. The slider has no
        // snapshot and no animation path, so it is neither undoable nor keyframed.
        FilterRadiusSlider.SliderSettings = new ValueSliderSettings
        {
            Label = "Filter Radius",
            DefaultValue = 0,
            MinValue = 0,
            MaxValue = 3,
            Increment = 1,
            ValueChanged = v => QualityChange(null, r => r.MaxFilterRadius = (int)v),
        };
        // The three DE sliders post to the renderer directly and bypass the fractal model, so they
        // are not in undo history or the dopesheet.
        DeRadiusSlider.SliderSettings = new ValueSliderSettings
        {
            Label = "Radius",
            DefaultValue = 0,
            MinValue = 0,
            MaxValue = 20,
            Increment = 1,
            ValueChanged = v => _service.Post(r => r.DEMaxRadius = (int)v),
        };
        DePowerSlider.SliderSettings = new ValueSliderSettings
        {
            Label = "Power",
            DefaultValue = 0.4,
            MinValue = 0,
            MaxValue = 1,
            Increment = 0.01,
            ValueChanged = v => _service.Post(r => r.DEPower = v),
        };
        DeThresholdSlider.SliderSettings = new ValueSliderSettings
        {
            Label = "Threshold",
            DefaultValue = 0,
            MinValue = 0,
            MaxValue = 1,
            Increment = 0.01,
            ValueChanged = v => _service.Post(r => r.DEThreshold = v),
        };
        FogSlider.SliderSettings = new ValueSliderSettings
        {
            Label = "🌫 Fog effect",
            ToolTip = "Fades parts that are out of focus.",
            DefaultValue = IFS.Default.FogEffect,
            MinValue = 0,
            Increment = 0.01,
            AnimationPath = "FogEffect",
            ValueWillChange = Snapshot,
            ValueChanged = v => QualityChange(f => f.FogEffect = v),
        };
    }

    // The per-iterator sliders are reconfigured for the selected iterator.
    private void WireIteratorSliders(Iterator it)
    {
        // The index is read when each path is built during wiring. With iterator 2 selected, the
        // path is "Iterators[2].Opacity", and it stays fixed until the sliders are wired again.
        string IteratorPath(string prop) => $"Iterators[{_selectedIteratorIndex}].{prop}";
        ItStartWeight.SliderSettings = new ValueSliderSettings
        {
            Label = "Start Weight",
            ToolTip = "Controls the probability that the iteration starts in this state.",
            DefaultValue = 1,
            MinValue = 0,
            Increment = 0.01,
            AnimationPath = IteratorPath("StartWeight"),
            ValueWillChange = Snapshot,
            ValueChanged = v => IteratorChange(i => i.StartWeight = v),
        };
        ItWeight.SliderSettings = new ValueSliderSettings
        {
            Label = "Base Weight",
            ToolTip = "Multiplies incoming connection weights for ease of use. 0 base weight means this iterator does not take part in the iteration process, because the IFS never transitions here.",
            DefaultValue = 1,
            MinValue = 0,
            Increment = 0.01,
            AnimationPath = IteratorPath("BaseWeight"),
            ValueWillChange = Snapshot,
            ValueChanged = v => IteratorChange(i => i.BaseWeight = v),
        };
        // Opacity is the one iterator slider whose range goes below zero, down to -1.
        ItOpacity.SliderSettings = new ValueSliderSettings
        {
            Label = "Opacity",
            ToolTip = "Setting this to 0 means this iterator will not draw anything.",
            DefaultValue = 1,
            MinValue = -1,
            MaxValue = 1,
            Increment = 0.01,
            AnimationPath = IteratorPath("Opacity"),
            ValueWillChange = Snapshot,
            ValueChanged = v => IteratorChange(i => i.Opacity = v),
        };
        ItColorIndex.SliderSettings = new ValueSliderSettings
        {
            Label = "Color Index",
            ToolTip = "Indexes to the color on the palette. 0 -> Left most color, 1 -> Right most color.",
            DefaultValue = 0,
            MinValue = 0,
            MaxValue = 1,
            Increment = 0.01,
            AnimationPath = IteratorPath("ColorIndex"),
            ValueWillChange = Snapshot,
            ValueChanged = v => IteratorChange(i => i.ColorIndex = v),
        };
        ItColorSpeed.SliderSettings = new ValueSliderSettings
        {
            Label = "Color Speed",
            ToolTip = "The Color Speed controls how fast the color state of the IFS progresses towards this iterator's Color Index. 0 -> no effect on colors. 1 -> Draw with the selected color index immediately.",
            DefaultValue = 0,
            Increment = 0.01,
            AnimationPath = IteratorPath("ColorSpeed"),
            ValueWillChange = Snapshot,
            ValueChanged = v => IteratorChange(i => i.ColorSpeed = v),
        };
        ItMix.SliderSettings = new ValueSliderSettings
        {
            Label = "Mix",
            ToolTip = "Linearly interpolate between the states before/after the transform. 0 -> The transform has no effect on the position. 1 -> Default.",
            DefaultValue = 1,
            Increment = 0.001,
            AnimationPath = IteratorPath("Mix"),
            ValueWillChange = Snapshot,
            ValueChanged = v => IteratorChange(i => i.Mix = v),
        };
        ItAdd.SliderSettings = new ValueSliderSettings
        {
            Label = "Add",
            ToolTip = "Add up the positions before/after the transform.",
            DefaultValue = 0,
            Increment = 0.001,
            AnimationPath = IteratorPath("Add"),
            ValueWillChange = Snapshot,
            ValueChanged = v => IteratorChange(i => i.Add = v),
        };
    }

    /// <summary>
    /// Sets up one colour channel slider as an integer from 0 to 255. The slider's own value is
    /// ignored, and ApplyBackgroundColour(true) runs on each change.
    /// </summary>
    private void WireBackgroundChannel(ValueSlider slider, string label)
    {
        slider.SliderSettings = new ValueSliderSettings
        {
            Label = label,
            DefaultValue = 0,
            MinValue = 0,
            MaxValue = 255,
            Increment = 1,
            ValueWillChange = Snapshot,
            ValueChanged = _ => ApplyBackgroundColour(true),
        };
    }

    private void ApplyBackgroundHex()
    {
        // Returns early while controls are being written in code, so this handler does not respond
        // to its own or other programmatic updates.
        if (_syncingUi) return;
        string hex = (BgHex.Text ?? string.Empty).Trim();
        // A missing prefix is added, so "ff8800" becomes "#ff8800". Null text becomes "#", which
        // fails to parse.
        if (!hex.StartsWith('#')) hex = "#" + hex;
        // Unparseable text leaves the channels and the colour untouched.
        if (!Color.TryParse(hex, out var c)) return;
        // The channel writes happen under the flag, so code that tests it ignores them, and
        // ApplyBackgroundColour(false) then runs once for all three.
        _syncingUi = true;
        try
        {
            BgR.Value = c.R;
            BgG.Value = c.G;
            BgB.Value = c.B;
        }
        finally { _syncingUi = false; }
        ApplyBackgroundColour(false);
    }

    private void CameraChange(System.Action<Camera> change)
    {
        // Snapshot is taken at slider start (ValueWillChange = Snapshot), not here,
        // so a whole drag makes a single undo entry.
        IFS? f = _service.Current;
        // The fractal is read when the change is requested, and the delegate runs on that same
        // instance inside the posted action.
        if (f == null) return;
        _service.Post(r =>
        {
            change(f.Camera);
            // Every camera edit resets the histogram buffer after the change is applied.
            r.InvalidateHistogramBuffer();
        });
    }

    private void PostThenRefresh(System.Action<IRenderer> mutate, System.Action refresh)
    {
        // The refresh is queued to the Avalonia UI thread from inside the posted action, so it is
        // dispatched only after mutate has returned.
        _service.Post(r =>
        {
            mutate(r);
            Dispatcher.UIThread.Post(refresh);
        });
    }

    private void TonemapChange(System.Action<IFS> change)
    {
        // Same as CameraChange: no snapshot per mouse-move; one undo push per slider drag.
        IFS? f = _service.Current;
        if (f == null) return;
        // Unlike CameraChange, this only applies the change and does not reset the histogram
        // buffer.
        _service.Post(_ => change(f));
    }
}
