/*
 * Lets Json.NET store vectors, quaternions, sizes and colours as plain number arrays. CanConvert
 * claims these five types, WriteJson picks the array layout by the value's runtime type, and
 * ReadJson rebuilds the requested type from the array in the same element order.
 */
using System.Drawing;
using System.Numerics;
using Newtonsoft.Json;

namespace IFSEngine.Serialization;

/// <summary>Writes vectors, quaternions, sizes and colours as plain arrays of numbers.</summary>
public sealed class NumericJsonConverter : JsonConverter
{
    public override bool CanConvert(Type type) =>
        type == typeof(Vector3) || type == typeof(Vector4) || type == typeof(Quaternion)
        || type == typeof(Size) || type == typeof(Color);

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) =>
        serializer.Serialize(writer, value switch
        {
            Vector3 v => new double[] { v.X, v.Y, v.Z },
            Vector4 v => new double[] { v.X, v.Y, v.Z, v.W },
            Quaternion q => new double[] { q.X, q.Y, q.Z, q.W },
            Size s => new double[] { s.Width, s.Height },
            Color c => new double[] { c.R, c.G, c.B },
            _ => throw new JsonSerializationException($"Cannot write {value?.GetType()}."),
        });

    public override object ReadJson(JsonReader reader, Type type, object? existing, JsonSerializer serializer)
    {
        var n = serializer.Deserialize<float[]>(reader) ?? throw new JsonSerializationException($"Expected numbers for {type.Name}.");
        if (type == typeof(Vector3)) return new Vector3(n[0], n[1], n[2]);
        if (type == typeof(Vector4)) return new Vector4(n[0], n[1], n[2], n[3]);
        if (type == typeof(Quaternion)) return new Quaternion(n[0], n[1], n[2], n[3]);
        // Each float is truncated toward zero, so whole-number widths and heights read back
        // exactly.
        if (type == typeof(Size)) return new Size((int)n[0], (int)n[1]);
        // Only Color remains of the claimed types, and FromArgb with three values gives alpha 255,
        // matching the three numbers WriteJson writes.
        return Color.FromArgb((int)n[0], (int)n[1], (int)n[2]);
    }
}
