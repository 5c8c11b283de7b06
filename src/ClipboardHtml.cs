using System.Text;
using Windows.ApplicationModel.DataTransfer;

namespace QuareFen.Clipboard;

/// <summary>CF_HTML's cross-process envelope.</summary>
internal static class ClipboardHtml
{
    /// <summary>The CF_HTML envelope around <paramref name="html"/>; its header offsets are real.</summary>
    public static byte[] Format(string html)
    {
        // The helper computes the byte offsets in the header, which is why the UTF-8 bytes are
        // what gets stored.
        string payload = HtmlFormatHelper.CreateHtmlFormat(html);
        return Encoding.UTF8.GetBytes(payload);
    }

    /// <summary>The fragment another process wrote, or null when there is none.</summary>
    /// <remarks>
    /// <c>HTML Format</c> is not a string but CF_HTML: a UTF-8 envelope with byte offsets in
    /// its header and a fragment marked by comments. Pasting it whole would land the header
    /// inside someone's document, so the fragment is what comes back.
    /// </remarks>
    public static string? Fragment(byte[]? clipboardHtml)
    {
        string? fragment = null;
        if (clipboardHtml is { Length: > 0 })
        {
            // The envelope is decoded as UTF-8 because its header offsets count UTF-8 bytes.
            string envelope = Encoding.UTF8.GetString(clipboardHtml);
            fragment = HtmlFormatHelper.GetStaticFragment(envelope);
            // A blank fragment reads as null, so an empty envelope and a missing format look the
            // same to callers.
            if (fragment.Length == 0)
            {
                fragment = null;
            }
        }

        return fragment;
    }
}
