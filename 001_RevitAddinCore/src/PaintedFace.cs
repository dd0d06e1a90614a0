namespace RevitAddin.Core;

/// <summary>
/// One painted face: the face's stable token and its material id.
/// </summary>
public readonly record struct PaintedFace(string Face, long Material);

/// <summary>
/// Proves the painted faces read back after a paint gesture: every face
/// carries one material, and the materials found are exactly the ones
/// painted with.
/// </summary>
public static class PaintedFaceState
{
    /// <summary>
    /// The distinct faces found, in <see cref="StringComparer.Ordinal"/> order
    /// of the face token, then by material.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// A face was read with two materials, or the materials found differ from
    /// the materials painted with.
    /// </exception>
    public static PaintedFace[] Proven(IEnumerable<PaintedFace> found, IEnumerable<long> paintMaterials)
    {
        ArgumentNullException.ThrowIfNull(found);
        ArgumentNullException.ThrowIfNull(paintMaterials);
        // Distinct removes exact duplicate pairs, so a face read twice with the same material
        // counts once. Ordinal order keeps the result independent of culture.
        var faces = found.Distinct().OrderBy(face => face.Face, StringComparer.Ordinal).ThenBy(face => face.Material).ToArray();
        // After Distinct, a group of more than one means the same face carries different
        // materials.
        if (faces.GroupBy(face => face.Face, StringComparer.Ordinal).Any(face => face.Count() > 1))
            throw new InvalidOperationException("A painted face read with two materials.");
        HashSet<long> materials = [.. paintMaterials];
        // SetEquals ignores counts. If painted is {5,9}, found materials 5,5,9 pass and 5 alone
        // fails. Both sets empty passes with an empty result.
        if (!materials.SetEquals(faces.Select(face => face.Material)))
            throw new InvalidOperationException($"The element's paint could not be read whole (found materials {string.Join(",", faces.Select(face => face.Material).Distinct().Order())}; painted with {string.Join(",", materials.Order())}).");
        return faces;
    }
}
