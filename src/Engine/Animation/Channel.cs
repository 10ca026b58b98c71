using IFSEngine.Animation.ChannelDrivers;

namespace IFSEngine.Animation;

/// <summary>One animated parameter: its keys, and optionally an audio driver added on top.</summary>
public class Channel
{
    public string Name { get; set; } = "";
    public List<Keyframe> Keyframes { get; set; } = [];
    public AudioChannelDriver? AudioChannelDriver { get; set; }

    /// <summary>The channel's value at a time in seconds.</summary>
    public double EvaluateAt(double seconds)
    {
        // Keys can be dragged past each other, so the list is read in time order.
        var keys = Keyframes.OrderBy(k => k.t).ToList();
        double value = 0;
        if (keys.Count > 0)
        {
            int i = keys.FindLastIndex(k => k.t <= seconds);
            // Before the first key and after the last the curve holds the end value.
            if (i < 0) value = keys[0].Value;
            else if (i == keys.Count - 1) value = keys[i].Value;
            else value = Segment(keys[i], keys[i + 1], seconds);
        }
        return value + (AudioChannelDriver?.Sample(seconds) ?? 0);
    }

    /// <summary>The value between two keys, shaped by the first one's type.</summary>
    private double Segment(Keyframe a, Keyframe b, double seconds)
    {
        // A Bezier segment bends through its handles, even between equal values.
        if (a.Type == KeyframeType.Bezier) return Bezier(a, b, seconds);
        double u = (seconds - a.t) / (b.t - a.t);
        double eased = a.Type switch
        {
            KeyframeType.Constant => 0,
            KeyframeType.Linear => u,
            KeyframeType.Sinusoidal => Ease(x => 1 - Math.Cos(x * Math.PI / 2), a.EasingDirection, u),
            KeyframeType.Quadratic => Ease(x => x * x, a.EasingDirection, u),
            KeyframeType.Cubic => Ease(x => x * x * x, a.EasingDirection, u),
            KeyframeType.Quartic => Ease(x => Math.Pow(x, 4), a.EasingDirection, u),
            KeyframeType.Quintic => Ease(x => Math.Pow(x, 5), a.EasingDirection, u),
            KeyframeType.Exponential => Ease(x => x <= 0 ? 0 : Math.Pow(2, 10 * x - 10), a.EasingDirection, u),
            KeyframeType.Circular => Ease(x => 1 - Math.Sqrt(1 - x * x), a.EasingDirection, u),
            KeyframeType.Back => Ease(x => (a.BackOvershoot + 1) * x * x * x - a.BackOvershoot * x * x, a.EasingDirection, u),
            KeyframeType.Bounce => Ease(x => 1 - BounceOut(1 - x), a.EasingDirection, u),
            KeyframeType.Elastic => Ease(x => ElasticIn(x, a.ElasticAmplitude, a.ElasticPeriod), a.EasingDirection, u),
            _ => a.InterpolationMode switch
            {
                InterpolationMode.Pow => Ease(x => Math.Pow(x, a.EasingPower), a.EasingDirection, u),
                InterpolationMode.Sine => Ease(x => 1 - Math.Cos(x * Math.PI / 2), a.EasingDirection, u),
                _ => u,
            },
        };
        return a.Value + (b.Value - a.Value) * eased;
    }

    /// <summary>An ease-in curve on 0..1, turned to ease out or in and out by the direction.</summary>
    private static double Ease(Func<double, double> easeIn, EasingDirection direction, double u) => direction switch
    {
        EasingDirection.In => easeIn(u),
        EasingDirection.Out => 1 - easeIn(1 - u),
        _ => u < 0.5 ? easeIn(2 * u) / 2 : 1 - easeIn(2 - 2 * u) / 2,
    };

    private static double BounceOut(double x)
    {
        const double n = 7.5625, d = 2.75;
        if (x < 1 / d) return n * x * x;
        if (x < 2 / d) return n * (x -= 1.5 / d) * x + 0.75;
        if (x < 2.5 / d) return n * (x -= 2.25 / d) * x + 0.9375;
        return n * (x -= 2.625 / d) * x + 0.984375;
    }

    /// <summary>
    /// A swing growing toward the end: its amplitude is in units of the change (at least 1, so the
    /// curve still ends on the key), its period in units of the segment.
    /// </summary>
    private static double ElasticIn(double x, double amplitude, double period)
    {
        if (x <= 0) return 0;
        double a = Math.Max(amplitude, 1), p = Math.Max(period, 0.01);
        double shift = p / (2 * Math.PI) * Math.Asin(1 / a);
        return -a * Math.Pow(2, 10 * (x - 1)) * Math.Sin((x - 1 - shift) * 2 * Math.PI / p);
    }

    /// <summary>The cubic through the keys and their facing handles, read at a time.</summary>
    private double Bezier(Keyframe a, Keyframe b, double seconds)
    {
        var p1 = ResolveHandles(a).Right;
        var p2 = ResolveHandles(b).Left;
        // Handle times kept inside the segment keep the curve a function of time.
        double t1 = Math.Clamp(p1.T, a.t, b.t), t2 = Math.Clamp(p2.T, a.t, b.t);
        double lo = 0, hi = 1, s = 0.5;
        for (int n = 0; n < 50; n++)
        {
            s = (lo + hi) / 2;
            if (Cubic(a.t, t1, t2, b.t, s) < seconds) lo = s;
            else hi = s;
        }
        return Cubic(a.Value, p1.Value, p2.Value, b.Value, s);
    }

    private static double Cubic(double p0, double p1, double p2, double p3, double s)
    {
        double r = 1 - s;
        return r * r * r * p0 + 3 * r * r * s * p1 + 3 * r * s * s * p2 + s * s * s * p3;
    }

    /// <summary>Where the key's two Bezier handles are, by their types.</summary>
    public (Handle Left, Handle Right) ResolveHandles(Keyframe key)
    {
        var keys = Keyframes.OrderBy(k => k.t).ToList();
        int i = keys.IndexOf(key);
        var prev = i > 0 ? keys[i - 1] : null;
        var next = i >= 0 && i < keys.Count - 1 ? keys[i + 1] : null;
        // A handle reaches a third of the way to its neighbour; at an end it takes the other
        // side's reach, and a lone key a third of a second.
        double left = prev != null ? (key.t - prev.t) / 3 : next != null ? (next.t - key.t) / 3 : 1.0 / 3;
        double right = next != null ? (next.t - key.t) / 3 : left;

        double slopeIn = prev != null && key.t > prev.t ? (key.Value - prev.Value) / (key.t - prev.t) : 0;
        double slopeOut = next != null && next.t > key.t ? (next.Value - key.Value) / (next.t - key.t) : 0;
        // Smooth through the neighbours: the slope from one to the other, or toward the only one.
        double smooth = prev != null && next != null && next.t > prev.t ? (next.Value - prev.Value) / (next.t - prev.t)
            : prev != null ? slopeIn : slopeOut;
        // Clamped: flat at a peak, a valley or an end, and never steeper than reaches past a
        // neighbour's value.
        double clamped = prev == null || next == null || slopeIn * slopeOut <= 0 ? 0
            : Math.Sign(smooth) * Math.Min(Math.Abs(smooth), 3 * Math.Min(Math.Abs(slopeIn), Math.Abs(slopeOut)));

        Handle Resolve(HandleType type, bool leftSide)
        {
            double reach = leftSide ? -left : right;
            // Toward the neighbour on its side; at an end, in line with the other side.
            double vector = leftSide ? (prev != null ? slopeIn : slopeOut) : (next != null ? slopeOut : slopeIn);
            return type switch
            {
                HandleType.Free or HandleType.LockedAngle => leftSide
                    ? new(key.LeftHandleT, key.LeftHandleValue) : new(key.RightHandleT, key.RightHandleValue),
                HandleType.Vector => new(key.t + reach, key.Value + reach * vector),
                HandleType.Automatic => new(key.t + reach, key.Value + reach * smooth),
                _ => new(key.t + reach, key.Value + reach * clamped),
            };
        }
        return (Resolve(key.LeftHandleType, true), Resolve(key.RightHandleType, false));
    }
}
