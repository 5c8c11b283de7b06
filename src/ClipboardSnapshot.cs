namespace QuareFen.Clipboard;

/// <summary>What the clipboard offers, read without opening it.</summary>
/// <param name="Sequence">The clipboard sequence number.</param>
/// <param name="ImageFormat">The first of <see cref="ClipboardFormatNames.ImageFormats"/> held, or null.</param>
/// <param name="HasText">Whether CF_UNICODETEXT is held.</param>
/// <param name="HasFiles">Whether a CF_HDROP file list is held.</param>
public sealed record ClipboardSnapshot(uint Sequence, string? ImageFormat, bool HasText, bool HasFiles);
