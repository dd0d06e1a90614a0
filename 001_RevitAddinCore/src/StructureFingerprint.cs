namespace RevitAddin.Core;

/// <summary>
/// Fingerprint of a structural type's material layers. The fingerprint is a stable
/// FNV-1a digest over each layer's material name, its thickness in whole microns and
/// its mapped layer function, prefixed with the layer count.
///
/// The fingerprint string is compared verbatim against the per-element custom property
/// on the next apply.
/// </summary>
public static class StructureFingerprint
{
    private const double MicronsPerMeter = 1_000_000.0;
    private const ulong FnvOffsetBasis = 14695981039346656037UL;
    /// <summary>
    /// These are the 64-bit FNV-1a offset basis and prime. Changing either changes every
    /// fingerprint, so stamps stored by earlier applies would stop matching.
    /// </summary>
    private const ulong FnvPrime = 1099511628211UL;

    /// <summary>"F{count}-{fnv1a_64 of the layer facts}". A layer whose function does
    /// not map contributes function 0.</summary>
    public static string OfLayers(IReadOnlyList<ReadMaterialLayer> layers)
    {
        // A null list throws. An empty list yields "F0-cbf29ce484222325", the offset basis in hex.
        ArgumentNullException.ThrowIfNull(layers);
        var hash = FnvOffsetBasis;
        foreach (var layer in layers)
        {
            // Whole microns absorb floating noise, and midpoints round away from zero. For
            // example, 0.0125 m becomes 12500.
            var microns = (long)Math.Round(
                layer.ThicknessMeters * MicronsPerMeter, MidpointRounding.AwayFromZero);
            var function = MaterialLayerFunctionMapping.TryMapFunction(layer.Function) ?? 0;
            // Each field ends with "|", so material names containing digits cannot run into the
            // thickness or into the next layer.
            var facts = layer.MaterialName + "|"
                + microns.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|"
                + function.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|";
            foreach (var ch in facts)
            {
                // Each UTF-16 code unit is XORed in whole rather than byte by byte. The digest
                // therefore differs from a byte-wise FNV-1a over UTF-8 text.
                hash = (hash ^ ch) * FnvPrime;
            }
        }

        // The layer count prefix separates build-ups by layer count at a glance. The hash is
        // always 16 lowercase hex digits.
        return "F" + layers.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-"
            + hash.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
    }
}
