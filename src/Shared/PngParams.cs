using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using IFSEngine.Model;

namespace IFSRenderer.Shared;

/// <summary>
/// Writes rendered images as PNG files and reads a fractal back from one. The fractal's
/// parameters go in an iTXt chunk under <see cref="ParamsKeyword"/>, the descriptive metadata in
/// tEXt chunks with the PNG's own keywords.
/// </summary>
public static class PngParams
{
    private const string ParamsKeyword = "IFSRenderer parameters";
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++)
            c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>
    /// Writes BGRA rows, bottom row first, as an 8-bit RGB PNG. With a fractal, includeParams
    /// stores its parameters and saveMetadata its title, author and creation time.
    /// </summary>
    public static void SavePng(string path, byte[] bgra, int width, int height, IFS? fractal,
        bool includeParams = true, bool saveMetadata = true, string? author = null, string? createdUtc = null)
    {
        using var file = File.Create(path);
        file.Write(Signature);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;  // bits per channel
        header[9] = 2;  // truecolour, no alpha
        WriteChunk(file, "IHDR", header);

        if (fractal != null && saveMetadata)
        {
            WriteText(file, "Title", fractal.Title);
            if (!string.IsNullOrWhiteSpace(author)) WriteText(file, "Author", author);
            WriteText(file, "Creation Time", createdUtc ?? DateTime.UtcNow.ToString("u"));
            WriteText(file, "Software", "IFSRenderer");
        }
        if (fractal != null && includeParams)
        {
            // keyword, no compression, no language tag, no translated keyword, then UTF-8 text
            WriteChunk(file, "iTXt", [.. Encoding.Latin1.GetBytes(ParamsKeyword), 0, 0, 0, 0, 0,
                .. Encoding.UTF8.GetBytes(IfsNodesSerializer.SerializeJsonString(fractal))]);
        }

        using (var data = new MemoryStream())
        {
            using (var zlib = new ZLibStream(data, CompressionLevel.Optimal, leaveOpen: true))
            {
                var row = new byte[1 + width * 3];  // filter type 0, then RGB
                for (int y = height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int i = (y * width + x) * 4;
                        row[1 + x * 3] = bgra[i + 2];
                        row[2 + x * 3] = bgra[i + 1];
                        row[3 + x * 3] = bgra[i];
                    }
                    zlib.Write(row);
                }
            }
            WriteChunk(file, "IDAT", data.ToArray());
        }
        WriteChunk(file, "IEND", []);
    }

    /// <summary>Reads the fractal stored in a PNG this program wrote; false when it holds none.</summary>
    public static bool TryExtractParams(string path, IReadOnlyList<TransformPlugin> transforms,
        IReadOnlyList<EffectPlugin> effects, out IFS ifs)
    {
        ifs = null!;
        var png = File.ReadAllBytes(path);
        if (png.Length < Signature.Length || !png.AsSpan(0, Signature.Length).SequenceEqual(Signature)) return false;
        var prefix = Encoding.Latin1.GetBytes(ParamsKeyword + "\0\0\0\0\0");
        for (int at = Signature.Length; at + 12 <= png.Length;)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            var body = png.AsSpan(at + 8, length);
            if (Encoding.Latin1.GetString(png, at + 4, 4) == "iTXt" && body.StartsWith(prefix))
            {
                ifs = IfsNodesSerializer.DeserializeJsonString(Encoding.UTF8.GetString(body[prefix.Length..]), transforms, effects, true);
                return true;
            }
            at += 12 + length;
        }
        return false;
    }

    private static void WriteText(Stream stream, string keyword, string text) =>
        WriteChunk(stream, "tEXt", [.. Encoding.Latin1.GetBytes(keyword), 0, .. Encoding.Latin1.GetBytes(text)]);

    private static void WriteChunk(Stream stream, string type, byte[] body)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, body.Length);
        stream.Write(number);
        var typeBytes = Encoding.Latin1.GetBytes(type);
        stream.Write(typeBytes);
        stream.Write(body);
        uint crc = 0xFFFFFFFF;
        foreach (var part in new[] { typeBytes, body })
            foreach (var b in part)
                crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        BinaryPrimitives.WriteUInt32BigEndian(number, crc ^ 0xFFFFFFFF);
        stream.Write(number);
    }
}
