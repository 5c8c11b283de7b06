using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace QuareFen.Clipboard;

/// <summary>The formats whose bytes depend on their shape, and so cannot simply be written through unchanged.</summary>
internal static class ClipboardBlobs
{
    /// <summary>The size of the fixed DROPFILES header before its packed UTF-16 paths.</summary>
    public const int DropFilesHeaderBytes = 20;

    /// <summary>The byte offset of the Win32 <c>FWIDE</c> field inside DROPFILES.</summary>
    public const int DropFilesWideOffset = 16;

    /// <summary>The bytes that make the clipboard hold <paramref name="text"/> as <c>CF_UNICODETEXT</c>.</summary>
    /// <param name="text">The text to encode; must not be null.</param>
    /// <returns>The UTF-16 code units of <paramref name="text"/>, then a zero terminator.</returns>
    public static byte[] Text(string text)
    {
        System.ArgumentNullException.ThrowIfNull(text);
        // The extra char is left zero by the array allocation and serves as the terminator; "ab"
        // gives 6 bytes, the last two zero.
        byte[] bytes = new byte[(text.Length + 1) * sizeof(char)];
        MemoryMarshal.AsBytes<char>(text).CopyTo(bytes);
        return bytes;
    }

    /// <summary>The bytes that make the clipboard hold <paramref name="files"/> as <c>CF_HDROP</c>.</summary>
    public static byte[] DropFiles(IReadOnlyList<string> files)
    {
        System.ArgumentNullException.ThrowIfNull(files);
        // One null per path plus the closing null of the list; two paths of 3 and 4 chars give 9
        // chars, 20 + 18 = 38 bytes.
        int chars = files.Count + 1;
        foreach (string path in files)
        {
            chars += path.Length;
        }

        // The size is fixed in advance so the writer fills the array exactly; a stream over a
        // fixed array cannot grow.
        byte[] bytes = new byte[DropFilesHeaderBytes + (chars * sizeof(char))];
        using (MemoryStream stream = new(bytes, writable: true))
        using (BinaryWriter writer = new(stream, Encoding.Unicode))
        {
            writer.Write((uint)DropFilesHeaderBytes); // pFiles: the path list begins after this fixed header.
            writer.Write(0);                          // pt.x
            writer.Write(0);                          // pt.y
            writer.Write(0);                          // fNC
            writer.Write(1);                          // fWide: pFiles points at UTF-16 file paths.

            foreach (string path in files)
            {
                // Raw UTF-16 bytes are written, since BinaryWriter.Write(string) would add a
                // length prefix.
                writer.Write(MemoryMarshal.AsBytes(path.AsSpan()));
                writer.Write((ushort)0); // Each path ends in its own null.
            }

            writer.Write((ushort)0);     // The list itself is double-null terminated.
        }

        return bytes;
    }
}
