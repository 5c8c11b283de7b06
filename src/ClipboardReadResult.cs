namespace QuareFen.Clipboard;

/// <summary>What a clipboard read produced, and the sequence number of the content it saw.</summary>
public sealed class ClipboardReadResult<T>
{
    private ClipboardReadResult(ClipboardOutcome outcome, T? value, uint sequence)
    {
        Outcome = outcome;
        Value = value;
        Sequence = sequence;
    }

    /// <summary>Whether a value was read, and why not when it wasn't.</summary>
    public ClipboardOutcome Outcome { get; }

    /// <summary>The value read; set only when <see cref="Outcome"/> is <see cref="ClipboardOutcome.Ok"/>.</summary>
    public T? Value { get; }

    /// <summary>The clipboard sequence number the read saw; 0 when it never opened the clipboard.</summary>
    public uint Sequence { get; }

    /// <summary>An Ok result holding <paramref name="value"/>.</summary>
    public static ClipboardReadResult<T> Read(T value, uint sequence) => new(ClipboardOutcome.Ok, value, sequence);

    /// <summary>An Empty result: the clipboard held nothing to read.</summary>
    public static ClipboardReadResult<T> Nothing(uint sequence) => new(ClipboardOutcome.Empty, default, sequence);

    /// <summary>A result with <paramref name="outcome"/> and no value.</summary>
    public static ClipboardReadResult<T> Unread(ClipboardOutcome outcome, uint sequence) => new(outcome, default, sequence);
}
