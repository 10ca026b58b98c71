using System.Runtime.CompilerServices;
using IFSEngine.Model;

namespace IFSRenderer.Shared;

/// <summary>A node's place in the graph editor.</summary>
public sealed record NodePosition(double X, double Y);

/// <summary>The graph editor's node positions, kept with each iterator so they are saved with it.</summary>
public static class IteratorPositions
{
    private static readonly ConditionalWeakTable<Iterator, NodePosition> Positions = new();

    public static NodePosition? GetPosition(Iterator iterator) =>
        Positions.TryGetValue(iterator, out var position) ? position : null;

    public static void SetPosition(Iterator iterator, NodePosition position) => Positions.AddOrUpdate(iterator, position);
}
