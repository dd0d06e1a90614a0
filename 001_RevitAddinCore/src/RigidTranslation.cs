/*
 * Decides whether a new set of named element commands is the old set moved by one horizontal
 * shift, and returns that (Dx, Dy) in meters or null. A candidate delta is taken from the first
 * command that has anchors on both sides. It is then checked against every command, both by anchor
 * delta and by equality with TranslatedBy.
 */
namespace RevitAddin.Core;

public static class RigidTranslation
{
    private const double DeltaEpsilonMeters = 1e-9;

    public static (double Dx, double Dy)? TryDetect(
        IReadOnlyDictionary<string, IElementCommand> oldByName,
        IReadOnlyDictionary<string, IElementCommand> newByName)
    {
        ArgumentNullException.ThrowIfNull(oldByName);
        ArgumentNullException.ThrowIfNull(newByName);
        // Both maps must hold exactly the same names: their counts are equal and every old key is
        // present in the new map.
        if (oldByName.Count == 0 || oldByName.Count != newByName.Count) return null;
        foreach (var name in oldByName.Keys)
            if (!newByName.ContainsKey(name)) return null;

        (double dx, double dy)? candidate = null;
        foreach (var (name, oldCommand) in oldByName)
        {
            var newCommand = newByName[name];
            // Skipping anchorless commands here only changes which command supplies the delta.
            // Matches fails on any such command, so a single missing anchor still yields null.
            if (oldCommand.PrimaryAnchor is not { } before ||
                newCommand.PrimaryAnchor is not { } after)
                continue;
            candidate = (after.X - before.X, after.Y - before.Y);
            break;
        }
        if (candidate is not { dx: var dx, dy: var dy }) return null;
        // A shift within 1e-9 m on both axes counts as no move.
        if (Math.Abs(dx) <= DeltaEpsilonMeters && Math.Abs(dy) <= DeltaEpsilonMeters) return null;
        if (Matches(dx, dy)) return (dx, dy);

        // A delta carrying floating-point noise from the anchor subtraction is
        // retried rounded to twelve digits, so the shift returned is the one
        // every command reproduces exactly.
        const int KeepDigits = 12;
        var rounded = (Math.Round(dx, KeepDigits), Math.Round(dy, KeepDigits));
        // For example, a dx of 0.30000000000000004 rounds to 0.3. The retry runs only when
        // rounding changed a value; if neither delta matches, the result is null.
        return rounded != (dx, dy) && Matches(rounded.Item1, rounded.Item2) ? rounded : null;

        bool Matches(double candidateDx, double candidateDy)
        {
            foreach (var (name, oldCommand) in oldByName)
            {
                var newCommand = newByName[name];
                if (oldCommand.PrimaryAnchor is not { } before ||
                    newCommand.PrimaryAnchor is not { } after)
                    return false;
                if (Math.Abs(after.X - before.X - candidateDx) > DeltaEpsilonMeters ||
                    Math.Abs(after.Y - before.Y - candidateDy) > DeltaEpsilonMeters)
                    return false;
                if (!oldCommand.TranslatedBy(candidateDx, candidateDy).Equals(newCommand))
                    return false;
            }
            return true;
        }
    }
}
