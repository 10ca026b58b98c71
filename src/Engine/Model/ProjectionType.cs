namespace IFSEngine.Model;

public enum ProjectionType
{
    Perspective,
    /// <summary>The whole sphere around the camera in a 2:1 frame.</summary>
    Spherical,
    /// <summary>The whole sphere around the camera in a square frame, distances from its centre kept.</summary>
    AzimuthalEquidistant,
}
