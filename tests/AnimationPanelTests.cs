/*
 * Exercises the animation panel of the main window through headless Avalonia. Each test opens a
 * window on a fresh RenderService, keys values or loads files through the panel, moves the
 * playhead with the time spinner, and then checks both the dopesheet data on service.Current and
 * what the controls show. Small helpers find controls by type in the logical tree and raise click
 * events directly. Mouse input goes to the window only where a test drags or clicks on the
 * dopesheet or the curve. After undo, a test reads service.Current again, because undo replaces
 * the fractal object.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using IFSEngine.Animation;
using IFSRenderer.AvaloniaShell.Controls;

namespace IFSRenderer.AvaloniaShell.Tests;

public class AnimationPanelTests
{
    /// <summary>
    /// Returns the first logical descendant of type T that passes the optional filter, or the first
    /// T at all when no filter is given. First throws if nothing matches, so a missing control
    /// fails the test at once.
    /// </summary>
    internal static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(c => match?.Invoke(c) ?? true);

    /// <summary>
    /// Finds the button whose content is exactly the given string and raises its Click routed
    /// event, which runs the click handlers without pointer input. Buttons with non-string content
    /// never match.
    /// </summary>
    internal static void Click(Control root, string content) =>
        Find<Button>(root, b => b.Content as string == content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The transport's time, length and fps spinners, in that order.</summary>
    internal static NumericUpDown Spinner(MainWindow window, int index) =>
        window.AnimationView.GetLogicalDescendants().OfType<NumericUpDown>().ElementAt(index);

    /// <summary>Keys the slider's value at the playhead with its ◇, after the user set it.</summary>
    internal static void Key(ValueSlider slider, double value)
    {
        // The value goes in through the slider's spinner first, so that the key button records it
        // at the current playhead time.
        Find<NumericUpDown>(slider).Value = (decimal)value;
        Find<Button>(slider).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    [AvaloniaFact]
    public async Task Sliders_the_key_button_and_animate_camera_key_at_the_playhead()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var sheet = service.Current!.Dopesheet;
        // The slider's first button is its key diamond, whose glyph and colour report the key
        // state at the playhead.
        var diamond = Find<Button>(window.BrightnessSlider);

        Key(window.BrightnessSlider, 1.5);
        // A playhead left where playback stops is no whole tick: the key there still shows as set.
        Spinner(window, 0).Value = 22 / 30m;
        await TestApp.Until(() => diamond.Content as string == "◇");
        // Keying at 22/30 s, about 0.733333, adds a second key rather than moving the first, and
        // the diamond fills to ◆.
        Key(window.BrightnessSlider, 2);
        Assert.Equal("◆", diamond.Content);
        // Changing the value without keying leaves the stored key as it was and turns the diamond
        // orange.
        Find<NumericUpDown>(window.BrightnessSlider).Value = 2.5m;
        Assert.Equal(Brushes.Orange, diamond.Foreground);

        var keys = sheet.Channels["Brightness"].Keyframes;
        // Times are rounded to six places because 22/30 has no exact binary form: 0.7333… rounds
        // to 0.733333.
        Assert.Equal([(0.0, 1.5), (0.733333, 2.0)], keys.Select(k => (Math.Round(k.t, 6), k.Value)));

        var combo = Find<ComboBox>(window.AnimationView);
        // Selects a camera parameter in the panel's combo, so that the ◆ Key button keys it at the
        // playhead.
        combo.SelectedItem = "Camera FieldOfView";
        Click(window.AnimationView, "◆ Key");
        // Waits for the window's Z field to agree with the camera before the camera is keyed.
        await TestApp.Until(() => window.PosZ.Value == service.Current.Camera.Position.Z);
        window.BtnAnimateCamera.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Equal(service.Current.Camera.FieldOfView, sheet.Channels["Camera.FieldOfView"].Keyframes.Single().Value);
        // Animate camera adds one channel per orientation component and per position axis, seven
        // in all. The filter drops Brightness, which has no dot, and the field-of-view channel
        // keyed above.
        Assert.Equal(["Camera.Orientation.W", "Camera.Orientation.X", "Camera.Orientation.Y", "Camera.Orientation.Z",
            "Camera.Position.X", "Camera.Position.Y", "Camera.Position.Z"], sheet.Channels.Keys.Where(k => k.Contains('.') && !k.Contains("Field")).Order());
        Assert.Equal(service.Current.Camera.Position.Z, sheet.Channels["Camera.Position.Z"].Keyframes.Single().Value, 5);
    }

    [AvaloniaFact]
    public async Task Scrubbing_and_playing_move_the_fractal_and_its_sliders()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var f = service.Current!;
        var opacity = Find<Button>(window.ItOpacity);
        // Builds two keys per channel, at 0 s and at 2 s. Brightness goes from 1 to 3, and the
        // iterator opacity is keyed at its current value and then set to 0 in its second key.
        Key(window.BrightnessSlider, 1);
        opacity.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Spinner(window, 0).Value = 2;
        Key(window.BrightnessSlider, 3);
        opacity.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        f.Dopesheet.Channels["Iterators[0].Opacity"].Keyframes[1].Value = 0;
        // Making every first key Linear turns the 0–2 s segment into a straight line, so at 1 s
        // each channel is halfway: brightness is (1 + 3) / 2 = 2 and opacity is 0.5.
        foreach (var channel in f.Dopesheet.Channels.Values)
            channel.Keyframes[0].Type = KeyframeType.Linear;

        Spinner(window, 0).Value = 1;
        // Waiting on the slider shows that the scrub reached the UI before the exact checks on the
        // fractal.
        await TestApp.Until(() => window.BrightnessSlider.Value == 2);

        Assert.Equal(2, f.Brightness, 9);
        Assert.Equal(0.5, f.Iterators[0].Opacity, 9);
        Assert.Equal(0.5, window.ItOpacity.Value, 9);
        // At 1 s the playhead sits between the two keys and the value is interpolated, and there
        // the diamond is gold.
        Assert.Equal(Brushes.Gold, Find<Button>(window.BrightnessSlider).Foreground);

        // Rewinds and plays until the playhead passes 0.5 s. On a line rising from 1 with slope 1,
        // the paused brightness must then exceed 1.5 and match the slider.
        Click(window.AnimationView, "⏮");
        Click(window.AnimationView, "▶");
        await TestApp.Until(() => window.AnimationView.CurrentTime > 0.5);
        Click(window.AnimationView, "⏸");
        await TestApp.Until(() => f.Brightness > 1.5 && window.BrightnessSlider.Value == f.Brightness);
    }

    [AvaloniaFact]
    public async Task Keys_are_moved_retyped_added_and_removed_on_the_dopesheet_and_curve()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        Key(window.BrightnessSlider, 1);
        Spinner(window, 0).Value = 2;
        Key(window.BrightnessSlider, 3);
        // keys is the live list, so later asserts see each drag, retype, add and delete.
        var keys = service.Current!.Dopesheet.Channels["Brightness"].Keyframes;
        var sheet = Find<DopesheetCanvas>(window.AnimationView);
        var curve = Find<CurveCanvas>(window.AnimationView);
        // Maps a time to window coordinates on the dopesheet, 26 + 11 px down: below the 26 px
        // ruler band that SpectrogramPixels scans.
        Point OnSheet(double t) => sheet.TranslatePoint(new Point(sheet.View.TimeToX(t, sheet.Bounds.Width), 26 + 11), window)!.Value;
        // Maps a time and a value to window coordinates through the curve editor's own axes.
        Point OnCurve(double t, double value) => curve.TranslatePoint(new Point(curve.TimeToX(t), curve.ValueToY(value)), window)!.Value;

        // Drag the second key to 3 s.
        window.MouseDown(OnSheet(2), MouseButton.Left);
        // Pressing on the key at 2 s, moving to 3 s and releasing drags the key. The check allows
        // one decimal place of error.
        window.MouseMove(OnSheet(3));
        window.MouseUp(OnSheet(3), MouseButton.Left);
        Assert.Equal(3, keys[1].t, 1);

        // A handle dragged past the curve's range stays under the pointer while the view redraws.
        window.MouseDown(OnCurve(0, 1), MouseButton.Left);
        // A click on the first key selects it on the curve, so that its handles can be picked.
        window.MouseUp(OnCurve(0, 1), MouseButton.Left);
        // The right handle is resolved before the drag. above is 2 px below the curve's top, and
        // value is what that y maps to before any redraw, which the handle must end on.
        var handle = service.Current.Dopesheet.Channels["Brightness"].ResolveHandles(keys[0]).Right;
        var (above, value) = (curve.TranslatePoint(new Point(curve.TimeToX(handle.T), 2), window)!.Value, curve.YToValue(2));
        window.MouseDown(OnCurve(handle.T, handle.Value), MouseButton.Left);
        window.MouseMove(above);
        // Capturing a frame forces a render between two moves to the same point, so a view that
        // rescaled mid-drag would shift the handle on the second move.
        window.CaptureRenderedFrame();
        window.MouseMove(above);
        window.MouseUp(above, MouseButton.Left);
        Assert.Equal(value, keys[0].RightHandleValue, 6);

        // Select the first: made Elastic its period shows at once and edits it; made a Constant
        // the fractal holds its value up to the next key.
        window.MouseDown(OnSheet(0), MouseButton.Left);
        window.MouseUp(OnSheet(0), MouseButton.Left);
        // The key-type combo is the one with 14 items, and its indices follow KeyframeType, so
        // casting the enum selects a type directly. The period spinner is found by its 0–10 range.
        var type = Find<ComboBox>(window.AnimationView, c => c.Items.Count == 14);
        var period = Find<NumericUpDown>(window.AnimationView, n => n.Minimum == 0 && n.Maximum == 10);
        type.SelectedIndex = (int)KeyframeType.Elastic;
        // The spinner's parent panel is what hides and shows, so visibility is checked there.
        Assert.True(((Control)period.Parent!).IsVisible);
        period.Value = 0.5m;
        Assert.Equal(0.5, keys[0].ElasticPeriod);
        type.SelectedIndex = (int)KeyframeType.Constant;
        Assert.Equal(KeyframeType.Constant, keys[0].Type);
        // 2.5 s lies between the key at 0 s and the one moved to 3 s, so a Constant first key
        // gives exactly 1 rather than an interpolated value.
        Spinner(window, 0).Value = 2.5m;
        await TestApp.Until(() => service.Current.Brightness == 1);

        // A double-click on the curve adds a key; Delete there and a right-click on the sheet remove keys.
        var between = OnCurve(1.5, 1);
        // Two press-and-release pairs at the same spot form the double-click that adds a key at
        // 1.5 s. Delete then removes that key, since after the right-click only the 0 s key is
        // left.
        window.MouseDown(between, MouseButton.Left);
        window.MouseUp(between, MouseButton.Left);
        window.MouseDown(between, MouseButton.Left);
        window.MouseUp(between, MouseButton.Left);
        Assert.Equal(3, keys.Count);
        window.KeyPressQwerty(PhysicalKey.Delete, RawInputModifiers.None);
        Assert.Equal(2, keys.Count);
        // A right-click on the key at 3 s removes it.
        window.MouseDown(OnSheet(3), MouseButton.Right);
        window.MouseUp(OnSheet(3), MouseButton.Right);
        Assert.Equal([0.0], keys.Select(k => k.t));
    }

    [AvaloniaFact]
    public async Task Channels_are_renamed_and_removed_and_the_clip_takes_its_length_and_rate()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var sheet = service.Current!.Dopesheet;
        Key(window.BrightnessSlider, 1);
        Key(window.GammaSlider, 0.5);

        // Spinners 1 and 2 set the clip length to 4 s and the rate to 24 fps, which are checked at
        // the end.
        Spinner(window, 1).Value = 4;
        Spinner(window, 2).Value = 24;
        // The first TextBox holds the selected channel's name. Editing it changes the channel's
        // Name but not its key in Channels.
        var name = Find<TextBox>(window.AnimationView);
        name.Text = "Glow";
        await TestApp.Until(() => sheet.Channels["Brightness"].Name == "Glow");

        // Keying a parameter again shows its channel and renames none.
        Find<ComboBox>(window.AnimationView).SelectedItem = "Camera FieldOfView";
        Click(window.AnimationView, "◆ Key");
        name.Text = "FOV zoom";
        await TestApp.Until(() => sheet.Channels["Camera.FieldOfView"].Name == "FOV zoom");
        // Keying FieldOfView again at 1 s must keep the name box on that channel and leave both
        // custom names as they are.
        Spinner(window, 0).Value = 1;
        Click(window.AnimationView, "◆ Key");
        // The delay and the job run let queued UI updates land before the checks, so a late rename
        // would still be caught.
        await Task.Delay(100);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(("FOV zoom", "Camera.FieldOfView"), (name.Text, Find<DopesheetCanvas>(window.AnimationView).SelectedChannel));
        Assert.Equal(("Glow", "FOV zoom"), (sheet.Channels["Brightness"].Name, sheet.Channels["Camera.FieldOfView"].Name));
        // Two removals take out the selected channels and leave only Gamma.
        Click(window.AnimationView, "Remove channel");
        Click(window.AnimationView, "Remove channel");

        Assert.Equal((TimeSpan.FromSeconds(4), 24), (sheet.Length, sheet.Fps));
        Assert.Equal(["Gamma"], sheet.Channels.Keys);
    }

    [AvaloniaFact]
    public async Task Channels_are_imported_from_a_csv_of_a_column_per_path_and_a_row_per_frame()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var csv = Path.Combine(Directory.CreateTempSubdirectory("ifsrenderer-csv").FullName, "beat.csv");
        // A header row of channel paths, then one row per frame. The x cell is not a number.
        File.WriteAllLines(csv, ["Brightness,Camera.Position.X", "1,0", "2,x", "3,0.5"]);
        // Replacing the picker delegate hands the file over without a dialog.
        window.AnimationView.ChannelCsvPicker = () => Task.FromResult<string?>(csv);
        // At 10 fps, row n lands at n/10 s: 0, 0.1 and 0.2. The unreadable x on the second row
        // leaves Camera.Position.X with keys only at 0 and 0.2.
        Spinner(window, 2).Value = 10;

        Click(window.AnimationView, "+ Import…");
        await TestApp.Until(() => service.Current!.Dopesheet.Channels.Count == 2);

        var channels = service.Current!.Dopesheet.Channels;
        Assert.Equal([(0.0, 1.0), (0.1, 2.0), (0.2, 3.0)], channels["Brightness"].Keyframes.Select(k => (Math.Round(k.t, 6), k.Value)));
        Assert.Equal([(0.0, 0.0), (0.2, 0.5)], channels["Camera.Position.X"].Keyframes.Select(k => (Math.Round(k.t, 6), k.Value)));
        await TestApp.Until(() => service.Current.Brightness == 1);
    }

    [AvaloniaFact]
    public async Task An_audio_band_drives_a_channel_until_muted_or_unbound()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var f = service.Current!;
        // Two seconds of 440 Hz on the left channel and 1 kHz on the right, each at amplitude 0.5.
        var tone = AudioTests.Tone(".wav", "aevalsrc=0.5*sin(440*2*PI*t)|0.5*sin(1000*2*PI*t):d=2");
        window.AnimationView.AudioFilePicker = () => Task.FromResult<string?>(tone);
        Key(window.BrightnessSlider, 1);
        Spinner(window, 0).Value = 0.5m;
        var fields = window.AnimationView.GetLogicalDescendants().OfType<NumericUpDown>().ToList();
        // The band's minimum and maximum spinners are the third-last and second-last
        // NumericUpDowns in the panel.
        var (min, max) = (fields[^3], fields[^2]);
        // A sine's loudness is its amplitude over √2: 0.5 / 1.414 ≈ 0.354, so a driven brightness
        // keyed at 1 reads about 1.354.
        double loud = 0.5 / Math.Sqrt(2);

        Click(window.AnimationView, "Load audio…");
        await TestApp.Until(() => window.AnimationView.AudioPath == tone);
        // The spectrogram shows on the ruler over the clip's two seconds, and zoomed into the
        // silent end of the sheet it shows nothing.
        var sheet = Find<DopesheetCanvas>(window.AnimationView);
        Assert.True(SpectrogramPixels(window, sheet) > 0);
        // Four wheel steps near the right end of the ruler, at y 13 inside its 26 px band.
        for (int i = 0; i < 4; i++)
            window.MouseWheel(sheet.TranslatePoint(new Point(sheet.Bounds.Width - 14, 13), window)!.Value, new Vector(0, 1));
        Assert.Equal(0, SpectrogramPixels(window, sheet));
        // Cut to a second, the sheet shows the clip up to its end.
        Spinner(window, 1).Value = 1;
        Assert.True(SpectrogramPixels(window, sheet, 0.9) > 0);
        Spinner(window, 1).Value = 10;
        (min.Value, max.Value) = (400, 500);
        // With the 400–500 Hz band on channel 0, the 440 Hz tone adds about 0.354 to brightness.
        Click(window.AnimationView, "Drive channel");
        await TestApp.Until(() => Math.Abs(f.Brightness - (1 + loud)) < 0.01);

        // Switching to the right channel and moving the band to 900–1100 Hz picks up the 1 kHz
        // tone, which is just as loud, so the value holds while AudioChannelId becomes 1.
        Find<ComboBox>(window.AnimationView, c => c.Items.Count == 2 && c.Items[1] as string == "Right").SelectedIndex = 1;
        (min.Value, max.Value) = (900, 1100);
        await TestApp.Until(() => Math.Abs(f.Brightness - (1 + loud)) < 0.01 && f.Dopesheet.Channels["Brightness"].AudioChannelDriver!.AudioChannelId == 1);
        var on = Find<CheckBox>(window.AnimationView, c => c.Content as string == "On");
        // Unchecking On mutes the driver, and brightness falls back to its key value of 1.
        on.IsChecked = false;
        await TestApp.Until(() => f.Brightness == 1);
        on.IsChecked = true;
        await TestApp.Until(() => f.Brightness > 1.3);
        // Undoing the mute brings back a driver read from the undo step, still sampling the clip.
        window.MenuUndo.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        window.MenuUndo.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await TestApp.Until(() => service.Current != f && service.Current!.Dopesheet.Channels["Brightness"].AudioChannelDriver!.EffectMultiplier == 1);
        f = service.Current!;
        // At 3 s, past the two-second clip, the driver adds nothing. Back at 0.5 s, it adds the
        // tone's loudness again.
        Spinner(window, 0).Value = 3;
        await TestApp.Until(() => f.Brightness == 1);
        Spinner(window, 0).Value = 0.5m;
        await TestApp.Until(() => Math.Abs(f.Brightness - (1 + loud)) < 0.01);
        Click(window.AnimationView, "Unbind");
        await TestApp.Until(() => f.Brightness == 1);
        Assert.Null(f.Dopesheet.Channels["Brightness"].AudioChannelDriver);
    }

    /// <summary>The coloured pixels on the dopesheet's ruler band from a time on, as the window shows it: only the spectrogram has colour there.</summary>
    private static int SpectrogramPixels(MainWindow window, DopesheetCanvas sheet, double from = 0)
    {
        // Captures the rendered frame and copies its locked pixels into a byte array. Rows are
        // indexed by RowBytes rather than by width, because a row can be longer than its pixels.
        using var frame = window.CaptureRenderedFrame()!;
        using var buffer = frame.Lock();
        var pixels = new byte[buffer.RowBytes * buffer.Size.Height];
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address, pixels, 0, pixels.Length);
        var origin = sheet.TranslatePoint(new Point(0, 0), window)!.Value;
        int count = 0;
        // Scans the 26 px ruler band from the x of the start time, clamped to the sheet's left
        // edge, up to the sheet's right edge.
        for (int y = (int)origin.Y; y < origin.Y + 26; y++)
            for (int x = (int)(origin.X + Math.Max(sheet.View.TimeToX(from, sheet.Bounds.Width), 0)); x < origin.X + sheet.Bounds.Width; x++)
            {
                // Each pixel takes 4 bytes and its first three are compared. A spread above 8
                // between the largest and the smallest counts as colour, since grey has equal
                // channels.
                var i = y * buffer.RowBytes + x * 4;
                if (Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2])) - Math.Min(pixels[i], Math.Min(pixels[i + 1], pixels[i + 2])) > 8) count++;
            }
        return count;
    }
}
