namespace IFSEngine.Model;

/// <summary>Hands out ids unique in the process; an id read from a file moves the counter past it.</summary>
internal sealed class IdCounter
{
    private int _last;

    public int Next() { lock (this) return ++_last; }

    public int Seen(int id) { lock (this) _last = Math.Max(_last, id); return id; }
}
