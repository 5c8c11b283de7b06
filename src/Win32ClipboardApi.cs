/*
 * Forwards each IClipboardApi call to ClipboardNative, opening the clipboard on behalf of a
 * message-only window it creates itself. The readers get the data handle with GetClipboardData and
 * copy its contents, so they need the clipboard to be open. The Copy helpers turn a zero handle,
 * returned when the format is absent, into null.
 */
using System;
using System.Collections.Generic;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.Clipboard;

/// <summary>
/// The Win32 clipboard calls, owned by a message-only window of its own.
/// </summary>
internal sealed class Win32ClipboardApi : IClipboardApi
{
    /// <summary>
    /// Zero when the window could not be created; Open passes that zero through unchanged.
    /// </summary>
    private readonly nint owner;

    public Win32ClipboardApi(ILogger logger)
    {
        System.ArgumentNullException.ThrowIfNull(logger);
        owner = ClipboardNative.CreateMessageWindow();
        if (owner == 0)
        {
            logger.LogWarn("[Clipboard] No owner window could be created; the clipboard can be read but not written.");
        }
    }

    public uint Sequence() => ClipboardNative.GetClipboardSequenceNumber();

    public uint Register(string format) => ClipboardNative.RegisterClipboardFormat(format);

    public bool Available(uint format) => ClipboardNative.IsClipboardFormatAvailable(format);

    public int PriorityFormat(ReadOnlySpan<uint> formats) => ClipboardNative.GetPriorityFormat(formats);

    public bool Open() => ClipboardNative.OpenClipboard(owner);

    public bool Close() => ClipboardNative.CloseClipboard();

    public bool Empty() => ClipboardNative.EmptyClipboard();

    /// <summary>
    /// Only valid for formats stored as global memory; enhanced metafiles go through MetafileBytes
    /// instead.
    /// </summary>
    public byte[]? Bytes(uint format) => ClipboardNative.CopyBytes(ClipboardNative.GetClipboardData(format));

    public byte[]? MetafileBytes(uint format) => ClipboardNative.CopyEnhMetafileBytes(ClipboardNative.GetClipboardData(format));

    public string? Text() => ClipboardNative.CopyText(ClipboardNative.GetClipboardData(ClipboardNative.CF_UNICODETEXT));

    public string[]? Files() => ClipboardNative.CopyFiles(ClipboardNative.GetClipboardData(ClipboardNative.CF_HDROP));

    public bool PutBytes(uint format, ReadOnlySpan<byte> bytes) => ClipboardNative.PutBytes(format, bytes);

    public bool PutText(string text) => ClipboardNative.PutText(text);

    public bool PutFiles(IReadOnlyList<string> files) => ClipboardNative.PutFiles(files);

    public bool PutMetafile(ReadOnlySpan<byte> bytes) => ClipboardNative.PutEnhMetafile(bytes);
}
