using System.Runtime.InteropServices;
using System.Text;

namespace RevitAddin;

/// <summary>
/// Retitles a child window of Revit's main window. The pane is found by the
/// caption last written to it. The new caption is sent with WM_SETTEXT and
/// repainted at once.
/// </summary>
internal static class RevitPaneTitle
{
    /// <summary>
    /// This cache is static and shared by every caller. It is set only after an accepted write.
    /// </summary>
    private static nint _paneWindow;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumChildWindows(nint parent, EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hWnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(nint hWnd);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(
        nint hWnd, uint msg, nint wParam, StringBuilder lParam,
        uint flags, uint timeoutMs, out nint result);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RedrawWindow(nint hWnd, nint rect, nint region, uint flags);

    // SMTO_ABORTIFHUNG keeps a hung pane from blocking the add-in.
    private const uint WM_SETTEXT = 0x000C;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    private const uint RDW_INVALIDATE = 0x0001;
    private const uint RDW_UPDATENOW = 0x0100;
    private const uint RDW_FRAME = 0x0400;

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    /// <summary>
    /// Writes <paramref name="newTitle"/> to the pane and reports whether the
    /// write was accepted. Failures are logged and reported as false.
    /// </summary>
    /// <param name="previousTitle">
    /// The title last written, or null; the pane is located by this caption.
    /// </param>
    public static bool Apply(string? previousTitle, string newTitle, Serilog.ILogger log)
    {
        ArgumentNullException.ThrowIfNull(log);

        try
        {
            // An empty title returns false without searching, so no window is ever blanked.
            nint pane = string.IsNullOrEmpty(newTitle)
                ? nint.Zero // an empty title is never written
                : Locate(previousTitle);
            return pane != nint.Zero && Write(pane, newTitle);
        }
        catch (Exception ex)
        {
            // Failures are logged at Debug only and never rethrown.
            log.Debug(ex, "[busy] pane retitle to {Title} failed", newTitle);
            return false;
        }
    }

    private static bool Write(nint pane, string title)
    {
        StringBuilder payload = new(title);
        nint result;
        // Zero means refused, timed out after 200 ms, or skipped because the pane is hung.
        if (SendMessageTimeout(pane, WM_SETTEXT, nint.Zero, payload,
            SMTO_ABORTIFHUNG, 200, out result) == nint.Zero)
        {
            // Refused, hung or unreachable — retry the resolution next pass.
            return false;
        }

        // Repaint now, frame included, so the new caption shows without
        // waiting for the pane's own message loop.
        RedrawWindow(pane, nint.Zero, nint.Zero,
            RDW_INVALIDATE | RDW_UPDATENOW | RDW_FRAME);
        // If the write fails, an earlier cached handle stays cached and is rechecked by caption
        // next time.
        _paneWindow = pane;
        return true;
    }

    private static nint Locate(string? caption)
    {
        // Reuse the cached pane while it still carries the expected caption.
        if (Carries(_paneWindow, caption))
        {
            return _paneWindow;
        }

        // Cache miss or stale handle: search again.
        _paneWindow = nint.Zero;
        return Sweep(caption);
    }

    private static bool Carries(nint hwnd, string? caption) =>
        hwnd != nint.Zero
        && !string.IsNullOrEmpty(caption)
        && IsWindow(hwnd)
        && TextOf(hwnd) == caption;

    // The first child window of Revit's main window whose text is the caption.
    private static nint Sweep(string? caption)
    {
        nint window = App.RevitMainWindowHandle;
        if (window == nint.Zero || string.IsNullOrEmpty(caption))
        {
            return nint.Zero;
        }

        nint found = nint.Zero;
        // Returning false stops the enumeration, so the first matching child in enumeration order
        // wins.
        EnumWindowsProc find = (hwnd, _) =>
        {
            found = TextOf(hwnd) == caption ? hwnd : found;
            return found == nint.Zero;
        };
        EnumChildWindows(window, find, nint.Zero);
        // This keeps the delegate reachable until EnumChildWindows has returned. The native side
        // holds only a marshalled pointer that the GC does not track.
        GC.KeepAlive(find);
        return found;
    }

    private static string TextOf(nint hwnd)
    {
        int length = GetWindowTextLength(hwnd);
        // An unreadable or empty caption becomes the empty string, which never equals a non-empty
        // caption.
        if (length <= 0)
        {
            return string.Empty;
        }

        // The extra slot is for the terminator that GetWindowText counts in maxCount. A length of
        // 5 needs a capacity of 6.
        StringBuilder text = new StringBuilder(length + 1);
        if (GetWindowText(hwnd, text, text.Capacity) <= 0)
        {
            return string.Empty;
        }

        return text.ToString();
    }
}
