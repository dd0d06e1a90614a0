/*
 * Captures Revit's main window as PNG bytes for feedback. It reads the window's screen bounds,
 * then copies that screen region through GDI into a frozen WPF bitmap. It then encodes the bitmap
 * at the sizes FeedbackScreenshotPlan proposes until the plan accepts an encoding. Every GDI
 * handle taken for the copy is released before the bitmap is returned, whether or not the copy
 * succeeds.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// The feedback screenshot: Revit's main window as the screen shows it, encoded as PNG and shrunk
/// by <see cref="FeedbackScreenshotPlan"/> until it fits the report's budget.
/// </summary>
internal static class RevitScreenshot
{
    /// <summary>
    /// The PNG of <paramref name="mainWindow"/>. Throws when there is no window to capture (no handle
    /// yet, or not on Windows) or when the plan finds no legible size under the budget; the feedback
    /// capture records that and the report goes without one.
    /// </summary>
    public static byte[] CapturePng(nint mainWindow)
    {
        if (mainWindow == IntPtr.Zero) throw new InvalidOperationException("Revit's main window is not known yet.");
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The screen can be captured on Windows only.");
        // The bounds are in screen pixels, and the capture reads the screen itself, so whatever is
        // drawn over the window at that moment is captured too.
        if (!GetWindowRect(mainWindow, out var rect)) throw new InvalidOperationException("Revit's main window has no readable bounds.");
        // For example, Left 100 and Right 1380 give a width of 1280.
        var captured = new PixelSize(rect.Right - rect.Left, rect.Bottom - rect.Top);
        var source = CopyScreen(rect.Left, rect.Top, captured);

        var size = FeedbackScreenshotPlan.Initial(captured);
        // Next receives the size just tried and its byte count and returns either a smaller size
        // or null, and null accepts the current PNG. Each pass rescales from the full-size source,
        // never from the previous result.
        while (true)
        {
            var png = Encode(source, captured, size);
            if (FeedbackScreenshotPlan.Next(size, png.Length) is not { } smaller) return png;
            size = smaller;
        }
    }

    private static BitmapSource CopyScreen(int left, int top, PixelSize size)
    {
        // A null window handle gives the whole screen's device context, so any screen position can
        // be copied.
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, size.Width, size.Height);
        // The previous object is kept so it can be selected back in before the bitmap is deleted,
        // since GDI will not delete a bitmap still selected into a context.
        var previous = SelectObject(memory, bitmap);
        try
        {
            const int SourceCopy = 0x00CC0020;
            if (!BitBlt(memory, 0, 0, size.Width, size.Height, screen, left, top, SourceCopy))
                throw new InvalidOperationException("The screen could not be copied.");
            var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        finally
        {
            // Handles are released in the reverse order of their creation.
            SelectObject(memory, previous);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    private static byte[] Encode(BitmapSource source, PixelSize captured, PixelSize size)
    {
        // Scale factors are the target over the captured size, so 640 of 1280 gives 0.5.
        BitmapSource scaled = size == captured
            ? source
            : new TransformedBitmap(source, new ScaleTransform((double)size.Width / captured.Width, (double)size.Height / captured.Height));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(scaled));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// The fields match the layout of the Win32 RECT that GetWindowRect fills: left, top, right,
    /// bottom as 32-bit ints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect32
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out Rect32 rect);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint window, nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleBitmap(nint dc, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint gdiObject);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(nint target, int x, int y, int width, int height, nint source, int sourceX, int sourceY, int operation);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint gdiObject);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);
}
