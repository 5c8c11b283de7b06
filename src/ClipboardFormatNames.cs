using System.Collections.Generic;

namespace QuareFen.Clipboard;

/// <summary>Clipboard format names.</summary>
public static class ClipboardFormatNames
{
    /// <summary>
    /// The image formats the clipboard holds as bytes, in the order an image is looked for. Bitmap,
    /// Palette and MetaFilePict are GDI handles, not bytes, and so are not among them.
    /// </summary>
    public static IReadOnlyList<string> ImageFormats { get; } =
        ["PNG", "DeviceIndependentBitmap", "TaggedImageFileFormat", "EnhancedMetafile"];
}
