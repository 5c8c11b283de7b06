using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.System.DataExchange;
using Windows.Win32.System.Memory;
using Windows.Win32.UI.WindowsAndMessaging;

namespace QuareFen.Clipboard;

/// <summary>
/// The generated Win32 boundary (Microsoft.Windows.CsWin32) behind <see cref="Win32Clipboard"/>.
/// </summary>
internal static class ClipboardNative
{
    /// <summary>HWND_MESSAGE: the parent that makes a window message-only.</summary>
    private static readonly HWND HwndMessage = new(-3);

    // <winuser.h> clipboard format ids.
    public const uint CF_BITMAP = 2;
    public const uint CF_METAFILEPICT = 3;
    public const uint CF_DIB = 8;
    public const uint CF_PALETTE = 9;
    public const uint CF_UNICODETEXT = 13;
    public const uint CF_ENHMETAFILE = 14;
    public const uint CF_HDROP = 15;

    public static uint RegisterClipboardFormat(string format)
    {
        unsafe
        {
#pragma warning disable RS0030
            // The name is pinned only for the call; the returned id is what outlives it.
            fixed (char* name = format)
            {
                return PInvoke.RegisterClipboardFormat(new(name));
            }
#pragma warning restore RS0030
        }
    }

    public static uint GetClipboardSequenceNumber() => PInvoke.GetClipboardSequenceNumber();

    public static bool IsClipboardFormatAvailable(uint format) => PInvoke.IsClipboardFormatAvailable(format);

    public static bool OpenClipboard(nint owner) => PInvoke.OpenClipboard(new(owner));

    public static bool CloseClipboard() => PInvoke.CloseClipboard();

    public static bool EmptyClipboard() => PInvoke.EmptyClipboard();

    public static nint GetClipboardData(uint format) => (nint)PInvoke.GetClipboardData(format);

    public static nint CreateMessageWindow()
    {
        unsafe
        {
#pragma warning disable RS0030
            // A message-only "STATIC" window gives the clipboard an owner without showing
            // anything.
            return (nint)PInvoke.CreateWindowEx(
                WINDOW_EX_STYLE.WS_EX_LEFT, "STATIC", null,
                WINDOW_STYLE.WS_OVERLAPPED,
                0, 0, 0, 0,
                HwndMessage, null, null, null);
#pragma warning restore RS0030
        }
    }

    /// <returns>The first format in <paramref name="formats"/> the clipboard holds, 0 when the clipboard is empty, or -1 when it holds none of them.</returns>
    public static int GetPriorityFormat(ReadOnlySpan<uint> formats)
    {
        unsafe
        {
            // An empty span pins a null reference; the length passed alongside is then zero.
            fixed (uint* ptr = &formats.GetPinnableReference())
            {
                return PInvoke.GetPriorityClipboardFormat(ptr, formats.Length);
            }
        }
    }

    public static byte[]? CopyBytes(nint handle)
    {
        byte[]? data = null;
        if (handle != 0)
        {
            HGLOBAL global = new(handle);
            // The lock is balanced by the finally below.
            unsafe
            {
                void* ptr = PInvoke.GlobalLock(global);
                if (ptr != null)
                {
                    try
                    {
                        // GlobalSize may round up, so the copy can carry trailing bytes past the
                        // data the writer meant.
                        nuint size = PInvoke.GlobalSize(global);
                        // A span cannot describe more than int.MaxValue bytes; a larger handle reads as null.
                        if (size <= int.MaxValue)
                        {
                            data = new ReadOnlySpan<byte>(ptr, (int)size).ToArray();
                        }
                    }
                    finally
                    {
                        PInvoke.GlobalUnlock(global);
                    }
                }
            }
        }

        return data;
    }

    public static string? CopyText(nint handle)
    {
        string? text = null;
        if (handle != 0)
        {
            HGLOBAL global = new(handle);
            unsafe
            {
                char* ptr = (char*)PInvoke.GlobalLock(global);
                if (ptr != null)
                {
                    try
                    {
                        nuint chars = PInvoke.GlobalSize(global) / sizeof(char);
                        // The length is clamped to int.MaxValue and the text stops at the first
                        // null, so padding after the terminator is dropped.
                        ReadOnlySpan<char> span = new(ptr, chars > int.MaxValue ? int.MaxValue : (int)chars);
                        int nul = span.IndexOf('\0');
                        text = new(nul < 0 ? span : span[..nul]);
                    }
                    finally
                    {
                        PInvoke.GlobalUnlock(global);
                    }
                }
            }
        }

        return text;
    }

    /// <returns>The paths of a <c>DROPFILES</c> block, in order, or null when there is none.</returns>
    /// <remarks>The reverse of <see cref="ClipboardBlobs.DropFiles"/>, which always writes UTF-16 paths.</remarks>
    public static string[]? CopyFiles(nint handle)
    {
        string[]? files = null;
        byte[]? bytes = CopyBytes(handle);
        if (bytes is { Length: >= ClipboardBlobs.DropFilesHeaderBytes })
        {
            // pFiles, the first field, is where the path list begins.
            uint start = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
            if (start <= bytes.Length)
            {
                // Without fWide the paths are single-byte characters.
                bool wide = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(ClipboardBlobs.DropFilesWideOffset)) != 0;
                string list = (wide ? Encoding.Unicode : Encoding.Latin1).GetString(bytes, (int)start, bytes.Length - (int)start);
                // Each path ends in a null and the list ends at the first empty path.
                files = [.. list.Split('\0').TakeWhile(path => path.Length > 0)];
            }
        }

        return files;
    }

    public static unsafe bool PutBytes(uint format, ReadOnlySpan<byte> bytes)
    {
        bool placed = false;
        HGLOBAL global = Allocate(bytes);
        if (!global.IsNull)
        {
            // Once SetClipboardData succeeds the system owns the handle — freeing it again would be a double free.
            placed = (nint)PInvoke.SetClipboardData(format, (HANDLE)global.Value) != 0;
            if (!placed)
            {
                PInvoke.GlobalFree(global);
            }
        }

        return placed;
    }

    public static bool PutText(string text)
    {
        return PutBytes(CF_UNICODETEXT, ClipboardBlobs.Text(text));
    }

    public static bool PutFiles(IReadOnlyList<string> files)
    {
        return PutBytes(CF_HDROP, ClipboardBlobs.DropFiles(files));
    }

    /// <remarks>
    /// The <c>CF_ENHMETAFILE</c> handle is a live <c>HENHMETAFILE</c>, not global memory;
    /// its record bytes come from <c>GetEnhMetaFileBits</c>.
    /// </remarks>
    public static unsafe byte[]? CopyEnhMetafileBytes(nint handle)
    {
        byte[]? data = null;
        if (handle != 0)
        {
            HENHMETAFILE metafile = new(handle);
            // The first call with no buffer asks only for the size; zero means there is nothing to
            // copy.
            uint size = PInvoke.GetEnhMetaFileBits(metafile, 0, null);
            if (size != 0)
            {
                byte[] bytes = new byte[(int)size];
                fixed (byte* ptr = bytes)
                {
                    // Only a second call that reports success hands the buffer back; otherwise the
                    // result stays null.
                    if (PInvoke.GetEnhMetaFileBits(metafile, size, ptr) != 0)
                    {
                        data = bytes;
                    }
                }
            }
        }

        return data;
    }

    /// <remarks>
    /// Only a handle the clipboard accepted is owned by it; otherwise the metafile is deleted here.
    /// </remarks>
    public static unsafe bool PutEnhMetafile(ReadOnlySpan<byte> bytes)
    {
        bool placed = false;
        // Pinning an empty span yields a null pointer with length zero.
        fixed (byte* ptr = &bytes.GetPinnableReference())
        {
            HENHMETAFILE metafile = PInvoke.SetEnhMetaFileBits((uint)bytes.Length, ptr);
            if (!metafile.IsNull)
            {
                placed = (nint)PInvoke.SetClipboardData(CF_ENHMETAFILE, (HANDLE)metafile.Value) != 0;
                if (!placed)
                {
                    PInvoke.DeleteEnhMetaFile(metafile);
                }
            }
        }

        return placed;
    }

    /// <remarks>
    /// An empty payload still gets a one-byte allocation.
    /// </remarks>
    private static unsafe HGLOBAL Allocate(ReadOnlySpan<byte> bytes)
    {
        // GlobalAlloc is asked for at least one byte because a zero-byte request would not give
        // usable memory here.
        HGLOBAL global = PInvoke.GlobalAlloc(GLOBAL_ALLOC_FLAGS.GMEM_MOVEABLE, (nuint)Math.Max(bytes.Length, 1));
        if (!global.IsNull)
        {
            void* ptr = PInvoke.GlobalLock(global);
            if (ptr != null)
            {
                try
                {
                    // Only the payload's length is copied, so a one-byte allocation for an empty
                    // payload stays uninitialised.
                    bytes.CopyTo(new Span<byte>(ptr, bytes.Length));
                }
                finally
                {
                    PInvoke.GlobalUnlock(global);
                }
            }
            else
            {
                // Pure cleanup for a handle that never became clipboard data.
                PInvoke.GlobalFree(global);
                global = HGLOBAL.Null;
            }
        }

        return global;
    }
}
