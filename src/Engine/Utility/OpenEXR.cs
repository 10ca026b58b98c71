using System.Text;

namespace IFSEngine.Utility;

/// <summary>Writes OpenEXR images: one part, scanlines, no compression, 32-bit float channels.</summary>
public static class OpenEXR
{
    /// <summary>Writes rows of RGBA pixels, top row first, as channels R, G, B and A.</summary>
    public static void WriteStream(Stream stream, float[][][] rows)
    {
        int height = rows.Length, width = height > 0 ? rows[0].Length : 0;
        using var w = new BinaryWriter(stream, Encoding.Latin1, leaveOpen: true);
        w.Write(20000630);  // magic number
        w.Write(2);         // version 2, single-part scanline file

        // Channels are listed, and stored in each scanline, in alphabetical order.
        string[] channels = ["A", "B", "G", "R"];
        int[] source = [3, 2, 1, 0];
        Attribute(w, "channels", "chlist", channels.Length * 18 + 1);
        foreach (var name in channels)
        {
            Text(w, name);
            w.Write(2);      // FLOAT
            w.Write(0);      // pLinear and three reserved bytes
            w.Write(1);      // x sampling
            w.Write(1);      // y sampling
        }
        w.Write((byte)0);
        Attribute(w, "compression", "compression", 1);
        w.Write((byte)0);   // none
        foreach (var window in new[] { "dataWindow", "displayWindow" })
        {
            Attribute(w, window, "box2i", 16);
            w.Write(0);
            w.Write(0);
            w.Write(width - 1);
            w.Write(height - 1);
        }
        Attribute(w, "lineOrder", "lineOrder", 1);
        w.Write((byte)0);   // increasing y
        Attribute(w, "pixelAspectRatio", "float", 4);
        w.Write(1f);
        Attribute(w, "screenWindowCenter", "v2f", 8);
        w.Write(0f);
        w.Write(0f);
        Attribute(w, "screenWindowWidth", "float", 4);
        w.Write(1f);
        w.Write((byte)0);   // end of header

        // The offset table: where each one-line block starts.
        int block = 8 + width * channels.Length * 4;
        long first = stream.Position + 8L * height;
        for (int y = 0; y < height; y++)
            w.Write(first + (long)y * block);
        for (int y = 0; y < height; y++)
        {
            w.Write(y);
            w.Write(width * channels.Length * 4);
            foreach (int c in source)
                foreach (var pixel in rows[y])
                    w.Write(pixel[c]);
        }
    }

    private static void Attribute(BinaryWriter w, string name, string type, int size)
    {
        Text(w, name);
        Text(w, type);
        w.Write(size);
    }

    private static void Text(BinaryWriter w, string text)
    {
        w.Write(Encoding.Latin1.GetBytes(text));
        w.Write((byte)0);
    }
}
