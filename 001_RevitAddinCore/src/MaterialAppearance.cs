using System.Text.RegularExpressions;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The visual part of a material definition — its shading color and its transparency — and how the
/// host brands a Revit material it creates, so a DSL color is never lost.
/// </summary>
/// <remarks>
/// Constructor-level normalization: a color is a total value. Its components each carry an
/// independent "absent (DSL Color is optional)" case, and materializing an absent component as the
/// Revit default while considering the whole is precisely the wrong-color-wins rule this type
/// exists to encode — so the only way to hold a color in this type is to hold all of it, as a
/// <see cref="MaterialColor"/>. <see cref="From"/> is where a partial wire color is rejected at the
/// boundary, per ADR 0055's validation order.
/// </remarks>
/// <param name="ShadingColor">
/// The shading color as a value of its own, so a partially set wire color — some components, not
/// all, which the build rejects — cannot travel any further than <see cref="From"/>.
/// </param>
public readonly record struct MaterialAppearance(MaterialColor? ShadingColor = null, int? Transparency = null)
{
    /// <summary>
    /// A stable, lossless, human-readable encoding of the appearance, or the empty string when no
    /// component is set: shading is <c>C</c> followed by six uppercase hex digits, and transparency
    /// is <c>T</c> followed by its whole-number percent — e.g. <c>CAB00FFT40</c>. Display policy
    /// lives here; "what to show" is distinct from "no color" (ADR 0055).
    /// </summary>
    public string Signature
    {
        get
        {
            if (ShadingColor is null && Transparency is null)
            {
                return string.Empty;
            }

            // Formatting with the invariant culture keeps the signature the same on every machine.
            // An unset part leaves its letter with nothing after it, so a transparency-only
            // appearance gives "CT40" and a color-only one gives "CAB00FFT". The suffix pattern
            // accepts both forms.
            return string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"C{ShadingColor?.Red:X2}{ShadingColor?.Green:X2}{ShadingColor?.Blue:X2}T{Transparency}");
        }
    }

    /// <summary>
    /// Derives the branded name a host creates a Revit material under: Revit material names are
    /// unique within a document, so distinct appearances of one DSL name need distinct Revit names.
    /// Returns the name unchanged when no appearance is set, and does not double-brand an
    /// already-branded name.
    /// </summary>
    public string ResolveName(string materialName)
    {
        if (string.IsNullOrWhiteSpace(materialName) || Signature.Length == 0)
        {
            return materialName;
        }

        var suffix = $" (Lanlafen AI {Signature})";
        // Only a suffix with this exact signature counts as already branded. A name carrying a
        // different appearance's brand gets the new suffix added after it.
        return materialName.EndsWith(suffix, StringComparison.Ordinal) ? materialName : materialName + suffix;
    }

    /// <summary>
    /// The branded-name suffix <see cref="ResolveName"/> adds — " (Lanlafen AI C&lt;hex&gt;T&lt;n&gt;)" —
    /// and never longer than one appearance, so the base name and the code travel together through
    /// export and back.
    /// </summary>
    private static readonly Regex ResolveNameSuffix = new(
        @" \(Lanlafen AI C(?:[0-9A-Fa-f]{6})?T[0-9]*\)$",
        RegexOptions.Compiled);

    /// <summary>
    /// <paramref name="materialName"/> with its Lanlafen AI appearance brand removed, so a value read
    /// back from Revit — a type parameter, a room finish — can be compared against the DSL's own
    /// name (ADR 0064). An unbranded name comes back unchanged.
    /// </summary>
    public static string BaseName(string? materialName)
    {
        // A null or empty name comes back as it was. The pattern is anchored to the end, so one
        // call strips only the last brand.
        return string.IsNullOrEmpty(materialName)
            ? materialName!
            : ResolveNameSuffix.Replace(materialName, string.Empty);
    }

    /// <summary>
    /// Whether a Revit material <paramref name="name"/> with the given <paramref name="actual"/>
    /// appearance stands for the DSL material <paramref name="requestedName"/> carrying the given
    /// <paramref name="expected"/> appearance. A set component must match exactly; an unset one
    /// accepts Revit's default and anything else, so a material the person styled afterwards is
    /// never flagged. Names compare once their Lanlafen AI appearance brand is removed, because the
    /// brand is correct Revit house style and not part of the design's name (ADR 0056).
    /// </summary>
    public static bool Holds(string? name, MaterialAppearance? actual, string requestedName, MaterialAppearance? expected)
    {
        // After the brand is stripped, the base names must match exactly, including case.
        if (name is null || BaseName(name) != BaseName(requestedName))
        {
            return false;
        }

        var color = expected?.ShadingColor;
        // When a color is expected, an actual appearance that is missing or has no color counts as
        // a mismatch.
        if (color is { } wantedColor && actual?.ShadingColor != wantedColor)
        {
            return false;
        }

        var transparency = expected?.Transparency;
        if (transparency is { } wanted)
        {
            return actual?.Transparency == wanted;
        }

        return true;
    }

    /// <summary>
    /// The appearance a validated wire block asks Revit to render — shading color and transparency
    /// from the corresponding block fields — or <c>null</c> when the build sets none of them. Only call
    /// this on a block that has passed the build's structural checks (<c>BuildArgumentException.Check</c>),
    /// which rejects a partially set color before it gets here: a color is all three of its
    /// components together or no color at all.
    /// </summary>
    public static MaterialAppearance? From(Material? material)
    {
        return material is null
            ? null
            : Create(
                material.ShadingColor is null
                    ? null
                    : Rgb(Channel(material.ShadingColor.Red), Channel(material.ShadingColor.Green), Channel(material.ShadingColor.Blue)),
                material.Transparency);
    }

    /// <summary>
    /// For example, 0.125 becomes 12.5 and rounds away from zero to 13.
    /// </summary>
    private static MaterialAppearance? Create(MaterialColor? color, double? transparency)
    {
        // The wire's transparency is a 0..1 fraction; Revit's is a whole-number percent. A value
        // outside that range is a host boundary case, so it materializes like an absent value.
        int? transparencyPercent = transparency is >= 0d and <= 1d
            ? (int)Math.Round(transparency.Value * 100, MidpointRounding.AwayFromZero)
            : null;
        // When neither part survives, the result is null rather than an empty appearance. That
        // keeps "no appearance" a single case for callers.
        return color is null && transparencyPercent is null
            ? null
            : new MaterialAppearance(color, transparencyPercent);
    }

    /// <summary>
    /// If any channel is missing or out of range, there is no color at all, so a partial color can
    /// never be built.
    /// </summary>
    private static MaterialColor? Rgb(byte? red, byte? green, byte? blue) =>
        red is { } r && green is { } g && blue is { } b ? new MaterialColor(r, g, b) : null;

    /// <summary>
    /// A wire channel as a Revit byte, or <c>null</c> when it is outside 0–255.
    /// </summary>
    private static byte? Channel(long value) => value is >= 0 and <= 255 ? (byte)value : null;
}
