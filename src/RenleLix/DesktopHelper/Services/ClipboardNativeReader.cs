/*
 * Copies every format on the Windows clipboard into a snapshot and ranks the entries that look
 * like rich office content. ReadClipboard opens the clipboard with retries and, for each
 * enumerated format, resolves a name, copies bytes only for text-like formats, decodes a short
 * preview and flags candidates from the name and preview. It closes the clipboard in a finally
 * block. FindBestOfficeCandidate then scores that snapshot without touching the clipboard again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace RenleLix.DesktopHelper.Services;

public sealed class ClipboardNativeReader
{
    /// <summary>
    /// Predefined clipboard IDs have no registered name, so they are named from this table before
    /// GetClipboardFormatName is asked.
    /// </summary>
    private static readonly IReadOnlyDictionary<uint, string> StandardFormats = new Dictionary<uint, string>
    {
        [1] = "CF_TEXT",
        [2] = "CF_BITMAP",
        [3] = "CF_METAFILEPICT",
        [4] = "CF_SYLK",
        [5] = "CF_DIF",
        [6] = "CF_TIFF",
        [7] = "CF_OEMTEXT",
        [8] = "CF_DIB",
        [9] = "CF_PALETTE",
        [10] = "CF_PENDATA",
        [11] = "CF_RIFF",
        [12] = "CF_WAVE",
        [13] = "CF_UNICODETEXT",
        [14] = "CF_ENHMETAFILE",
        [15] = "CF_HDROP",
        [16] = "CF_LOCALE",
        [17] = "CF_DIBV5",
    };

    /// <summary>
    /// IDs in this set are never read: ReadClipboardBytes returns null before calling
    /// GetClipboardData, so their entries get Size 0.
    /// </summary>
    private static readonly IReadOnlySet<uint> NonGlobalMemoryFormats = new HashSet<uint>
    {
        2,
        3,
        9,
        10,
        14,
    };

    public ClipboardSnapshot ReadClipboard(bool includeData)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new PlatformNotSupportedException("El helper de RenleLix para portapapeles nativo solo funciona en Windows.");
        }

        // OpenClipboard fails while another window holds the clipboard, so five attempts are made
        // with 80 ms pauses, about 320 ms of waiting in all, before throwing.
        const int retries = 5;
        for (var attempt = 0; attempt < retries; attempt++)
        {
            if (NativeMethods.OpenClipboard(IntPtr.Zero))
            {
                break;
            }

            if (attempt == retries - 1)
            {
                throw new InvalidOperationException("No se pudo abrir el portapapeles de Windows.");
            }

            Thread.Sleep(80);
        }

        try
        {
            var formats = new List<ClipboardFormatEntry>();
            uint current = 0;

            // Passing 0 starts the enumeration, and each later call takes the previous ID. A
            // result of 0 ends the loop, and the loop only works while the clipboard is open.
            while ((current = NativeMethods.EnumClipboardFormats(current)) != 0)
            {
                var name = ResolveFormatName(current);
                // Formats whose bytes are not read get Size 0 and no preview.
                // FindBestOfficeCandidate therefore drops them even when the name alone marks them
                // as candidates, as with CF_ENHMETAFILE or CF_DIB.
                var bytes = ShouldReadClipboardBytes(current, name) ? ReadClipboardBytes(current) : null;
                var preview = BuildTextPreview(name, bytes);

                formats.Add(new ClipboardFormatEntry(
                    current,
                    name,
                    bytes?.Length ?? 0,
                    IsOfficeCandidate(name, preview),
                    preview,
                    includeData && bytes is { Length: > 0 } ? Convert.ToBase64String(bytes) : null));
            }

            return new ClipboardSnapshot(DateTimeOffset.UtcNow, formats);
        }
        finally
        {
            // This runs even when reading throws, for example on the checked cast in
            // ReadClipboardBytes, so the clipboard is released on every path.
            NativeMethods.CloseClipboard();
        }
    }

    /// <summary>
    /// Only candidates with read bytes qualify. OrderByDescending is stable, so equal scores keep
    /// enumeration order, and the method returns null when nothing qualifies.
    /// </summary>
    public ClipboardFormatEntry? FindBestOfficeCandidate(ClipboardSnapshot snapshot)
    {
        return snapshot.Formats
            .Where(entry => entry.IsOfficeCandidate && entry.Size > 0)
            .OrderByDescending(entry => ScoreCandidate(entry))
            .FirstOrDefault();
    }

    /// <summary>
    /// The checks add up independently: a preview containing pkg:package earns both the 100 and the
    /// 20, and size adds one point per whole KiB, up to 30. For example, an entry named "XML
    /// Spreadsheet" of 8192 bytes whose preview has xmlns:o= scores 50 + 20 + 8 = 78.
    /// </summary>
    private static int ScoreCandidate(ClipboardFormatEntry entry)
    {
        var score = 0;
        var name = entry.Name.ToLowerInvariant();
        var preview = (entry.TextPreview ?? string.Empty).ToLowerInvariant();

        if (name.Contains("xml")) score += 50;
        if (name.Contains("office") || name.Contains("excel") || name.Contains("chart")) score += 40;
        if (preview.Contains("pkg:package") || preview.Contains("w:document")) score += 100;
        if (preview.Contains("pkg:package")
            || preview.Contains("w:document")
            || preview.Contains("urn:schemas-microsoft-com:office")
            || preview.Contains("excel.sheet")
            || preview.Contains("xmlns:o=")
            || preview.Contains("mso-")
            || preview.Contains("<svg")
            || preview.Contains("image/svg+xml")) score += 20;
        score += (int)Math.Min(entry.Size / 1024, 30);
        return score;
    }

    private static string ResolveFormatName(uint format)
    {
        if (StandardFormats.TryGetValue(format, out var standardName))
        {
            return standardName;
        }

        // GetClipboardFormatName returns the copied length, or 0 on failure, so an unnamed ID n
        // falls back to FORMAT_n.
        var buffer = new StringBuilder(256);
        var length = NativeMethods.GetClipboardFormatName(format, buffer, buffer.Capacity);
        return length > 0 ? buffer.ToString() : $"FORMAT_{format}";
    }

    private static byte[]? ReadClipboardBytes(uint format)
    {
        if (NonGlobalMemoryFormats.Contains(format))
        {
            return null;
        }

        var handle = NativeMethods.GetClipboardData(format);
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        // GlobalSize reports the size of the whole memory block, which can exceed the data
        // written, so trailing NULs may be copied; TrimPreview strips them from previews.
        var size = NativeMethods.GlobalSize(handle);
        var byteCount = size.ToUInt64();
        if (byteCount == 0)
        {
            return null;
        }

        // The handle stays owned by the clipboard: it is only locked for the copy and unlocked in
        // finally, never freed here. The checked cast throws OverflowException for blocks larger
        // than int.MaxValue bytes.
        var pointer = NativeMethods.GlobalLock(handle);
        if (pointer == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var bytes = new byte[byteCount];
            Marshal.Copy(pointer, bytes, 0, checked((int)byteCount));
            return bytes;
        }
        finally
        {
            NativeMethods.GlobalUnlock(handle);
        }
    }

    /// <summary>
    /// IDs 1, 7 and 13 are the plain-text formats. Other formats are read only when their name
    /// suggests text, which keeps most binary image and metafile data out of the snapshot.
    /// </summary>
    private static bool ShouldReadClipboardBytes(uint format, string name)
    {
        if (format is 1 or 7 or 13)
        {
            return true;
        }

        var normalizedName = (name ?? string.Empty).Trim();
        return normalizedName.Equals("HTML Format", StringComparison.OrdinalIgnoreCase)
               || normalizedName.Equals("Rich Text Format", StringComparison.OrdinalIgnoreCase)
               || normalizedName.Contains("xml", StringComparison.OrdinalIgnoreCase)
               || normalizedName.Contains("svg", StringComparison.OrdinalIgnoreCase)
               || normalizedName.Contains("text", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only UTF-16 text, the two narrow text formats, HTML Format and names containing XML get a
    /// preview. Other formats that are read, such as Rich Text Format, keep their bytes but get
    /// null here, which takes them out of the preview-based candidate checks.
    /// </summary>
    private static string? BuildTextPreview(string name, byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }

        try
        {
            if (string.Equals(name, "CF_UNICODETEXT", StringComparison.OrdinalIgnoreCase))
            {
                return TrimPreview(Encoding.Unicode.GetString(bytes));
            }

            if (string.Equals(name, "CF_TEXT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "CF_OEMTEXT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "HTML Format", StringComparison.OrdinalIgnoreCase)
                || name.Contains("XML", StringComparison.OrdinalIgnoreCase))
            {
                return TrimPreview(Encoding.UTF8.GetString(bytes));
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    private static string TrimPreview(string text)
    {
        // Trims NULs and whitespace at both ends, then keeps at most 400 characters, so a
        // 1000-character text yields its first 400.
        var trimmed = text.Trim('\0', ' ', '\r', '\n', '\t');
        return trimmed.Length <= 400 ? trimmed : trimmed[..400];
    }

    /// <summary>
    /// Image formats and names mentioning svg, drawing, excel, chart, spreadsheet, opendocument or
    /// xml qualify by name alone. Any other format needs an office or SVG marker in its preview. A
    /// preview containing "&lt;table" counts here but earns nothing in ScoreCandidate, so an HTML
    /// table can qualify with only the size bonus.
    /// </summary>
    private static bool IsOfficeCandidate(string name, string? preview)
    {
        var normalizedName = (name ?? string.Empty).Trim().ToLowerInvariant();
        var normalizedPreview = (preview ?? string.Empty).Trim().ToLowerInvariant();

        if (normalizedName is "cf_enhmetafile" or "cf_metafilepict" or "cf_dib" or "cf_dibv5")
        {
            return true;
        }

        if (normalizedName.Contains("image/svg+xml") || normalizedName.Contains("svg") || normalizedName.Contains("drawing"))
        {
            return true;
        }

        if (
            normalizedName.Contains("excel")
            || normalizedName.Contains("chart")
            || normalizedName.Contains("spreadsheet")
            || normalizedName.Contains("opendocument")
            || normalizedName.Contains("xml"))
        {
            return true;
        }

        return normalizedPreview.Contains("pkg:package")
               || normalizedPreview.Contains("w:document")
               || normalizedPreview.Contains("urn:schemas-microsoft-com:office")
               || normalizedPreview.Contains("excel.sheet")
               || normalizedPreview.Contains("xmlns:o=")
               || normalizedPreview.Contains("mso-")
               || normalizedPreview.Contains("<table")
               || normalizedPreview.Contains("<svg")
               || normalizedPreview.Contains("image/svg+xml");
    }

    private static class NativeMethods
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint EnumClipboardFormats(uint format);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetClipboardFormatName(uint format, StringBuilder lpszFormatName, int cchMaxCount);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetClipboardData(uint uFormat);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern UIntPtr GlobalSize(IntPtr hMem);
    }
}

/// <summary>
/// CreatedAt is taken after enumeration finishes, and Formats keeps clipboard enumeration order,
/// which decides score ties.
/// </summary>
public sealed record ClipboardSnapshot(
    DateTimeOffset CreatedAt,
    IReadOnlyList<ClipboardFormatEntry> Formats);
