using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.Clipboard;

/// <summary>Why a clipboard read did not produce a value.</summary>
public enum ClipboardOutcome
{
    /// <summary>A value was read; <see cref="ClipboardReadResult{T}.Value"/> is set.</summary>
    Ok,

    /// <summary>The format wasn't present; there is nothing to read. The clipboard is fine.</summary>
    Empty,

    /// <summary>
    /// Another process kept the clipboard open for the entire retry window. Callers
    /// should report this as transient rather than as an empty clipboard or a hard failure.
    /// </summary>
    Busy,

    /// <summary>The read ran but produced no value; see the log for what stopped it.</summary>
    Failed,

    /// <summary>The caller cancelled before a value was produced.</summary>
    Cancelled,
}

/// <summary>
/// Gateway between the Win32 clipboard and the app.
/// </summary>
public interface IClipboard
{
    /// <summary>Fires when the clipboard contents change.</summary>
    event EventHandler<ClipboardChangedEventArgs>? ContentChanged;

    /// <summary>What the clipboard is offering right now, without opening it.</summary>
    ClipboardSnapshot Peek();

    /// <summary>
    /// The clipboard image: the first of the known image formats that the clipboard offers as bytes.
    /// </summary>
    /// <returns>
    /// The image bytes and their format, or a result with Outcome = Busy when another process still holds
    /// the clipboard after the retry window.
    /// </returns>
    Task<ClipboardReadResult<ClipboardImageData>> ReadImageAsync(CancellationToken cancellationToken = default);

    /// <summary>Plain text. Returns an unread result with Outcome = Busy when the clipboard is held elsewhere.</summary>
    Task<ClipboardReadResult<string>> ReadTextAsync(CancellationToken cancellationToken = default);

    /// <summary>The copied HTML fragment.</summary>
    Task<ClipboardReadResult<string>> ReadHtmlAsync(CancellationToken cancellationToken = default);

    /// <summary>The copied files.</summary>
    /// <returns>
    /// The file list, a result with Outcome = Empty when the clipboard holds no files,
    /// or a result with Outcome = Busy when the clipboard is held elsewhere.
    /// </returns>
    Task<ClipboardReadResult<IReadOnlyList<string>>> ReadFilesAsync(CancellationToken cancellationToken = default);

    /// <summary>Whether the current clipboard offers <paramref name="format"/>, read without opening anything.</summary>
    bool Contains(string format);

    /// <summary>
    /// Reads one raw format's bytes.
    /// </summary>
    /// <remarks>
    /// <c>CF_ENHMETAFILE</c> comes back as its enhanced-metafile record bytes,
    /// not as a GDI handle.
    /// </remarks>
    Task<ClipboardReadResult<byte[]>> ReadAsync(string format, CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs the read/write primitives in one open/enumerate/close cycle.
    /// </summary>
    /// <remarks>
    /// Retries while another process holds the clipboard: by default 10 attempts, 100 ms apart.
    /// <para>
    /// Do not retain the session or await it after the delegate returns. Gathering
    /// multiple formats together is the only sound way to take an atomic snapshot.
    /// </para>
    /// </remarks>
    Task<ClipboardReadResult<T>> UseAsync<T>(
        Func<IClipboardSession, T> work,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the clipboard with <paramref name="content"/>.
    /// </summary>
    Task<ClipboardOutcome> WriteAsync(ClipboardContent content, CancellationToken cancellationToken = default);

    /// <summary>Empties the clipboard.</summary>
    Task<ClipboardOutcome> ClearAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The <see cref="IClipboard.UseAsync{T}"/> delegate's view of the open clipboard.
/// </summary>
public interface IClipboardSession
{
    /// <summary>
    /// The clipboard sequence number at which this session was opened.
    /// </summary>
    uint Sequence { get; }

    /// <summary>Whether this clipboard offers <paramref name="format"/>.</summary>
    bool Contains(string format);

    /// <summary>
    /// One format's bytes, or null when they could not be read.
    /// </summary>
    /// <remarks>
    /// <c>CF_ENHMETAFILE</c> is read as its enhanced-metafile record stream, not as a GDI handle.
    /// </remarks>
    byte[]? Read(string format);

    /// <summary>The CF_UNICODETEXT text, or null when there is none.</summary>
    string? ReadText();

    /// <summary>Every path in the file drop, or null when no files were offered.</summary>
    IReadOnlyList<string>? ReadFiles();

    /// <summary>
    /// Empties the clipboard, then writes every flavor in <paramref name="content"/>;
    /// false when a write failed, with a log line when that happened after the empty.
    /// </summary>
    bool Write(ClipboardContent content);
}
