namespace IFSRenderer.Shared;

/// <summary>The undo and redo stacks of a document, as serialized fractals.</summary>
public sealed class IFSHistoryTracker
{
    private readonly Stack<string> _undo = new();
    private readonly Stack<string> _redo = new();

    /// <summary>Records the state before an edit; a new edit forgets what could be redone.</summary>
    public void Push(string state)
    {
        _undo.Push(state);
        _redo.Clear();
    }

    /// <summary>The state to go back to, or null; the current one becomes redoable.</summary>
    public string? Undo(string current) => Step(_undo, _redo, current);

    /// <summary>The state to go forward to, or null; the current one becomes undoable.</summary>
    public string? Redo(string current) => Step(_redo, _undo, current);

    private static string? Step(Stack<string> from, Stack<string> to, string current)
    {
        if (!from.TryPop(out var state)) return null;
        to.Push(current);
        return state;
    }
}
