using System;
using System.Collections.Generic;
using QuareFen.Clipboard;
using QuareFen.Core.Contracts.Interfaces;

// The caller's part: a logger, the clipboard, one write and the reads that follow it.
IClipboard clipboard = new Win32Clipboard(new ConsoleLogger());
clipboard.ContentChanged += (_, args) => Console.WriteLine($"changed: sequence {args.Sequence}");

ClipboardOutcome written = await clipboard.WriteAsync(new ClipboardContent
{
    Text = "Hello, clipboard",
    Html = "<b>Hello</b>, clipboard",
    Files = ["/tmp/first.txt", "/tmp/second.txt"],
});
Console.WriteLine($"write: {written}");
Console.WriteLine($"peek: {clipboard.Peek()}");

ClipboardReadResult<string> text = await clipboard.ReadTextAsync();
Console.WriteLine($"text: {text.Outcome} {text.Value}");
ClipboardReadResult<string> html = await clipboard.ReadHtmlAsync();
Console.WriteLine($"html: {html.Outcome} {html.Value}");
ClipboardReadResult<IReadOnlyList<string>> files = await clipboard.ReadFilesAsync();
Console.WriteLine($"files: {files.Outcome} {string.Join(", ", files.Value ?? [])}");

/// <summary>The app's logger, on the console.</summary>
internal sealed class ConsoleLogger : ILogger
{
    public void LogWarn(string message, Exception? error = null) => Console.WriteLine($"warn: {message} {error}");
}
