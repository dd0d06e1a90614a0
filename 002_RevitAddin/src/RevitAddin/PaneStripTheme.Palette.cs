/*
 * Defines the theme palette and the brush helpers that build it. BuildDark and BuildLight start
 * from the native control theme's surface, border and ink brushes, then add signal colors that
 * OperationSignalColors shifts to a readable variant on that theme's card surface. Every brush
 * created here is frozen. TintedGlyph memoizes action icons per action and ink brush in the
 * TintedGlyphs cache.
 */
using System.Windows.Media;
using RevitAddin.Core;
using RevitAddin.Loader;

namespace RevitAddin;

internal static partial class PaneStripTheme
{
    /// <summary>
    /// As a positional record it has value equality over all ten members, and that equality is what
    /// the Dropdowns cache compares keys by.
    /// </summary>
    internal sealed record Palette(
        Brush Surface,
        Brush CardBorder,
        Brush Ink,
        Brush Accent,
        Brush PauseInk,
        Brush Destructive,
        Brush WarningInk,
        Brush MutedInk,
        Brush ControlBorder,
        ImageSource WorkingGlyph);

    // The stop/pause signal colors resolve to their readable contrast variant against this
    // theme's card surface.
    private static Palette BuildDark()
    {
        // Passing false selects the dark native palette; BuildLight passes true.
        NativeControlTheme.Palette native = NativeControlTheme.For(false);
        SolidColorBrush accent = Frozen(76, 166, 232);
        return new Palette(
            Surface: native.Surface,
            CardBorder: native.CardBorder,
            Ink: native.Ink,
            Accent: accent,
            PauseInk: Signal(OperationSignalColors.PauseAnchor, OperationSignalColors.DarkCardSurface),
            Destructive: Signal(OperationSignalColors.StopAnchor, OperationSignalColors.DarkCardSurface),
            WarningInk: Frozen(255, 180, 99),
            MutedInk: Frozen(180, 180, 184),
            ControlBorder: native.ControlBorder,
            WorkingGlyph: RibbonIcon.Logo(false));
    }

    private static Palette BuildLight()
    {
        NativeControlTheme.Palette native = NativeControlTheme.For(true);

        // The accent is the primary blue resolved to its readable variant on the card border tone.
        Color cardBorder = ((SolidColorBrush)native.CardBorder).Color;
        SolidColorBrush accent = Signal(
            new SignalRgb(6, 150, 215),
            new SignalRgb(cardBorder.R, cardBorder.G, cardBorder.B));

        return new Palette(
            Surface: native.Surface,
            CardBorder: native.CardBorder,
            Ink: native.Ink,
            Accent: accent,
            PauseInk: Signal(OperationSignalColors.PauseAnchor, OperationSignalColors.LightCardSurface),
            Destructive: Signal(OperationSignalColors.StopAnchor, OperationSignalColors.LightCardSurface),
            WarningInk: Frozen(153, 75, 0),
            MutedInk: Frozen(92, 92, 99),
            ControlBorder: native.ControlBorder,
            WorkingGlyph: RibbonIcon.Logo(true));
    }

    private static ImageSource TintedGlyph(OperationControlAction action, Brush ink)
    {
        // The ink brush is part of the key, so repeated calls with the same palette brush return
        // the glyph built the first time.
        if (TintedGlyphs.TryGetValue((action, ink), out ImageSource? cached)) return cached;
        // An action with no glyph throws before anything is cached.
        ImageSource glyph = action switch
        {
            OperationControlAction.Pause => RibbonIcon.Pause(ink),
            OperationControlAction.Resume => RibbonIcon.Resume(ink),
            OperationControlAction.Stop => RibbonIcon.Stop(ink),
            OperationControlAction.Reconnect => RibbonIcon.Reconnect(ink),
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, "No glyph for this action.")
        };
        TintedGlyphs[(action, ink)] = glyph;
        return glyph;
    }

    // Resolves a signal color to its readable contrast variant on the given surface.
    private static SolidColorBrush Signal(SignalRgb anchor, SignalRgb surface)
    {
        // OperationSignalColors picks the variant; this method only turns the resulting channels
        // into a frozen brush.
        SignalRgb readable = OperationSignalColors.ReadableOn(anchor, surface);
        return Frozen(readable.R, readable.G, readable.B);
    }

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        SolidColorBrush brush = new(Color.FromRgb(r, g, b));
        // Freezing makes the brush immutable, so all controls can share it and it can cross
        // threads without change notifications.
        brush.Freeze();
        return brush;
    }
}
