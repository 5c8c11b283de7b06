using System;
using System.Collections.Generic;

namespace QuareFen.Clipboard;

/// <summary>The Win32 clipboard calls behind <see cref="Win32Clipboard"/>.</summary>
internal interface IClipboardApi
{
    /// <summary>GetClipboardSequenceNumber; does not require opening the clipboard.</summary>
    uint Sequence();

    /// <summary>
    /// The id for a registered format; zero when registration failed. Callers cache by name.
    /// </summary>
    uint Register(string format);

    /// <summary>IsClipboardFormatAvailable, without opening the clipboard.</summary>
    bool Available(uint format);

    /// <summary>
    /// GetPriorityClipboardFormat: whichever of <paramref name="formats"/> the clipboard holds first.
    /// </summary>
    int PriorityFormat(ReadOnlySpan<uint> formats);

    /// <returns>true when Windows granted the clipboard; false while another process holds it.</returns>
    bool Open();

    /// <returns>Whether the clipboard was closed; a clipboard left open blocks every other process.</returns>
    bool Close();

    /// <returns>Whether the clipboard was emptied; this is the first destructive step of a write.</returns>
    bool Empty();

    /// <returns>The format's bytes, or null when it could not be taken; only valid between <see cref="Open"/> and <see cref="Close"/>.</returns>
    byte[]? Bytes(uint format);

    /// <summary>
    /// The format's bytes as an <c>ENHMETAFILE</c> record stream, or null when the clipboard holds
    /// none. This is not the same as <see cref="Bytes"/>: the clipboard holds an enhanced metafile
    /// as a <c>HENHMETAFILE</c> handle, not as global memory.
    /// </summary>
    byte[]? MetafileBytes(uint format);

    /// <summary>The clipboard's CF_UNICODETEXT text, or null.</summary>
    string? Text();

    /// <summary>The DROPFILES payload's file paths, or null.</summary>
    string[]? Files();

    /// <summary>When false, the clipboard did not take the data.</summary>
    bool PutBytes(uint format, ReadOnlySpan<byte> bytes);

    /// <summary>The string as CF_UNICODETEXT.</summary>
    bool PutText(string text);

    /// <summary>The files as a CF_HDROP DROPFILES list.</summary>
    bool PutFiles(IReadOnlyList<string> files);

    /// <summary>
    /// An ENHMETAFILE from its record stream, deleting the handle SetEnhMetaFileBits returned when
    /// the clipboard could not take it.
    /// </summary>
    bool PutMetafile(ReadOnlySpan<byte> bytes);
}
