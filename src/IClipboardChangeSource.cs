using System;

namespace QuareFen.Clipboard;

/// <summary>
/// Whatever fires when the system clipboard's contents change; <see cref="WinRtClipboardChanges"/> is one.
/// </summary>
internal interface IClipboardChangeSource
{
    /// <summary>
    /// Raised without arguments; listeners read the sequence number themselves.
    /// </summary>
    event EventHandler Changed;
}
