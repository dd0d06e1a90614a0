/*
 * Loads nine size values for the add-in's native controls from a JSON file embedded in the
 * assembly and exposes each one as a read-only property. The resource is parsed once, on the first
 * read of any property, into a private record that every property then reads from. A missing
 * resource or key surfaces as an exception from that first access.
 */
using System;
using System.Text.Json;

namespace RevitAddin
{
    internal static class NativeControlMetrics
    {
        /// <summary>
        /// This is set up with the type, so if Read throws, every later property access throws a
        /// TypeInitializationException rather than retrying.
        /// </summary>
        static readonly Values Shared = Read();

        internal static double IconSize => Shared.IconSize;
        internal static double InlineIconSize => Shared.InlineIconSize;
        internal static double IconButtonSize => Shared.IconButtonSize;
        internal static double IconButtonGap => Shared.IconButtonGap;
        internal static double BarHeight => Shared.BarHeight;
        internal static double CloseButtonInset => Shared.CloseButtonInset;
        internal static double CompactUpdaterMinWidth => Shared.CompactUpdaterMinWidth;
        internal static double ControlFontSize => Shared.ControlFontSize;
        internal static double CaptionFontSize => Shared.CaptionFontSize;

        private static Values Read()
        {
            using var stream = typeof(NativeControlMetrics).Assembly
                .GetManifestResourceStream("FennoRa.InterfaceMetrics.json")
                ?? throw new InvalidOperationException("Missing shared interface metrics.");
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;
            // Each key must sit at the root and hold a JSON number. The values are copied out as
            // doubles, so the record stays valid after the document is disposed at the end of this
            // method.
            return new Values(
                root.GetProperty("iconSize").GetDouble(),
                root.GetProperty("inlineIconSize").GetDouble(),
                root.GetProperty("iconButtonSize").GetDouble(),
                root.GetProperty("iconButtonGap").GetDouble(),
                root.GetProperty("barHeight").GetDouble(),
                root.GetProperty("closeButtonInset").GetDouble(),
                root.GetProperty("compactUpdaterMinWidth").GetDouble(),
                root.GetProperty("controlFontSize").GetDouble(),
                root.GetProperty("captionFontSize").GetDouble());
        }

        private sealed record Values(
            double IconSize,
            double InlineIconSize,
            double IconButtonSize,
            double IconButtonGap,
            double BarHeight,
            double CloseButtonInset,
            double CompactUpdaterMinWidth,
            double ControlFontSize,
            double CaptionFontSize);
    }
}
