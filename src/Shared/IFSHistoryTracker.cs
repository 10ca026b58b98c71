using HistoryState = (string State, string? Path);

namespace IFSRenderer.Shared;

/// <summary>The undo and redo stacks of a document, as serialized fractals with the file each was linked to.</summary>
public sealed class IFSHistoryTracker
{
    private readonly Stack<HistoryState> _undo = new();
    private readonly Stack<HistoryState> _redo = new();

    /// <summary>Records the state before an edit; a new edit forgets what could be redone.</summary>
    public void Push(HistoryState state)
    {
        _undo.Push(state);
        _redo.Clear();
    }

    /// <summary>The state to go back to, or null; the current one becomes redoable.</summary>
    public HistoryState? Undo(HistoryState current) => Step(_undo, _redo, current);

    /// <summary>The state to go forward to, or null; the current one becomes undoable.</summary>
    public HistoryState? Redo(HistoryState current) => Step(_redo, _undo, current);

    private static HistoryState? Step(Stack<HistoryState> from, Stack<HistoryState> to, HistoryState current)
    {
        if (!from.TryPop(out var state)) return null;
        to.Push(current);
        return state;
    }
}
