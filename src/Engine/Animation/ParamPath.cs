using IFSEngine.Model;

namespace IFSEngine.Animation;

/// <summary>Reads and writes a fractal's parameters by the paths the dopesheet keys them under.</summary>
public static class ParamPath
{
    public static bool TryGet(IFS ifs, string path, out double value) => throw new NotImplementedException("area D");

    public static bool TrySet(IFS ifs, string path, double value) => throw new NotImplementedException("area D");
}
