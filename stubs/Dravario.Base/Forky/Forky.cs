// Stand-in for the maker's Dravario.Base.Forky: the small data-flow kit the FLIM bots are built on.
// Vars hold values and count their changes, refs and pointers read another bot's var or memory, and
// bots run their work through RunAsync.
using System.Buffers;

namespace Dravario.Base.Forky;

/// <summary>Marks a class whose plain fields are mirrored into ForkyVars.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ForkyAutoVarAttribute : Attribute;

/// <summary>A value owned by a bot; Version counts the real changes and Touch.</summary>
public class ForkyVar<T>
{
    private T _value;

    public ForkyVar() { }

    public ForkyVar(T value) => _value = value;

    public long Version { get; private set; }

    public T Value
    {
        get => _value;
        set
        {
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            Version++;
        }
    }

    public void Touch() => Version++;

    /// <summary>Lets the ref read this var.</summary>
    public void Link(ForkyRef<T> target) => target.Link(this);

    public static implicit operator T(ForkyVar<T> var) => var.Value;
}

/// <summary>Reads the value of the var it is linked to; default while unlinked.</summary>
public class ForkyRef<T>
{
    public ForkyVar<T>? Target { get; private set; }

    public T Value => Target is null ? default! : Target.Value;

    public void Link(ForkyVar<T>? target) => Target = target;

    public void Unlink() => Target = null;
}

/// <summary>Memory a bot owns, rented from the shared pool.</summary>
public class ForkyMem<T>
{
    private T[]? _array;
    private int _length;

    public ForkyMem() { }

    public ForkyMem(int length)
    {
        if (length > 0) Rent(length);
    }

    public long Version { get; private set; }

    public Memory<T> Value => _array is null ? Memory<T>.Empty : _array.AsMemory(0, _length);

    public Span<T> Span => Value.Span;

    public int Length => _length;

    /// <summary>Gives back the old buffer and rents one of exactly length items.</summary>
    public void Rent(int length)
    {
        Return();
        _array = ArrayPool<T>.Shared.Rent(length);
        _length = length;
        Version++;
    }

    public void Return()
    {
        if (_array is null) return;
        ArrayPool<T>.Shared.Return(_array);
        _array = null;
        _length = 0;
        Version++;
    }

    /// <summary>Hands the buffer to target without copying; this one is left empty.</summary>
    public void Move(ForkyMem<T> target)
    {
        if (ReferenceEquals(target, this)) return;
        target.Return();
        target._array = _array;
        target._length = _length;
        target.Version++;
        _array = null;
        _length = 0;
        Version++;
    }

    public void Touch() => Version++;

    /// <summary>Lets the pointer read this memory.</summary>
    public void Link(ForkyPtr<T> target) => target.Link(this);
}

/// <summary>Reads the memory it is linked to; empty while unlinked.</summary>
public class ForkyPtr<T>
{
    public ForkyMem<T>? Target { get; private set; }

    public Memory<T> Value => Target?.Value ?? Memory<T>.Empty;

    public Span<T> Span => Value.Span;

    public void Link(ForkyMem<T>? target) => Target = target;

    public void Unlink() => Target = null;
}

/// <summary>A unit of work; a thrown exception ends up in Error.</summary>
public abstract class ForkyBot
{
    public ForkyVar<Exception?> Error { get; init; } = new();

    /// <summary>When set, a run marks its outputs as changed.</summary>
    public bool ShallUpdate { get; set; } = true;

    protected virtual Task RunIfNeeded(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await RunIfNeeded(cancellationToken);
        }
        catch (Exception e)
        {
            Error.Value = e;
        }
    }
}

/// <summary>Runs a set of bots one after another, in the order they were added.</summary>
public class ForkyGraph
{
    private readonly List<ForkyBot> _bots = [];

    public ForkyGraph(params ForkyBot[] bots) => Add(bots);

    public void Add(params ForkyBot[] bots) => _bots.AddRange(bots);

    public async Task Execute(CancellationToken cancellationToken = default)
    {
        foreach (var bot in _bots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await bot.RunAsync(cancellationToken);
        }
    }
}
