using System.Numerics;

namespace IFSEngine.Model;

/// <summary>A gradient through evenly spaced key colours (RGBA, 0 to 1).</summary>
public class ColorPalette
{
    public string Name { get; set; } = "";
    public List<Vector4> KeyColors { get; set; } = [];

    /// <summary>The colour at t in [0, 1], linearly between the two nearest keys.</summary>
    public Vector4 SampleGradient(double t)
    {
        if (KeyColors.Count == 1) return KeyColors[0];
        double x = Math.Clamp(t, 0, 1) * (KeyColors.Count - 1);
        int i = Math.Min((int)x, KeyColors.Count - 2);
        return Vector4.Lerp(KeyColors[i], KeyColors[i + 1], (float)(x - i));
    }
}
