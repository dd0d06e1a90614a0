namespace RevitAddin.Core;

/// <summary>
/// What reading a door's operation answered, with WHICH parameter answered it.
/// </summary>
/// <param name="HandedOperationOnARigidFamily">
/// Whether the family can flip neither its hand nor its facing while its operation is one
/// where a hand is meaningful.
/// </param>
public sealed record DoorReverseReadPlan(
    string Operation,
    int? PanelCount,
    DoorOperationChannel Channel,
    DoorOperationFault Fault,
    string FaultText,
    string PanelCountConflict,
    bool? HandFlipped,
    bool? FacingFlipped,
    bool HandedOperationOnARigidFamily);

/// <summary>
/// The reverse read a door needs to DEFER to the instance: its CANONICAL operation, its
/// leaf count, and its measured hand and facing.
/// </summary>
/// <remarks>
/// <b>Precedence: the native parameter WINS.</b> The brain's token is consulted only when
/// the native parameter answered nothing.
/// </remarks>
public static class DoorReverseRead
{
    /// <summary>The instance parameter the brain stamps its operation into.</summary>
    public const string FennoRaOperationParameter = "FennoRa_DoorOperation";

    /// <summary>The instance parameter the brain stamps its leaf count into.</summary>
    public const string FennoRaPanelCountParameter = "FennoRa_DoorPanelCount";

    /// <summary>
    /// Plans a door's driver body from the reverse read.
    /// </summary>
    /// <remarks>
    /// <paramref name="nativeReadError" /> carries the family-parameter READ failure. A present
    /// but unreadable <c>OperationType</c> parameter must not borrow a brain-supplied channel.
    /// </remarks>
    public static DoorReverseReadPlan Plan(
        string nativeOperationText,
        string fennoRaOperationText,
        int? fennoRaPanelCount,
        bool canFlipHand,
        bool handFlipped,
        bool canFlipFacing,
        bool facingFlipped,
        string nativeReadError = null)
    {
        // A non-empty read error ends the read on the native channel before the brain's text is
        // looked at, so a broken OperationType never borrows the FennoRa channel; a null or empty
        // error counts as no error.
        DoorReverseReadPlan read = nativeReadError is { Length: > 0 }
            ? Unread(nativeReadError, string.Empty, DoorOperationChannel.NativeParameter)
            : ReadOperation(nativeOperationText, fennoRaOperationText);

        bool rigid = !canFlipHand && !canFlipFacing;
        (int? panelCount, string conflict) = ReadPanelCount(read.PanelCount, fennoRaPanelCount);

        // Count, flips and the rigid flag are layered onto whichever read won, including Unread
        // and Nothing; a null Operation keeps the rigid flag false.
        return read with
        {
            PanelCount = panelCount,
            PanelCountConflict = conflict,
            HandFlipped = OpeningFlipRead.Measured(canFlipHand, handFlipped),
            FacingFlipped = OpeningFlipRead.Measured(canFlipFacing, facingFlipped),
            HandedOperationOnARigidFamily = rigid
                && read.Operation is { } operation
                && DoorPanelOperations.HandIsMeaningful(operation),
        };
    }

    /// <summary>
    /// The stamped leaf count: a POSITIVE <c>FennoRa_DoorPanelCount</c> wins, unless it
    /// contradicts the token's count (capped at two), which is reported as a conflict.
    /// </summary>
    static (int? panelCount, string conflict) ReadPanelCount(int? fromToken, int? stamped)
    {
        // A missing or non-positive stamp leaves the token's count alone.
        if (stamped is not >= 1)
        {
            // A null, zero or negative stamp falls here.
            return (fromToken, null);
        }

        if (fromToken is not int stated)
        {
            // No token count to check against, so the stamp stands unchecked.
            return (stamped, null);
        }

        // The stamp is capped at two before comparing: stamp 3 with token 2 agrees and keeps 3,
        // while stamp 1 with token 2 conflicts.
        if (Math.Min(stamped.Value, 2) != stated)
        {
            // On conflict the count is dropped to null rather than picking either side.
            return (null,
                $"the operation token states {stated} leaf/leaves but {FennoRaPanelCountParameter} "
                + $"states {stamped.Value}");
        }

        // On agreement the uncapped stamp is returned, not the token's count.
        return (stamped, null);
    }

    /// <summary>Native first, unconditionally — the token is consulted only for what the parameter left open.</summary>
    static DoorReverseReadPlan ReadOperation(string nativeText, string fennoRaText) =>
        Parse(nativeText, DoorOperationChannel.NativeParameter, fennoRaText)
        ?? Parse(fennoRaText, DoorOperationChannel.FennoRaParameter, null)
        ?? Nothing;

    static DoorReverseReadPlan Parse(
        string text, DoorOperationChannel channel, string userDefinedLabel)
    {
        string trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        string upper = trimmed.ToUpperInvariant();

        // Nothing was posted, so no channel may be inferred from this token.
        if (upper is "NOTDEFINED")
        {
            // NOTDEFINED, in any case, is treated like blank text so the next channel is tried.
            return null;
        }

        DoorOperationFacts facts = DoorOperationToken.Unfuse(trimmed);
        string fused = facts.Mechanism;
        // The fused token is tried first because only it carries a leaf count; the whole-text
        // match below yields no count.
        if (fused is not null && Mechanisms.TryGetValue(Fold(fused), out string mechanism))
        {
            return Stated(Labeled(mechanism, userDefinedLabel), facts.PanelCount, channel);
        }

        if (Mechanisms.TryGetValue(Fold(trimmed), out mechanism))
        {
            return Stated(mechanism, null, channel);
        }

        // Unread is non-null, so unrecognised native text stops the ?? chain in ReadOperation and
        // the brain's operation text is never tried.
        return Unread(trimmed, upper, channel);
    }

    /// <summary>
    /// A plan naming a stated mechanism, its leaf count, and the channel that stated it.
    /// </summary>
    static DoorReverseReadPlan Stated(
        string mechanism, int? panelCount, DoorOperationChannel channel) =>
        Nothing with
        {
            Operation = mechanism,
            PanelCount = panelCount,
            Channel = channel,
        };

    /// <summary>
    /// The catch-all <c>userdefined</c> class is the ONLY class a label may override: every
    /// read naming its own class keeps it.
    /// </summary>
    static string Labeled(string mechanism, string userDefinedLabel)
    {
        // Only userdefined may be replaced, and only by a label that folds to a known class, e.g.
        // native userdefined with brain text "Sliding" reads as sliding.
        if (mechanism != DoorPanelOperations.UserDefined
            || string.IsNullOrWhiteSpace(userDefinedLabel)
            || !Mechanisms.TryGetValue(Fold(userDefinedLabel), out string fused))
        {
            return mechanism;
        }

        return fused;
    }

    static DoorReverseReadPlan Unread(string raw, string upper, DoorOperationChannel channel) =>
        Nothing with
        {
            Channel = channel,
            Fault = DoorOperationToken.Undecodable.Contains(upper, StringComparer.Ordinal)
                ? DoorOperationFault.Undecodable
                : DoorOperationFault.Unrecognised,
            FaultText = raw,
        };

    /// <summary>
    /// Drops spaces, hyphens and underscores and lowercases, e.g. "Double-Acting" and "double
    /// acting" both fold to "doubleacting".
    /// </summary>
    static string Fold(string text)
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder(text.Length);
        foreach (char character in text)
        {
            if (character is ' ' or '-' or '_')
            {
                continue;
            }

            builder.Append(char.ToLowerInvariant(character));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Keys are folded so any spelling Fold normalises maps back to the canonical constant.
    /// </summary>
    static readonly Dictionary<string, string> Mechanisms =
        new(StringComparer.Ordinal)
        {
            [Fold(DoorPanelOperations.Swinging)] = DoorPanelOperations.Swinging,
            [Fold(DoorPanelOperations.DoubleActing)] = DoorPanelOperations.DoubleActing,
            [Fold(DoorPanelOperations.Sliding)] = DoorPanelOperations.Sliding,
            [Fold(DoorPanelOperations.Folding)] = DoorPanelOperations.Folding,
            [Fold(DoorPanelOperations.Revolving)] = DoorPanelOperations.Revolving,
            [Fold(DoorPanelOperations.RollingUp)] = DoorPanelOperations.RollingUp,
            [Fold(DoorPanelOperations.FixedPanel)] = DoorPanelOperations.FixedPanel,
            [Fold(DoorPanelOperations.UserDefined)] = DoorPanelOperations.UserDefined,
        };

    /// <summary>
    /// Silent channel, no fault, all values null: the result when neither parameter said anything.
    /// </summary>
    static readonly DoorReverseReadPlan Nothing =
        new(null, null, DoorOperationChannel.Silent, DoorOperationFault.None, null, null, null, null, false);
}
