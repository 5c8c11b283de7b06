using System;

namespace QuareFen.Clipboard;

/// <summary>An image's bytes in one clipboard format.</summary>
/// <param name="Format">The clipboard format name, one of <see cref="ClipboardFormatNames.ImageFormats"/>.</param>
/// <param name="Bytes">The bytes as the clipboard holds them in that format.</param>
public sealed record ClipboardImageData(string Format, ReadOnlyMemory<byte> Bytes);
