using System;
using System.Threading;
using QuareFen.Core.Contracts.Interfaces;
using Windows.ApplicationModel.DataTransfer;

namespace QuareFen.Clipboard;

/// <summary>Raises <see cref="Changed"/> on the synchronization context it was created on, when there is one.</summary>
internal sealed class WinRtClipboardChanges : IClipboardChangeSource
{
    private readonly ILogger logger;

    /// <summary>
    /// The context is captured at construction, so build this on the UI thread to get events raised
    /// there.
    /// </summary>
    private readonly SynchronizationContext? uiContext = SynchronizationContext.Current;

    private void OnClipboardContentChanged(object? sender, object? args)
    {
        // Already on the captured context, or none was captured: report directly without posting.
        if (uiContext is null || ReferenceEquals(uiContext, SynchronizationContext.Current))
        {
            Report();
            return;
        }

        // Post, never Send: the subscriber must not be able to stall the clipboard's own stream.
        uiContext.Post(static state => ((WinRtClipboardChanges)state!).Report(), this);
    }

    public WinRtClipboardChanges(ILogger logger)
    {
        System.ArgumentNullException.ThrowIfNull(logger);
        this.logger = logger;

        try
        {
            // A failed subscription is only logged; the clipboard still works, it just raises no
            // change events.
            Windows.ApplicationModel.DataTransfer.Clipboard.ContentChanged += OnClipboardContentChanged;
        }
        catch (Exception error)
        {
            logger.LogWarn("[Clipboard] The change notification could not be subscribed.", error);
        }
    }

    public event EventHandler? Changed;

    private void Report()
    {
        try
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception error)
        {
            // A subscriber's fault is logged, not passed back to the notification source.
            logger.LogWarn("[Clipboard] A change subscriber threw.", error);
        }
    }
}
