/*
 * Renders Revit element-type preview images and memoizes them as frozen WPF bitmaps keyed by
 * element id string and pixel size. Render and Prewarm go through the shared cache, which calls
 * RenderUncached only on a miss. Cached reads the cache without touching Revit, and ClearCache
 * empties it. RenderPng uses the same square preview path but returns PNG bytes and bypasses the
 * cache.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Serilog;
using WinInterop = System.Windows.Interop;
using WinMediaImaging = System.Windows.Media.Imaging;

namespace RevitAddin;

internal static class FamilyTypePreview
{
    /// <summary>
    /// Null results are stored too, so an id that failed to render keeps returning null until
    /// ClearCache.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Id, int Size), WinMediaImaging.BitmapSource> Cache = new();

    public static WinMediaImaging.BitmapSource? Render(Document doc, string elementId, int sizePx)
    {
        ArgumentNullException.ThrowIfNull(doc);
        return Cache.GetOrAdd((elementId, sizePx), key => RenderUncached(doc, key.Id, key.Size));
    }

    public static void Prewarm(Document doc, IEnumerable<string> elementIds, int sizePx, ILogger? log = null)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(elementIds);
        int rendered = 0, total = 0, failed = 0;
        Exception? firstFailure = null;
        // total counts every id, rendered only non-null bitmaps, and failed only thrown
        // exceptions; three ids where one yields null and one throws log 1/3 rendered, 1 failed.
        foreach (var id in elementIds)
        {
            total++;
            try
            {
                if (Render(doc, id, sizePx) is not null) rendered++;
            }
            catch (Exception ex)
            {
                failed++;
                firstFailure ??= ex;
            }
        }
        log?.Information("[family] preview prewarm: {Rendered}/{Total} rendered, {Failed} failed (size={Size}px)", rendered, total, failed, sizePx);
        if (firstFailure is not null && log is not null)
            log.Warning(firstFailure, "[family] preview prewarm first failure: {ExType}: {ExMessage}",
                firstFailure.GetType().FullName, firstFailure.Message);
    }

    // Non-rendering read: the memoized preview or null. Never calls the
    // Revit API and never renders.
    public static WinMediaImaging.BitmapSource? Cached(string elementId, int sizePx)
    {
        return Cache.TryGetValue((elementId, sizePx), out var bitmap) ? bitmap : null;
    }

    public static void ClearCache() => Cache.Clear();

    private static WinMediaImaging.BitmapSource? RenderUncached(Document doc, string elementId, int sizePx)
    {
        // Ids arrive as decimal strings; a value such as "abc" fails the parse and yields null.
        if (!long.TryParse(elementId, out var id)) return null;
        if (doc.GetElement(new ElementId(id)) is not ElementType type) return null;
        try
        {
            return WithPreviewBitmap(type, sizePx, bitmap =>
            {
                // GetHbitmap allocates a GDI bitmap handle that the finally block must release
                // with DeleteObject, or each render leaks one.
                var hBitmap = bitmap.GetHbitmap();
                try
                {
                    var source = WinInterop.Imaging.CreateBitmapSourceFromHBitmap(
                        hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty,
                        WinMediaImaging.BitmapSizeOptions.FromEmptyOptions());
                    // Freezing makes the bitmap read-only and usable from threads other than the
                    // one that created it.
                    source.Freeze();
                    return source;
                }
                finally { DeleteObject(hBitmap); }
            });
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Not cached, and exceptions from the preview call reach the caller.
    /// </summary>
    public static byte[]? RenderPng(ElementType type, int sizePx) =>
        WithPreviewBitmap(type, sizePx, bitmap =>
        {
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        });

    private static T? WithPreviewBitmap<T>(ElementType type, int sizePx, Func<Bitmap, T?> convert)
        where T : class
    {
        // The Bitmap is disposed when this method returns, so convert must finish with it and not
        // keep a reference.
        using var bitmap = type.GetPreviewImage(new Size(sizePx, sizePx));
        return bitmap is null ? null : convert(bitmap);
    }

    [DllImport("gdi32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool DeleteObject(IntPtr hObject);
}
