using System.Numerics;
using System.Text.RegularExpressions;
using IFSEngine.Model;

namespace IFSEngine.Animation;

/// <summary>Reads and writes a fractal's parameters by the paths the dopesheet keys them under.</summary>
/// <remarks>
/// The forms: a property of the fractal (<c>Brightness</c>) or its camera (<c>Camera.FieldOfView</c>),
/// an axis of a vector (<c>Camera.Position.X</c>, <c>Camera.Orientation.W</c>), a property of an
/// iterator by its place (<c>Iterators[0].Mix</c>) or its id (<c>Node[3].Opacity</c>), and a
/// parameter of an iterator or a post effect by id (<c>Node[3].RealParams.[scale]</c>,
/// <c>Node[3].Vec3Params.[offset].X</c>, <c>PostFx[2].RealParams.[strength]</c>).
/// </remarks>
public static class ParamPath
{
    private static readonly Regex Owner = new(@"^(Node|Iterators|PostFx)\[(\d+)\]\.(.+)$");
    private static readonly Regex Member = new(@"^(\w+)(?:\.\[(.+)\])?(?:\.([XYZW]))?$");

    public static bool TryGet(IFS ifs, string path, out double value) => Access(ifs, path, null, out value);

    public static bool TrySet(IFS ifs, string path, double value) => Access(ifs, path, value, out _);

    /// <summary>Reads the parameter, and writes it when a new value is given; false for a path that names none.</summary>
    private static bool Access(IFS ifs, string path, double? set, out double value)
    {
        value = 0;
        object? target = ifs;
        string rest = path;
        if (Owner.Match(path) is { Success: true } owner)
        {
            int n = int.Parse(owner.Groups[2].Value);
            target = owner.Groups[1].Value switch
            {
                "Node" => ifs.Iterators.FirstOrDefault(it => it.Id == n),
                "Iterators" => n < ifs.Iterators.Count ? ifs.Iterators[n] : null,
                _ => ifs.PostEffects.FirstOrDefault(layer => layer.Id == n),
            };
            rest = owner.Groups[3].Value;
        }
        else if (path.StartsWith("Camera."))
        {
            target = ifs.Camera;
            rest = path["Camera.".Length..];
        }

        var member = Member.Match(rest);
        var property = member.Success ? target?.GetType().GetProperty(member.Groups[1].Value) : null;
        if (property is null || !property.CanWrite) return false;
        object? current = property.GetValue(target);
        string? key = member.Groups[2].Success ? member.Groups[2].Value : null;
        string? axis = member.Groups[3].Success ? member.Groups[3].Value : null;

        switch (current)
        {
            case Dictionary<string, double> real when key != null && axis == null && real.TryGetValue(key, out value):
                if (set is { } v) real[key] = v;
                return true;
            case Dictionary<string, Vector3> vec3 when key != null && axis != null && vec3.TryGetValue(key, out var vector):
                object boxed = vector;
                if (!Axis(boxed, axis, set, out value)) return false;
                if (set != null) vec3[key] = (Vector3)boxed;
                return true;
            case double d when key == null && axis == null:
                value = d;
                if (set != null) property.SetValue(target, set.Value);
                return true;
            case Vector3 or Quaternion when key == null && axis != null:
                if (!Axis(current, axis, set, out value)) return false;
                if (set != null) property.SetValue(target, current);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Reads, and writes when asked, an axis field of a boxed Vector3 or Quaternion.</summary>
    private static bool Axis(object boxed, string axis, double? set, out double value)
    {
        value = 0;
        if (boxed.GetType().GetField(axis) is not { } field) return false;
        value = (float)field.GetValue(boxed)!;
        if (set is { } v) field.SetValue(boxed, (float)v);
        return true;
    }
}
