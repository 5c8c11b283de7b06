using System;
using System.Collections.Generic;

namespace QuareFen.Clipboard;

/// <summary>What a write puts on the clipboard; a part left null is not written.</summary>
public sealed class ClipboardContent
{
    /// <summary>Written as CF_UNICODETEXT.</summary>
    public string? Text { get; init; }

    /// <summary>An image in one of <see cref="ClipboardFormatNames.ImageFormats"/>.</summary>
    public ClipboardImageData? Image { get; init; }

    /// <summary>An HTML fragment, written inside a CF_HTML envelope.</summary>
    public string? Html { get; init; }

    /// <summary>Paths written as a CF_HDROP file list.</summary>
    public IReadOnlyList<string>? Files { get; init; }

    /// <summary>Raw formats by name, written in the dictionary's order.</summary>
    public IReadOnlyDictionary<string, ReadOnlyMemory<byte>>? Formats { get; init; }

    /// <summary>Whether clipboard monitors should leave this content out of their history.</summary>
    public bool ExcludeFromHistory { get; init; }
}
