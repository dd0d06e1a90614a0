using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using RevitAddin.Core;

namespace RevitAddin.Loader;

/// <summary>
/// Every glyph of the Lanlafen AI ribbon tab, drawn as vectors.
/// </summary>
/// <remarks>
/// The states must read apart at a glance, so they differ in shape and not only in colour:
/// the paused mark is two bars, the stopped one a single square, and the working mark carries
/// an open ring around the symbol.
///
/// The symbol is the shipped product mark, not drawn here. It is read from a vector resource
/// embedded in the assembly, so the mark redraws when the product mark does. Never embed a
/// raster of it.
///
/// The symbol comes in two faces, one for the light theme and one for the dark one. The state
/// accents are one fixed set on both, each chosen to stay readable on either ribbon surface.
/// </remarks>
internal static class RibbonIcon
{
    /// <summary>
    /// Default pen width in the 32-unit canvas. It scales with the icon in AtSize, so at a 16-DIP
    /// edge it draws 1 DIP wide.
    /// </summary>
    private const double StrokeWidth = 2.0;

    // One frozen brush per signal, because a colour used twice is one object and not two.
    private static readonly SolidColorBrush ConnectionBlue = RibbonSignal(
        new SignalRgb(46, 111, 224)
    );
    private static readonly SolidColorBrush WorkingAccent = RibbonSignal(
        new SignalRgb(0, 194, 168)
    );
    private static readonly SolidColorBrush StopRed = RibbonSignal(OperationSignalColors.StopAnchor);
    private static readonly SolidColorBrush PauseAmber = RibbonSignal(
        OperationSignalColors.PauseAnchor
    );

    // Two copies of the product mark, one per theme. Built and frozen once, so the resource is
    // parsed a single time.
    private static readonly (ImageSource LightFace, ImageSource DarkFace) BrandSymbol =
        ReadBrandSymbol();

    /// <summary>
    /// All glyph coordinates are in the 32×32 frame set by Canvas. The bars are 4 wide and 20 high,
    /// at x 10–14 and 18–22, which centres the pair on x=16.
    /// </summary>
    private static readonly Geometry PauseBars = Freeze(
        new GeometryGroup
        {
            Children =
            {
                new RectangleGeometry(new Rect(10, 6, 4, 20), 1.0, 1.0),
                new RectangleGeometry(new Rect(18, 6, 4, 20), 1.0, 1.0),
            },
        }
    );
    /// <summary>
    /// Spans 6–26 on both axes, the same height as the pause bars, so the two states match in size
    /// and differ only in shape.
    /// </summary>
    private static readonly Geometry StopSquare = Freeze(
        new RectangleGeometry(new Rect(6, 6, 20, 20), 2.0, 2.0)
    );
    private static readonly Geometry PlayTriangle = OutlinePath("M11,6 L25,16 L11,26 Z");
    private static readonly Geometry RefreshArrow = OutlinePath(
        "M25,11 A11,11 0 1 0 27,19 M19,11 H25 V5"
    );
    private static readonly Geometry TrashCan = OutlinePath(
        "M6,8 H26 M12,8 V4 H20 V8 M8,8 L9.5,27 H22.5 L24,8 M13,13 V22 M19,13 V22"
    );
    private static readonly Geometry FolderWithPlus = OutlinePath(
        "M4,9 V25 H28 V12 H15 L12,9 Z M16,15 V22 M12.5,18.5 H19.5"
    );
    private static readonly Geometry InfoCircle = OutlinePath(
        "M4,16 A12,12 0 1 1 28,16 A12,12 0 1 1 4,16 M16,14 V23 M16,9.5 V10.5"
    );
    private static readonly Geometry Signpost = OutlinePath(
        "M16,4 V28 M11,28 H21 M16,7 H25 L28,10 L25,13 H16 M16,16 H7 L4,19 L7,22 H16"
    );
    private static readonly Geometry SpeechBubble = OutlinePath(
        "M6,6 H26 A2,2 0 0 1 28,8 V20 A2,2 0 0 1 26,22 H14 L8,27 V22 H6 A2,2 0 0 1 4,20 V8 A2,2 0 0 1 6,6 Z M10,12 H22 M10,16 H18"
    );
    /// <summary>
    /// Frozen as one group so the whole plug can be shared; its outline child is already frozen by
    /// OutlinePath.
    /// </summary>
    private static readonly Geometry DisconnectedPlug = Freeze(
        new GeometryGroup
        {
            Children =
            {
                // The two halves pulled apart, with the break between them.
                new RectangleGeometry(new Rect(5, 10, 8, 12), 2, 2),
                new RectangleGeometry(new Rect(23, 10, 6, 12), 2, 2),
                OutlinePath("M2,16 H5 M13,13 H17 M13,19 H17 M29,16 H31 M19,7 L21,4 M19,28 L21,25"),
            },
        }
    );

    /// <summary>The Lanlafen AI product mark, alone.</summary>
    /// <param name="size">Edge of the returned image in DIPs.</param>
    /// <param name="light">True for the light theme's face, false for the dark one.</param>
    public static ImageSource Cowork(double size, bool light = false) =>
        AtSize(Logo(light), size);

    /// <summary>The paused mark: two upright bars in amber.</summary>
    public static ImageSource Pause(double size) => AtSize(Pause(PauseAmber), size);

    /// <summary>The stopped mark: a rounded square outlined in red.</summary>
    public static ImageSource Stop(double size) => AtSize(Stop(StopRed), size);

    public static ImageSource Delete(double size) =>
        AtSize(Outline(TrashCan, StopRed), size);

    public static ImageSource Disconnect(double size) =>
        AtSize(Outline(DisconnectedPlug, ConnectionBlue), size);

    public static ImageSource AddLibrary(double size) =>
        AtSize(Outline(FolderWithPlus, ConnectionBlue), size);

    public static ImageSource ProductTour(double size) =>
        AtSize(Outline(Signpost, ConnectionBlue), size);

    public static ImageSource About(double size) =>
        AtSize(Outline(InfoCircle, ConnectionBlue), size);

    public static ImageSource Feedback(double size) =>
        AtSize(Outline(SpeechBubble, ConnectionBlue), size);

    /// <summary>The Lanlafen AI symbol on the face this theme ships it on.</summary>
    internal static ImageSource Logo(bool light) => light ? BrandSymbol.LightFace : BrandSymbol.DarkFace;

    /// <summary>
    /// Unsized overloads: the caller picks the ink and gets the image at its 32-unit canvas size.
    /// </summary>
    internal static ImageSource Pause(Brush ink) => Outline(PauseBars, ink);

    internal static ImageSource Stop(Brush ink) => Outline(StopSquare, ink);

    internal static ImageSource Resume(Brush ink) => Outline(PlayTriangle, ink);

    internal static ImageSource Reconnect(Brush ink) => Outline(RefreshArrow, ink);

    /// <summary>
    /// Unlike the static geometries, these paths are parsed anew on every call.
    /// </summary>
    internal static ImageSource Close(Brush ink) =>
        Outline(OutlinePath("M8,8 L24,24 M24,8 L8,24"), ink);

    internal static ImageSource Chevron(Brush ink, bool expanded) =>
        Outline(OutlinePath(expanded ? "M8,20 L16,12 L24,20" : "M8,12 L16,20 L24,12"), ink);

    /// <summary>
    /// Each dot is a 0.1-long segment. With round caps and a 3-wide pen, it renders as a dot about
    /// 3 units across.
    /// </summary>
    internal static ImageSource Grip(Brush ink) =>
        Outline(OutlinePath("M9,10 H9.1 M16,10 H16.1 M23,10 H23.1 M9,22 H9.1 M16,22 H16.1 M23,22 H23.1"), ink, thickness: 3.0);

    /// <summary>
    /// The Lanlafen AI symbol, shrunk, inside an open three-quarter ring in the working accent.
    /// </summary>
    public static ImageSource Working(double size, bool light = false)
    {
        var group = Canvas();

        // The symbol sits at 6–26, which leaves room for the ring of radius 13 around the centre
        // (16,16).
        group.Children.Add(
            new ImageDrawing(Logo(light), new Rect(6, 6, 20, 20))
        );

        // The arc runs clockwise from the top (16,3) to the left (3,16), three quarters of a
        // circle, so the gap sits in the top-left quarter.
        group.Children.Add(
            new GeometryDrawing(
                null,
                FrozenPen(WorkingAccent, StrokeWidth, PenLineCap.Round),
                OutlinePath("M16,3 A13,13 0 1 1 3,16")
            )
        );

        return AtSize(FrozenImage(group), size);
    }

    private static ImageSource Outline(
        Geometry geometry,
        Brush ink,
        double thickness = StrokeWidth
    )
    {
        var group = Canvas();

        group.Children.Add(
            new GeometryDrawing(null, FrozenPen(ink, thickness, PenLineCap.Round), geometry)
        );

        return FrozenImage(group);
    }

    private static DrawingGroup Canvas()
    {
        var group = new DrawingGroup();

        // The transparent 32×32 square pins each drawing's bounds. Without it a DrawingImage would
        // size to its stroked content, and glyphs would scale and shift differently from one
        // another.
        group.Children.Add(
            new GeometryDrawing(
                Brushes.Transparent,
                null,
                new RectangleGeometry(new Rect(0, 0, 32, 32))
            )
        );

        return group;
    }

    /// <summary>Scales a vector image to the ribbon's requested edge without painting on it.</summary>
    private static ImageSource AtSize(ImageSource image, double size) =>
        FrozenImage(new ImageDrawing(image, new Rect(0, 0, size, size)));

    /// <summary>
    /// Frozen so one image can be shared across threads and cached in statics without ever
    /// changing.
    /// </summary>
    private static ImageSource FrozenImage(Drawing drawing)
    {
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// This runs from a static initializer. A missing resource, a missing JSON property or a bad
    /// colour therefore surfaces as a TypeInitializationException on first use of this class.
    /// </summary>
    private static (ImageSource LightFace, ImageSource DarkFace) ReadBrandSymbol()
    {
        using var stream =
            typeof(RibbonIcon).Assembly.GetManifestResourceStream("FennoRa.BrandSymbol.json")
            ?? throw new InvalidOperationException(
                "The Lanlafen AI logo vector resource is missing.");

        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;

        // One shared transform for every path rather than one per path.
        var scale = root.GetProperty("scale").GetDouble() * 2;
        // The translation is multiplied by the scale, so it applies before scaling. With a
        // resource scale of 0.5 (1.0 after doubling) and translateX 4, a point at x=10 lands at
        // 14.
        var mark = new MatrixTransform(
            scale,
            0,
            0,
            scale,
            root.GetProperty("translateX").GetDouble() * scale,
            root.GetProperty("translateY").GetDouble() * scale
        );
        mark.Freeze();

        var lightFace = Canvas();
        var darkFace = Canvas();

        var lightSymbol = new DrawingGroup { Transform = mark };
        // Both faces share the one frozen transform; a frozen Freezable may be used in several
        // drawings.
        var darkSymbol = new DrawingGroup { Transform = mark };

        var colors = root.GetProperty("colors");
        var ink = BrandBrush(colors, "ink");
        var accent = BrandBrush(colors, "accent");
        var onDark = BrandBrush(colors, "onDark");
        // Path indices are zero-based positions in "paths", matched against the running index.
        // Duplicate fill indices collapse in the set.
        var accentPath = root.GetProperty("accentPath").GetInt32();
        var fillPaths = root
            .GetProperty("fillPaths")
            .EnumerateArray()
            .Select(value => value.GetInt32())
            .ToHashSet();
        var strokeWidth = root.GetProperty("strokeWidth").GetDouble();

        var index = 0;

        foreach (var element in root.GetProperty("paths").EnumerateArray())
        {
            var geometry = Geometry.Parse(element.GetString()!);

            // Light face: listed paths are filled with the on-dark colour, the accent path is
            // stroked in the accent colour, and every other path in ink.
            lightSymbol.Children.Add(
                new GeometryDrawing(
                    fillPaths.Contains(index) ? onDark : null,
                    FrozenPen(index == accentPath ? accent : ink, strokeWidth, PenLineCap.Flat),
                    geometry
                )
            );

            // On the dark face every path is stroked in the on-dark colour, with no fill.
            darkSymbol.Children.Add(
                new GeometryDrawing(
                    null,
                    FrozenPen(onDark, strokeWidth, PenLineCap.Flat),
                    geometry
                )
            );

            index += 1;
        }

        lightFace.Children.Add(lightSymbol);
        darkFace.Children.Add(darkSymbol);

        return (FrozenImage(lightFace), FrozenImage(darkFace));
    }

    private static Brush BrandBrush(JsonElement colors, string name)
    {
        var brush = new SolidColorBrush(
            (Color)
                ColorConverter.ConvertFromString(
                    colors.GetProperty(name).GetString()
                )!
        );

        brush.Freeze();

        return brush;
    }

    private static Geometry OutlinePath(string path) => Freeze(Geometry.Parse(path));

    private static Geometry Freeze(Geometry geometry)
    {
        geometry.Freeze();

        return geometry;
    }

    private static SolidColorBrush RibbonSignal(SignalRgb anchor)
    {
        // Passing both ribbon surfaces lets one brush serve both themes, as the remarks require of
        // the state accents.
        var color = OperationSignalColors.ReadableOnEither(
            anchor,
            OperationSignalColors.DarkRibbonSurface,
            OperationSignalColors.LightRibbonSurface
        );
        var brush = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B));

        brush.Freeze();

        return brush;
    }

    private static Pen FrozenPen(
        Brush brush,
        double thickness,
        PenLineCap cap = PenLineCap.Round
    )
    {
        // Joins are always round. Callers choose only the cap, and the product mark uses flat
        // caps.
        var pen = new Pen(brush, thickness)
        {
            StartLineCap = cap,
            EndLineCap = cap,
            LineJoin = PenLineJoin.Round,
        };

        pen.Freeze();

        return pen;
    }
}
