/*
 * Tests that animation channels evaluate easing, handle and bezier shapes between keyframes, and
 * that keying and fractal evaluation read those channels. Each case builds channels from
 * keyframes, either through Ramp or by hand, then checks values from EvaluateAt or handle
 * positions from ResolveHandles against numbers worked out by hand. The later tests go through
 * Dopesheet.AddOrUpdateChannel and IFS.EvaluateAt, so a keyed value reaches a fractal property by
 * its path string.
 */
using IFSEngine.Animation;
using IFSEngine.Model;

namespace IFSRenderer.AvaloniaShell.Tests;

public class AnimationCurveTests
{
    /// <summary>A channel from 0 at 0 s to 10 at 1 s, the first key of the given type.</summary>
    private static Channel Ramp(KeyframeType type, EasingDirection direction = EasingDirection.InOut,
        InterpolationMode mode = InterpolationMode.Linear, double parameter = double.NaN)
    {
        // Only the first key carries the type, direction and mode under test; the second key at 1
        // s keeps its defaults.
        var first = new Keyframe { t = 0, Value = 0, Type = type, EasingDirection = direction, InterpolationMode = mode };
        // NaN means no parameter was given. Otherwise one value goes to all three fields, so Back,
        // Elastic and Legacy keys each find it in the field they read.
        if (!double.IsNaN(parameter))
        {
            first.BackOvershoot = parameter;
            first.ElasticPeriod = parameter;
            first.EasingPower = parameter;
        }
        // Stored out of order, as a drag in the dopesheet leaves them.
        return new Channel { Keyframes = [new Keyframe { t = 1, Value = 10 }, first] };
    }

    [Theory]
    [InlineData(KeyframeType.Constant, EasingDirection.InOut, 0.99, 0)]
    [InlineData(KeyframeType.Linear, EasingDirection.In, 0.25, 2.5)]
    [InlineData(KeyframeType.Bezier, EasingDirection.InOut, 0.25, 1.5625)]
    [InlineData(KeyframeType.Sinusoidal, EasingDirection.In, 0.25, 0.7612047)]
    [InlineData(KeyframeType.Quadratic, EasingDirection.In, 0.25, 0.625)]
    [InlineData(KeyframeType.Cubic, EasingDirection.Out, 0.25, 5.78125)]
    [InlineData(KeyframeType.Quartic, EasingDirection.InOut, 0.25, 0.3125)]
    [InlineData(KeyframeType.Quartic, EasingDirection.InOut, 0.75, 9.6875)]
    [InlineData(KeyframeType.Quintic, EasingDirection.In, 0.5, 0.3125)]
    [InlineData(KeyframeType.Exponential, EasingDirection.In, 0.5, 0.3125)]
    [InlineData(KeyframeType.Circular, EasingDirection.In, 0.5, 1.3397460)]
    [InlineData(KeyframeType.Back, EasingDirection.In, 0.5, -0.8769750)]
    [InlineData(KeyframeType.Bounce, EasingDirection.Out, 0.5, 7.65625)]
    [InlineData(KeyframeType.Elastic, EasingDirection.Out, 0.5, 10.15625)]
    public void Each_type_shapes_the_way_from_its_key_to_the_next(KeyframeType type, EasingDirection direction, double t, double expected)
    {
        // Because the ramp runs from 0 to 10 over 1 s, each expected value is 10 times the eased
        // fraction. For example, Quadratic In at 0.25 gives 0.25² × 10 = 0.625, Cubic Out at 0.25
        // gives (1 − 0.75³) × 10 = 5.78125, and Constant still reads 0 at 0.99.
        var channel = Ramp(type, direction);

        Assert.Equal(0, channel.EvaluateAt(0), 9);
        Assert.Equal(expected, channel.EvaluateAt(t), 5);
        Assert.Equal(10, channel.EvaluateAt(1), 9);
        // Outside the keys the curve holds the end values.
        Assert.Equal(0, channel.EvaluateAt(-1), 9);
        Assert.Equal(10, channel.EvaluateAt(5), 9);
    }

    [Theory]
    [InlineData(KeyframeType.Back, EasingDirection.In, InterpolationMode.Linear, 0, 0.5, 1.25)]
    [InlineData(KeyframeType.Elastic, EasingDirection.In, InterpolationMode.Linear, 0.5, 0.6, 0.1931356)]
    [InlineData(KeyframeType.Legacy, EasingDirection.In, InterpolationMode.Linear, 3, 0.25, 2.5)]
    [InlineData(KeyframeType.Legacy, EasingDirection.In, InterpolationMode.Pow, 3, 0.5, 1.25)]
    [InlineData(KeyframeType.Legacy, EasingDirection.Out, InterpolationMode.Pow, 3, 0.5, 8.75)]
    [InlineData(KeyframeType.Legacy, EasingDirection.Out, InterpolationMode.Sine, 3, 0.5, 7.0710678)]
    public void Back_elastic_and_legacy_keys_follow_their_parameters(KeyframeType type, EasingDirection direction,
        InterpolationMode mode, double parameter, double t, double expected)
    {
        // With an overshoot of 0, Back In at 0.5 matches 0.5³ × 10 = 1.25. The Legacy Pow cases
        // give 0.5³ × 10 = 1.25 going In and (1 − 0.5³) × 10 = 8.75 going Out. Legacy Linear
        // ignores the parameter and gives 2.5 at 0.25.
        var channel = Ramp(type, direction, mode, parameter);

        Assert.Equal(expected, channel.EvaluateAt(t), 5);
        Assert.Equal(10, channel.EvaluateAt(1), 9);
    }

    [Fact]
    public void A_bezier_segment_bends_through_placed_handles_even_between_equal_values()
    {
        var first = new Keyframe { t = 0, Value = 0, RightHandleType = HandleType.Free, RightHandleT = 1.0 / 3, RightHandleValue = 10 };
        var second = new Keyframe { t = 1, Value = 0, LeftHandleType = HandleType.LockedAngle, LeftHandleT = 2.0 / 3, LeftHandleValue = 10 };
        var channel = new Channel { Keyframes = [first, second] };

        // The control values are 0, 10, 10 and 0, so the cubic bezier midpoint is (0 + 3·10 + 3·10
        // + 0) / 8 = 7.5, even though both keys hold 0.
        Assert.Equal(7.5, channel.EvaluateAt(0.5), 5);

        // Handles reaching past the other key keep the curve a function of time.
        first.RightHandleT = 3;
        second.LeftHandleT = -2;
        // Each of the 101 samples from 0 s to 1 s must stay between the key values and the handle
        // values, and the last sample must land back on 0.
        var samples = Enumerable.Range(0, 101).Select(i => channel.EvaluateAt(i / 100.0)).ToList();
        Assert.All(samples, v => Assert.InRange(v, 0, 10));
        Assert.Equal(0, samples[^1], 9);
    }

    // The middle of (0, 0), (1, 6), (3, 6.5): its left reach is 1/3 s, its right 2/3 s.
    [Theory]
    [InlineData(HandleType.Free, 0.5, 1, 2, 9)]
    [InlineData(HandleType.LockedAngle, 0.5, 1, 2, 9)]
    [InlineData(HandleType.Vector, 2.0 / 3, 4, 5.0 / 3, 6 + 2.0 / 3 * 0.25)]
    [InlineData(HandleType.Automatic, 2.0 / 3, 6 - 6.5 / 9, 5.0 / 3, 6 + 6.5 / 3 * 2 / 3)]
    [InlineData(HandleType.AutoClamped, 2.0 / 3, 5.75, 5.0 / 3, 6.5)]
    public void Handles_resolve_by_their_type(HandleType type, double leftT, double leftValue, double rightT, double rightValue)
    {
        // The channel holds keys out of order at 3, 1 and 0 s, so ResolveHandles has to find the
        // key's neighbours by time.
        var key = new Keyframe
        {
            t = 1, Value = 6, LeftHandleType = type, RightHandleType = type,
            LeftHandleT = 0.5, LeftHandleValue = 1, RightHandleT = 2, RightHandleValue = 9,
        };
        var channel = new Channel { Keyframes = [new Keyframe { t = 3, Value = 6.5 }, key, new Keyframe { t = 0, Value = 0 }] };

        // Vector points a third of the way toward each neighbour, so its left handle is at 6 − 6/3
        // = 4. Automatic uses the neighbours' slope of 6.5/3. AutoClamped's expected handles share
        // a slope of 0.75, which puts the right handle exactly at the next key's 6.5.
        var (left, right) = channel.ResolveHandles(key);

        Assert.Equal(leftT, left.T, 9);
        Assert.Equal(leftValue, left.Value, 9);
        Assert.Equal(rightT, right.T, 9);
        Assert.Equal(rightValue, right.Value, 9);
    }

    [Fact]
    public void Auto_clamped_handles_lie_flat_at_a_peak_and_at_the_ends()
    {
        var peak = new Keyframe { t = 1, Value = 6 };
        var end = new Keyframe { t = 3, Value = 0 };
        var channel = new Channel { Keyframes = [new Keyframe { t = 0, Value = 0 }, peak, end] };

        // A key higher than both its neighbours gets level handles, and so does the last key.
        var (left, right) = channel.ResolveHandles(peak);
        Assert.Equal((6.0, 6.0), (left.Value, right.Value));
        (left, right) = channel.ResolveHandles(end);
        Assert.Equal((0.0, 0.0), (left.Value, right.Value));
        // The curve never passes above the peak.
        Assert.All(Enumerable.Range(0, 31).Select(i => channel.EvaluateAt(i / 10.0)), v => Assert.InRange(v, 0, 6));
    }

    [Fact]
    public void Keying_adds_a_channel_then_updates_the_key_at_the_same_time()
    {
        var sheet = new Dopesheet();
        double now = 22 / 30.0;

        // All three calls use the same channel key, so the 22/30 s call updates its key and does
        // not add one. The rename in between survives.
        sheet.AddOrUpdateChannel("Brightness", "Brightness", TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(now)), 1);
        sheet.Channels["Brightness"].Name = "Renamed";
        sheet.AddOrUpdateChannel("Brightness", "Brightness", TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(now)), 2);
        sheet.AddOrUpdateChannel("Brightness", "Brightness", TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(2)), 3);

        var channel = Assert.Single(sheet.Channels).Value;
        Assert.Equal("Renamed", channel.Name);
        // The time is rounded to six places because it passes through TimeOnly ticks.
        Assert.Equal([(Math.Round(now, 6), 2.0), (2.0, 3.0)], channel.Keyframes.Select(k => (Math.Round(k.t, 6), k.Value)));
    }

    [Fact]
    public void The_fractal_takes_each_channels_value_at_a_time()
    {
        var ifs = new IFS();
        ifs.Dopesheet.AddOrUpdateChannel("Brightness", "Brightness", new TimeOnly(0), 1);
        ifs.Dopesheet.AddOrUpdateChannel("Brightness", "Brightness", TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(2)), 3);
        ifs.Dopesheet.AddOrUpdateChannel("Camera-X", "Camera.Position.X", new TimeOnly(0), 0.5);
        // Making the first key Linear gives a straight line at 0.5 s: 1 + (3 − 1) × 0.5/2 = 1.5.
        ifs.Dopesheet.Channels["Brightness"].Keyframes[0].Type = KeyframeType.Linear;

        ifs.EvaluateAt(TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(0.5)));

        Assert.Equal(1.5, ifs.Brightness, 9);
        Assert.Equal(0.5f, ifs.Camera.Position.X);
    }
}
