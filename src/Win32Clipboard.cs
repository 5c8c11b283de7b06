/*
 * Implements IClipboard over an IClipboardApi, with a retry loop and a session object in between.
 * Every read, write and clear becomes a delegate passed to UseAsync. UseAsync runs UseOnce on the
 * thread pool until OpenClipboard is granted or the attempts run out. UseOnce opens the clipboard,
 * hands an OpenSession to the delegate, turns its value or exception into a ClipboardReadResult,
 * and always ends the session before closing the clipboard. Format names resolve to ids through a
 * fixed table, then a cache of registered ids, then registration. Change notifications from the
 * injected source are re-raised as ContentChanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.Clipboard;

/// <summary>
/// The Win32 clipboard. Every read and write is one open/enumerate/close cycle inside
/// <see cref="UseAsync{T}"/>; it never holds the clipboard across an await.
/// </summary>
internal sealed class Win32Clipboard : IClipboard
{
    /// <summary>Written so that clipboard monitors leave this content out of their history.</summary>
    private const string ExcludeFromHistoryFormat = "ExcludeClipboardContentFromMonitorProcessing";

    /// <summary>
    /// Predefined ids are looked up before any registration, so these names never reach Register.
    /// The comparer is ordinal, so "text" is not "Text" and would be registered as a format of its
    /// own.
    /// </summary>
    private static readonly Dictionary<string, uint> StandardFormats = new(StringComparer.Ordinal)
    {
        ["Text"] = 1,
        ["Bitmap"] = ClipboardNative.CF_BITMAP,
        ["MetaFilePict"] = ClipboardNative.CF_METAFILEPICT,
        ["TaggedImageFileFormat"] = 6,
        ["OEMText"] = 7,
        ["DeviceIndependentBitmap"] = ClipboardNative.CF_DIB,
        ["Palette"] = ClipboardNative.CF_PALETTE,
        ["UnicodeText"] = ClipboardNative.CF_UNICODETEXT,
        ["EnhancedMetafile"] = ClipboardNative.CF_ENHMETAFILE,
        ["FileDrop"] = ClipboardNative.CF_HDROP,
    };

    /// <summary>Formats the clipboard holds as GDI <em>handles</em>, not bytes.</summary>
    private static readonly Dictionary<uint, string> HandleFormats = new()
    {
        [ClipboardNative.CF_BITMAP] = "DeviceIndependentBitmap",
        [ClipboardNative.CF_PALETTE] = "DeviceIndependentBitmap",
        [ClipboardNative.CF_METAFILEPICT] = "EnhancedMetafile",
    };

    /// <summary>
    /// Concurrent because FormatId runs on the caller's thread for Peek and Contains, and on
    /// thread-pool threads inside UseOnce. Only nonzero ids are stored, so a failed registration is
    /// tried again on the next lookup.
    /// </summary>
    private readonly ConcurrentDictionary<string, uint> registeredFormats =
        new(StringComparer.Ordinal);

    private readonly ILogger logger;

    private readonly IClipboardApi api;

    /// <summary>
    /// Always at least 1 after the constructor, so UseAsync makes at least one attempt.
    /// </summary>
    private readonly int attempts;

    /// <summary>
    /// Never negative after the constructor; Task.Delay would treat -1 as an endless wait.
    /// </summary>
    private readonly int delayMs;

    /// <param name="logger">Never null: every refusal and every lost clipboard says why it was refused.</param>
    [OverloadResolutionPriority(1)]
    public Win32Clipboard(ILogger logger)
        : this(
            logger,
            new Win32ClipboardApi(logger),
            new WinRtClipboardChanges(logger),
            DefaultAttempts,
            DefaultDelayMs)
    {
    }

    /// <summary>
    /// Takes the Win32 calls and the change source as parameters, so both can be replaced; the
    /// public constructor passes the real ones.
    /// </summary>
    internal Win32Clipboard(
        ILogger logger,
        IClipboardApi api,
        IClipboardChangeSource changes,
        int attempts = DefaultAttempts,
        int delayMs = DefaultDelayMs)
    {
        System.ArgumentNullException.ThrowIfNull(logger);
        System.ArgumentNullException.ThrowIfNull(api);
        System.ArgumentNullException.ThrowIfNull(changes);

        this.logger = logger;
        this.api = api;
        // An attempts value of 0 or less becomes 1, and a negative delay becomes 0.
        this.attempts = Math.Max(attempts, 1);
        this.delayMs = Math.Max(delayMs, 0);
        // Every event from the source is relayed through OnClipboardChanged.
        changes.Changed += OnClipboardChanged;
    }

    /// <summary>The id no format has.</summary>
    private const uint NoFormat = 0;

    /// <summary>
    /// With the default delay this means at most 9 waits of 100 ms between attempts, about 900 ms
    /// of waiting in all.
    /// </summary>
    private const int DefaultAttempts = 10;

    private const int DefaultDelayMs = 100;

    public event EventHandler<ClipboardChangedEventArgs>? ContentChanged;

    /// <summary>
    /// Nothing here opens the clipboard. The sequence, the image format and the text and file
    /// checks are separate calls, so a change between them is not noticed.
    /// </summary>
    public ClipboardSnapshot Peek() =>
        new(api.Sequence(), AvailableImageFormat(), api.Available(ClipboardNative.CF_UNICODETEXT), api.Available(ClipboardNative.CF_HDROP));

    /// <summary>
    /// An unknown name is registered as a side effect. An id of 0 returns false without asking the
    /// clipboard.
    /// </summary>
    public bool Contains(string format)
    {
        System.ArgumentNullException.ThrowIfNull(format);
        uint id = FormatId(format);
        return id != NoFormat && api.Available(id);
    }

    public Task<ClipboardReadResult<ClipboardImageData>> ReadImageAsync(CancellationToken cancellationToken = default) =>
        UseAsync(session => ReadImage(session), cancellationToken);

    public Task<ClipboardReadResult<string>> ReadTextAsync(CancellationToken cancellationToken = default) =>
        UseAsync(session => session.ReadText(), cancellationToken);

    /// <summary>
    /// Reads the registered "HTML Format" bytes and returns only the fragment from the CF_HTML
    /// envelope.
    /// </summary>
    public Task<ClipboardReadResult<string>> ReadHtmlAsync(CancellationToken cancellationToken = default) =>
        UseAsync(session => ClipboardHtml.Fragment(session.Read("HTML Format")), cancellationToken);

    public Task<ClipboardReadResult<IReadOnlyList<string>>> ReadFilesAsync(CancellationToken cancellationToken = default) =>
        UseAsync(session => session.ReadFiles(), cancellationToken);

    public Task<ClipboardReadResult<byte[]>> ReadAsync(string format, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(format);
        return UseAsync(session => session.Read(format), cancellationToken);
    }

    /// <summary>
    /// The session's bool is widened to bool? so that a result read with no value, whose Value is
    /// null, is told apart from a refused write.
    /// </summary>
    public async Task<ClipboardOutcome> WriteAsync(ClipboardContent content, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(content);
        ClipboardReadResult<bool?> result = await UseAsync<bool?>(session => session.Write(content), cancellationToken)
            .ConfigureAwait(true);
        // A refused write comes back as Ok with Value false and is reported as Failed; Busy,
        // Cancelled and Failed pass through unchanged.
        return result.Outcome == ClipboardOutcome.Ok && result.Value != true
            ? ClipboardOutcome.Failed
            : result.Outcome;
    }

    /// <summary>
    /// Goes through the write path, so Empty always runs, and only the flavors a new
    /// ClipboardContent sets are put after it.
    /// </summary>
    public Task<ClipboardOutcome> ClearAsync(CancellationToken cancellationToken = default) =>
        WriteAsync(new ClipboardContent(), cancellationToken);

    /// <summary>
    /// Runs <paramref name="work"/> on a worker thread between <c>OpenClipboard</c> and
    /// <c>CloseClipboard</c>, retrying while another process holds it.
    /// </summary>
    /// <remarks>
    /// Each attempt runs on a thread-pool thread, whatever called in, and the session never
    /// crosses an <c>await</c>.
    /// </remarks>
    public async Task<ClipboardReadResult<T>> UseAsync<T>(
        Func<IClipboardSession, T> work,
        CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(work);

        // This is what is returned when every attempt finds the clipboard held by another process.
        ClipboardReadResult<T> result = ClipboardReadResult<T>.Unread(ClipboardOutcome.Busy, 0);
        try
        {
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                // The token only stops an attempt that has not started; a running UseOnce
                // finishes. Cancellation surfaces as an OperationCanceledException, which the
                // catch turns into Cancelled.
                ClipboardReadResult<T>? tried = await Task.Run(() => UseOnce(work), cancellationToken)
                    .ConfigureAwait(true);
                // Null means Open failed. A Failed result is not null, so a delegate that throws
                // is not retried.
                if (tried is not null)
                {
                    result = tried;
                    break;
                }

                // No wait follows the last attempt.
                if (attempt < attempts)
                {
                    await Task.Delay(delayMs, cancellationToken).ConfigureAwait(true);
                }
            }
        }
        catch (OperationCanceledException)
        {
            result = ClipboardReadResult<T>.Unread(ClipboardOutcome.Cancelled, 0);
        }

        // Only the busy case is logged here; cancellation is not.
        if (result.Outcome == ClipboardOutcome.Busy)
        {
            logger.LogWarn("[Clipboard] Gave up: another process held the clipboard open.");
        }

        return result;
    }

    /// <returns>The work's result, or null when the clipboard was busy and should be tried again.</returns>
    private ClipboardReadResult<T>? UseOnce<T>(Func<IClipboardSession, T> work)
    {
        ClipboardReadResult<T>? result = null;
        if (api.Open())
        {
            // The sequence number is read after Open succeeds, so it describes the clipboard this
            // session sees.
            var session = new OpenSession(this, api.Sequence());
            try
            {
                T value = work(session);
                // A null value becomes Nothing rather than Read, so callers can tell that the
                // format yielded nothing.
                result = value is null
                    ? ClipboardReadResult<T>.Nothing(session.Sequence)
                    : ClipboardReadResult<T>.Read(value, session.Sequence);
            }
            catch (Exception error)
            {
                logger.LogWarn("[Clipboard] The work failed while the clipboard was open.", error);
                result = ClipboardReadResult<T>.Unread(ClipboardOutcome.Failed, session.Sequence);
            }
            finally
            {
                // The session is marked closed before the clipboard is, so a session kept past the
                // delegate throws on its next use. A failed close is only logged, and the result
                // stands.
                session.Close();
                if (!api.Close())
                {
                    logger.LogWarn("[Clipboard] The clipboard could not be closed again.");
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Tries the image names in order and keeps the first that yields bytes. Absent formats and
    /// GDI-handle formats read as null, so the search moves on to the next name.
    /// </summary>
    private static ClipboardImageData? ReadImage(IClipboardSession session)
    {
        ClipboardImageData? image = null;
        foreach (string format in ClipboardFormatNames.ImageFormats)
        {
            byte[]? bytes = session.Read(format);
            if (bytes is not null)
            {
                image = new ClipboardImageData(format, bytes);
                break;
            }
        }

        return image;
    }

    /// <summary>
    /// Asks the clipboard once for the highest-priority image format it holds, then maps the
    /// returned id back to its name.
    /// </summary>
    private string? AvailableImageFormat()
    {
        Span<uint> ids = stackalloc uint[ClipboardFormatNames.ImageFormats.Count];
        for (int i = 0; i < ids.Length; i++)
        {
            ids[i] = FormatId(ClipboardFormatNames.ImageFormats[i]);
        }

        string? image = null;
        int held = api.PriorityFormat(ids);
        for (int i = 0; i < ids.Length; i++)
        {
            // The held value can be 0 for an empty clipboard and -1 for none; -1 never equals a
            // uint id. An id of 0 comes from a failed registration and is skipped, so an empty
            // clipboard cannot match it.
            if (ids[i] != NoFormat && held == ids[i])
            {
                image = ClipboardFormatNames.ImageFormats[i];
                break;
            }
        }

        return image;
    }

    /// <summary>
    /// Lookup order is the predefined table, then the cache, then Register. A result of 0 is
    /// returned without caching, and callers treat it as no format.
    /// </summary>
    private uint FormatId(string format)
    {
        if (!StandardFormats.TryGetValue(format, out uint id) && !registeredFormats.TryGetValue(format, out id))
        {
            id = api.Register(format);
            if (id != NoFormat)
            {
                registeredFormats[format] = id;
            }
        }

        return id;
    }

    private void OnClipboardChanged(object? sender, EventArgs args)
    {
        // The sequence is read when the event is handled, so it reflects the clipboard at that
        // moment.
        ContentChanged?.Invoke(this, new ClipboardChangedEventArgs(api.Sequence()));
    }

    /// <summary>The open clipboard, handed to <see cref="UseAsync{T}"/>'s work; only valid inside that call.</summary>
    private sealed class OpenSession : IClipboardSession
    {
        private readonly Win32Clipboard clipboard;

        /// <summary>
        /// Cleared by Close in UseOnce's finally. EnsureOpen checks it, directly or through
        /// Resolve, in every public member.
        /// </summary>
        private bool open = true;

        public OpenSession(Win32Clipboard clipboard, uint sequence)
        {
            this.clipboard = clipboard;
            Sequence = sequence;
        }

        public uint Sequence { get; }

        public bool Contains(string format) => clipboard.api.Available(Resolve(format));

        /// <summary>
        /// Enhanced metafiles are copied from their handle as record bytes. Bitmap, palette and
        /// metafile-picture ids are refused with a warning naming the format to read instead. Every
        /// other id is copied from global memory.
        /// </summary>
        public byte[]? Read(string format)
        {
            uint id = Resolve(format);
            if (id == ClipboardNative.CF_ENHMETAFILE)
            {
                return clipboard.api.MetafileBytes(id);
            }

            if (Win32Clipboard.HandleFormats.TryGetValue(id, out string? alternative))
            {
                clipboard.logger.LogWarn($"[Clipboard] {format} is a GDI handle rather than bytes and cannot be read as bytes; read {alternative} instead.");
                return null;
            }

            return clipboard.api.Bytes(id);
        }

        public string? ReadText()
        {
            EnsureOpen();
            return clipboard.api.Text();
        }

        public IReadOnlyList<string>? ReadFiles()
        {
            EnsureOpen();
            string[]? files = clipboard.api.Files();
            // An empty file list is reported as null, the same as no file drop.
            return files is { Length: > 0 } ? files : null;
        }

        public bool Write(ClipboardContent content)
        {
            System.ArgumentNullException.ThrowIfNull(content);
            EnsureOpen();

            // EmptyClipboard is the only change that destroys what is there,
            // so say whether anything followed it.
            bool emptied = clipboard.api.Empty();
            // When Empty fails nothing is put. No warning is logged then, since emptied is false
            // and the clipboard was not changed.
            bool placed = emptied;

            // Flavors are put in a fixed order: text, image, HTML, files, raw formats, then the
            // history marker. Each step runs only if every earlier one succeeded.
            if (placed && content.Text is not null)
            {
                placed = clipboard.api.PutText(content.Text);
            }

            if (placed && content.Image is { } image)
            {
                placed = Put(image.Format, image.Bytes.Span);
            }

            if (placed && content.Html is not null)
            {
                placed = clipboard.api.PutBytes(Resolve("HTML Format"), ClipboardHtml.Format(content.Html));
            }

            if (placed && content.Files is { Count: > 0 } files)
            {
                placed = clipboard.api.PutFiles(files);
            }

            if (placed && content.Formats is { Count: > 0 } formats)
            {
                placed = WriteFormats(formats);
            }

            if (placed && content.ExcludeFromHistory)
            {
                // Writes the marker format with four zero bytes.
                placed = clipboard.api.PutBytes(Resolve(ExcludeFromHistoryFormat), [0, 0, 0, 0]);
            }

            if (!placed && emptied)
            {
                clipboard.logger.LogWarn("[Clipboard] A write was refused after the clipboard had been emptied; it now holds only the formats taken before that.");
            }

            return placed;
        }

        public void Close() => open = false;

        /// <summary>
        /// Stops at the first refused entry and reports false. The caller only calls it when the
        /// dictionary has entries.
        /// </summary>
        private bool WriteFormats(IReadOnlyDictionary<string, ReadOnlyMemory<byte>> formats)
        {
            bool placed = true;
            foreach (KeyValuePair<string, ReadOnlyMemory<byte>> entry in formats)
            {
                placed = Put(entry.Key, entry.Value.Span);
                if (!placed)
                {
                    break;
                }
            }

            return placed;
        }

        /// <summary>
        /// Uses the same dispatch as Read. Enhanced-metafile bytes are rebuilt into a metafile
        /// handle, and GDI-handle formats are refused with a warning.
        /// </summary>
        private bool Put(string format, ReadOnlySpan<byte> bytes)
        {
            uint id = Resolve(format);
            if (id == ClipboardNative.CF_ENHMETAFILE)
            {
                return clipboard.api.PutMetafile(bytes);
            }

            if (Win32Clipboard.HandleFormats.TryGetValue(id, out string? alternative))
            {
                clipboard.logger.LogWarn($"[Clipboard] {format} carries a GDI handle rather than bytes and cannot be written as bytes; write {alternative} instead.");
                return false;
            }

            return clipboard.api.PutBytes(id, bytes);
        }

        /// <summary>
        /// Checks for null and for an open session before resolving, and may register a new format.
        /// </summary>
        private uint Resolve(string format)
        {
            System.ArgumentNullException.ThrowIfNull(format);
            EnsureOpen();
            return clipboard.FormatId(format);
        }

        private void EnsureOpen()
        {
            if (!open)
            {
                throw new InvalidOperationException("The clipboard session has ended; it is valid only inside the work it was handed to.");
            }
        }
    }
}
