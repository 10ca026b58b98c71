/*
 * Checks the viewport and view settings of the main window. It covers mouse drags and the wheel
 * moving the camera, with undo; the reset and orbit controls; and tone-mapping versus quality
 * edits and what they do to the accumulated iterations. It also covers the background colour
 * boxes, pausing, and the export size controls. Each test opens a window on a new RenderService
 * and waits with TestApp.Until, because edits reach the fractal asynchronously. Near compares
 * camera vectors within 1e-4 so that float rounding does not fail a check.
 */
using System.Numerics;
using Vector = Avalonia.Vector;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace IFSRenderer.AvaloniaShell.Tests;

public class EditingViewTests
{
    private static bool Near(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 1e-4;

    [AvaloniaFact]
    public async Task Dragging_and_the_wheel_move_the_camera_and_each_drag_is_one_undo_step()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var camera = service.Current!.Camera;
        var start = window.ViewportHost.Centre(window);

        // One press, three moves out to 60 pixels right of centre, and a release form a single
        // gesture, which should make exactly one undo step.
        void Drag(MouseButton button)
        {
            window.MouseDown(start, button);
            foreach (var dx in new[] { 10, 30, 60 })
                window.MouseMove(start + new Vector(dx, 0));
            window.MouseUp(start + new Vector(60, 0), button);
        }

        Drag(MouseButton.Left);
        // A left drag turns the camera: dragging right swings the forward direction towards
        // negative X.
        await TestApp.Until(() => camera.ForwardDirection.X < -0.05);
        var (turned, position) = (camera.Orientation, camera.Position);
        // A right drag moves the camera without turning it, so the orientation must stay as it was
        // after the turn.
        Drag(MouseButton.Right);
        await TestApp.Until(() => !Near(camera.Position, position));
        Assert.Equal(turned, camera.Orientation);
        var moved = camera.Position;
        window.MouseWheel(start, new Vector(0, 1));
        // The dot product of the displacement with the forward direction measures how far the
        // wheel moved the camera along its view.
        await TestApp.Until(() => Vector3.Dot(camera.Position - moved, camera.ForwardDirection) > 0.1);

        // The wheel records no step; the move and the turn are one step each.
        window.Key(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.True(Near(position, service.Current!.Camera.Position));
        // The second undo takes back the turn, which leaves the starting identity orientation.
        window.Key(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal(Quaternion.Identity, service.Current!.Camera.Orientation);
    }

    [AvaloniaFact]
    public async Task Reset_camera_puts_the_camera_and_its_sliders_back_to_their_defaults()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var camera = service.Current!.Camera;

        window.FovSlider.Type(30);
        await TestApp.Until(() => camera.FieldOfView == 30);
        window.MenuResetCamera.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Reset sets a 60-degree field of view and the position (0, 0, -3), and the focus slider
        // follows the camera's focus distance.
        await TestApp.Until(() => window.FovSlider.Value == 60);
        Assert.Equal(new Vector3(0, 0, -3), camera.Position);
        Assert.Equal(camera.FocusDistance, window.FocusSlider.Value);
    }

    [AvaloniaFact]
    public async Task The_orbit_buttons_turn_the_camera_around_its_focus_and_invert_y_flips_the_vertical_step()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var camera = service.Current!.Camera;
        // The focus point lies FocusDistance along the forward direction from the position;
        // orbiting must keep it in place.
        Vector3 Focus() => camera.Position + camera.ForwardDirection * (float)camera.FocusDistance;
        var focus = Focus();

        window.NavLeft.Press();
        await TestApp.Until(() => camera.Position.X != 0);
        Assert.True(Near(focus, Focus()));
        // Home puts the camera back at its start, so each orbit step is measured from X = 0.
        window.NavHome.Press();
        window.NavUp.Press();
        await TestApp.Until(() => camera.Position.X == 0 && camera.Position.Y != 0);
        // The sign of the vertical step without inversion; with Invert Y on, the same button must
        // move the camera the other way.
        var up = Math.Sign(camera.Position.Y);
        window.NavHome.Press();
        window.InvertY.IsChecked = true;
        window.NavUp.Press();
        await TestApp.Until(() => Math.Sign(camera.Position.Y) == -up);
    }

    [AvaloniaFact]
    public async Task Tone_mapping_edits_keep_the_accumulation_and_quality_edits_restart_it()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var f = service.Current!;
        // Waits for over two million iterations so that a restart shows clearly as a drop in the
        // count.
        await TestApp.Until(() => service.TotalIterations > 2_000_000);

        var before = service.TotalIterations;
        window.BrightnessSlider.Type(2);
        await TestApp.Until(() => f.Brightness == 2);
        // Brightness is a tone-mapping setting, so the iteration count does not fall.
        Assert.True(service.TotalIterations >= before);
        before = service.TotalIterations;
        window.SyntropySlider.Type(500);
        // The syntropy slider sets Entropy to its reciprocal, 1/500 here. As a quality setting it
        // restarts accumulation, so the count drops below its earlier value.
        await TestApp.Until(() => f.Entropy == 1.0 / 500 && service.TotalIterations < before);
        window.WarmupSlider.Type(50);
        await TestApp.Until(() => f.Warmup == 50);
    }

    [AvaloniaFact]
    public async Task The_hex_box_sets_the_background_and_an_unparsable_hex_leaves_it()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var f = service.Current!;

        window.BgHex.Text = "102030";
        // Hex 102030 is red 16, green 32 and blue 48. The colours are compared as ARGB values, so
        // alpha must match too.
        await TestApp.Until(() => f.BackgroundColor.ToArgb() == System.Drawing.Color.FromArgb(16, 32, 48).ToArgb());
        Assert.Equal((16, 32, 48), (window.BgR.Value, window.BgG.Value, window.BgB.Value));
        window.BgHex.Text = "#10zz30";
        // Running UI jobs and then awaiting an empty job posted to the service lets any edit
        // caused by the bad text reach the fractal before the checks.
        Dispatcher.UIThread.RunJobs();
        await service.PostAsync(_ => { });
        Assert.Equal(32, f.BackgroundColor.G);
        Assert.Equal(32, window.BgG.Value);
        window.BgG.Type(200);
        await TestApp.Until(() => f.BackgroundColor.G == 200);
        // Setting green to 200 rewrites the box in uppercase hex with a leading #, since C8 is
        // 200.
        Assert.Equal("#10C830", window.BgHex.Text);
    }

    [AvaloniaFact]
    public async Task Rendering_pauses_and_the_export_size_follows_the_aspect_link_presets_and_final_mode()
    {
        using var service = new RenderService();
        var window = await TestApp.OpenMainWindow(service);
        var f = service.Current!;

        // Space toggles the pause at once, so the check needs no wait.
        window.Key(PhysicalKey.Space);
        Assert.True(service.Paused);
        window.Key(PhysicalKey.Space);
        Assert.False(service.Paused);
        window.WorkgroupBox.Value = 64;
        await TestApp.Until(() => service.WorkgroupCount == 64);

        // The aspect ratio comes from the current export size. With the link on, setting the width
        // to 1000 makes the height 1000 divided by that ratio, rounded.
        var aspect = (double)(window.ExportWidth.Value!.Value / window.ExportHeight.Value!.Value);
        window.ExportWidth.Value = 1000;
        Assert.Equal(Math.Round(1000 / aspect), (double)window.ExportHeight.Value!.Value);
        // The link takes the chosen preset's ratio.
        window.ResolutionPresets.SelectedIndex = 5;
        window.ExportWidth.Value = 540;
        // With the preset at index 5, a width of 540 gives a height of 675, a 4:5 ratio.
        Assert.Equal(675m, window.ExportHeight.Value);
        window.ResolutionPresets.SelectedIndex = 0;
        // Preset 0 sets both boxes to 1280 by 720.
        Assert.Equal((1280m, 720m), (window.ExportWidth.Value, window.ExportHeight.Value));
        window.FinalRenderMode.IsChecked = true;
        // Final render mode makes the fractal render at the export size.
        await TestApp.Until(() => f.ImageResolution == new System.Drawing.Size(1280, 720));
    }
}
