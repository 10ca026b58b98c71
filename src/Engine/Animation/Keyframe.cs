namespace IFSEngine.Animation;

/// <summary>
/// A value at a time, and how the curve leaves it for the next key. Handles are points in
/// (seconds, value) space; only Bezier keys use them.
/// </summary>
public class Keyframe
{
    /// <summary>Time in seconds.</summary>
    public double t { get; set; }
    public double Value { get; set; }
    public KeyframeType Type { get; set; } = KeyframeType.Bezier;

    public HandleType LeftHandleType { get; set; } = HandleType.AutoClamped;
    public double LeftHandleT { get; set; }
    public double LeftHandleValue { get; set; }
    public HandleType RightHandleType { get; set; } = HandleType.AutoClamped;
    public double RightHandleT { get; set; }
    public double RightHandleValue { get; set; }

    public EasingDirection EasingDirection { get; set; } = EasingDirection.InOut;
    /// <summary>Legacy keys only.</summary>
    public InterpolationMode InterpolationMode { get; set; }
    /// <summary>Legacy keys only: the exponent of the Pow interpolation.</summary>
    public double EasingPower { get; set; } = 2;
    public double BackOvershoot { get; set; } = 1.70158;
    public double ElasticAmplitude { get; set; } = 1;
    public double ElasticPeriod { get; set; } = 0.3;
}

/// <summary>A Bezier handle's position.</summary>
public readonly record struct Handle(double T, double Value);

/// <summary>The shape of the curve from a key to the next one.</summary>
public enum KeyframeType
{
    Constant,
    Linear,
    Bezier,
    Sinusoidal,
    Quadratic,
    Cubic,
    Quartic,
    Quintic,
    Exponential,
    Circular,
    Back,
    Bounce,
    Elastic,
    Legacy,
}

public enum HandleType
{
    /// <summary>Placed by hand, each side on its own.</summary>
    Free,
    /// <summary>Placed by hand, the other side kept opposite it.</summary>
    LockedAngle,
    /// <summary>Pointing a third of the way to the neighbouring key.</summary>
    Vector,
    /// <summary>Smooth through the neighbouring keys.</summary>
    Automatic,
    /// <summary>Automatic, but flat where the key is a peak or a valley, so the curve never overshoots it.</summary>
    AutoClamped,
}

/// <summary>Which end of an eased segment the easing shapes.</summary>
public enum EasingDirection
{
    In,
    Out,
    InOut,
}

/// <summary>The curve of a Legacy key.</summary>
public enum InterpolationMode
{
    Linear,
    Pow,
    Sine,
}
