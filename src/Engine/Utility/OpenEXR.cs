namespace IFSEngine.Utility;

/// <summary>Writes OpenEXR images.</summary>
public static class OpenEXR
{
    /// <summary>Writes rows of RGBA pixels, top row first, as a 32-bit float image.</summary>
    public static void WriteStream(Stream stream, float[][][] rows) => throw new NotImplementedException("area C");
}
