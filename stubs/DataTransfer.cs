// Stand-in for Windows: the WinRT clipboard members (Windows.ApplicationModel.DataTransfer, from the
// Windows SDK projection on Windows) that ClipboardHtml and WinRtClipboardChanges call.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Windows.ApplicationModel.DataTransfer;

/// <summary>The WinRT clipboard's change notification.</summary>
internal static class Clipboard
{
    /// <summary>Raised after the content changed; the stand-in raises it as the changing open closes.</summary>
    public static event EventHandler<object>? ContentChanged;

    /// <summary>Called by <see cref="Win32.PInvoke.CloseClipboard"/> when the open changed the content.</summary>
    internal static void RaiseContentChanged() => ContentChanged?.Invoke(null, EventArgs.Empty);
}

/// <summary>Builds and reads the CF_HTML envelope.</summary>
internal static class HtmlFormatHelper
{
    /// <summary>The header; every offset counts UTF-8 bytes from the start of the envelope.</summary>
    private const string Header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";

    private const string Before = "<html><body><!--StartFragment-->";

    private const string After = "<!--EndFragment--></body></html>";

    public static string CreateHtmlFormat(string htmlFragment)
    {
        // The header is ASCII and its offsets are padded to one width, so its length is fixed.
        int startHtml = string.Format(CultureInfo.InvariantCulture, Header, 0, 0, 0, 0).Length;
        int startFragment = startHtml + Before.Length;
        int endFragment = startFragment + Encoding.UTF8.GetByteCount(htmlFragment);
        int endHtml = endFragment + After.Length;
        return string.Format(CultureInfo.InvariantCulture, Header, startHtml, endHtml, startFragment, endFragment)
            + Before + htmlFragment + After;
    }

    /// <returns>The text between the StartFragment and EndFragment offsets, or "" when there is none.</returns>
    public static string GetStaticFragment(string htmlFormat)
    {
        string fragment = "";
        byte[] bytes = Encoding.UTF8.GetBytes(htmlFormat);
        if (Offset(htmlFormat, "StartFragment") is int start && Offset(htmlFormat, "EndFragment") is int end
            && start <= end && end <= bytes.Length)
        {
            fragment = Encoding.UTF8.GetString(bytes, start, end - start);
        }

        return fragment;
    }

    private static int? Offset(string htmlFormat, string name)
    {
        Match match = Regex.Match(htmlFormat, $"^{name}:(\\d+)\r?$", RegexOptions.Multiline);
        return match.Success && int.TryParse(match.Groups[1].ValueSpan, CultureInfo.InvariantCulture, out int offset)
            ? offset
            : null;
    }
}
