using IFSEngine.Model;

namespace IFSEngine.Utility;

/// <summary>Builds random fractals, for Edit ▸ Random and the generator window.</summary>
public static class RandomFractal
{
    /// <summary>A random fractal over the given transforms; with a basis, one that keeps its look.</summary>
    public static IFS Build(IReadOnlyList<TransformPlugin> transforms, IFS? basis, Random random) => throw new NotImplementedException("area B");
}
