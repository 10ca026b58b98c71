using System.Numerics;
using Newtonsoft.Json;

namespace IFSEngine.Model;

/// <summary>
/// The view onto the fractal. Camera space has x to the right, y up and z forward; angles are
/// in radians except the field of view and the projection tilt, which are in degrees.
/// </summary>
public class Camera
{
    public Vector3 Position { get; set; } = new(0, 0, -3);
    public Quaternion Orientation { get; set; } = Quaternion.Identity;
    /// <summary>Vertical field of view.</summary>
    public double FieldOfView { get; set; } = 60;
    public double FocusDistance { get; set; } = 3;
    public double Aperture { get; set; }
    public double DepthOfField { get; set; }
    public ProjectionType Projection { get; set; }
    public Vector3 ProjectionTilt { get; set; }

    [JsonIgnore]
    public Vector3 ForwardDirection => Vector3.Transform(Vector3.UnitZ, Orientation);

    /// <summary>Moves by a step given in camera space.</summary>
    public void Translate(Vector3 step) => Position += Vector3.Transform(step, Orientation);

    /// <summary>Turns by (yaw, pitch, roll) about the camera's own axes.</summary>
    public void Rotate(Vector3 angles) =>
        Orientation = Quaternion.Normalize(Orientation * Quaternion.CreateFromYawPitchRoll(angles.X, angles.Y, angles.Z));

    /// <summary>Turns by (yaw, pitch, roll) about the camera's axes placed at the anchor, so the anchor stays in view.</summary>
    public void OrbitAround(Vector3 anchor, Vector3 angles)
    {
        var turned = Quaternion.Normalize(Orientation * Quaternion.CreateFromYawPitchRoll(angles.X, angles.Y, angles.Z));
        var turn = turned * Quaternion.Inverse(Orientation);
        Position = anchor + Vector3.Transform(Position - anchor, turn);
        Orientation = turned;
    }
}
