using System;

namespace QuareFen.Clipboard;

/// <summary>The clipboard changed.</summary>
public sealed class ClipboardChangedEventArgs(uint sequence) : EventArgs
{
    /// <summary>The clipboard sequence number after the change.</summary>
    public uint Sequence { get; } = sequence;
}
