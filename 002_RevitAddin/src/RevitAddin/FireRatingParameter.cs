using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// The Revit side of the one fire-rating carrier (<see cref="FireRatingCarrier.Parameter"/>): reads it,
/// falls back to a retired carrier for an element stamped before the consolidation, and stamps it.
/// </summary>
internal static class FireRatingParameter
{
    /// <summary>A retired carrier that still holds a rating: its parameter name and its hours.</summary>
    internal readonly record struct RetiredReading(string Text, double Hours);

    /// <summary>What a migration needs of one element: its carrier now and what a retired carrier holds.</summary>
    internal sealed record MigrationRead(FireRatingReading Current, RetiredReading? Retired);

    /// <summary>The carrier alone. An element without the carrier parameter reads as Missing.</summary>
    public static FireRatingReading ReadCarrier(Element element)
    {
        ArgumentNullException.ThrowIfNull(element);
        var parameter = element.LookupParameter(FireRatingCarrier.Parameter);
        if (parameter is null) return new FireRatingReading(FireRatingState.Missing, double.NaN, string.Empty);
        return parameter.StorageType == StorageType.String
            ? FireRatingCarrier.Read(parameter.HasValue, parameter.AsString())
            : FireRatingReading.Unreadable(parameter.AsValueString() ?? string.Empty);
    }

    /// <summary>
    /// The winning carrier: the current one when it holds an answer, else the hours a retired carrier
    /// still holds (marked as from a retired parameter).
    /// </summary>
    public static FireRatingReading Read(Element element)
    {
        var current = ReadCarrier(element);
        if (current.State is not (FireRatingState.Missing or FireRatingState.Absent) || Retired(element) is not { } retired)
            return current;
        return FireRatingReading.OfHours(retired.Hours, FireRatingCarrier.Format(retired.Hours)) with { FromRetiredParameter = true };
    }

    /// <summary>The migration read of an element by id; null when the document no longer holds it.</summary>
    public static MigrationRead? ReadForMigration(Document document, long elementId)
    {
        ArgumentNullException.ThrowIfNull(document);
        return document.GetElement(new ElementId(elementId)) is { } element
            ? new MigrationRead(ReadCarrier(element), Retired(element))
            : null;
    }

    /// <summary>Writes the hours as carrier text; false when the element has no writable carrier.</summary>
    public static bool Stamp(Element element, double hours) => StampText(element, FireRatingCarrier.Format(hours));

    public static bool StampText(Element element, string text)
    {
        ArgumentNullException.ThrowIfNull(element);
        var parameter = element.LookupParameter(FireRatingCarrier.Parameter);
        return parameter is { IsReadOnly: false, StorageType: StorageType.String } && parameter.Set(text);
    }

    /// <summary>
    /// Inside the export's rollback scope: an owned element whose carrier records a clear as blank
    /// text gets the clear text, so the exported FireRating says "Not specified" instead of an empty
    /// value the exporter drops. Elements not owned keep what they hold.
    /// </summary>
    public static void PrepareClearsForExport(Document document, ILogger log, Func<long, bool> ownsElement)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(ownsElement);
        var blankClears = new FilteredElementCollector(document)
            .WhereElementIsNotElementType()
            .Where(element => ownsElement(element.Id.Value)
                && ReadCarrier(element) is { State: FireRatingState.Cleared } reading
                && reading.Text != FireRatingCarrier.ClearText)
            .ToList();
        // No transaction is opened when no owned element holds a blank clear.
        if (blankClears.Count == 0) return;
        using var transaction = RevitDocumentWriteGuard.NewTransaction(
            document, FennoRaTransactionName.For(TransactionOp.Export, "Fire rating clears for IFC"));
        if (transaction.Start() != TransactionStatus.Started)
        {
            log.Warning("[ifc-export] could not open a transaction; {Count} cleared fire ratings export blank", blankClears.Count);
            return;
        }
        var prepared = blankClears.Count(element => StampText(element, FireRatingCarrier.ClearText));
        if (transaction.Commit() != TransactionStatus.Committed)
            throw new InvalidOperationException("The cleared fire ratings could not be prepared for the IFC export.");
        log.Debug("[ifc-export] {Prepared} of {Count} cleared fire ratings export as '{Text}'",
            prepared, blankClears.Count, FireRatingCarrier.ClearText);
    }

    /// <summary>The first retired carrier, in the consolidation's order, that holds a readable rating.</summary>
    private static RetiredReading? Retired(Element element)
    {
        foreach (var name in FireRatingCarrier.RetiredParameters)
        {
            if (element.LookupParameter(name) is not { HasValue: true } parameter) continue;
            double? hours = parameter.StorageType switch
            {
                StorageType.String => FireRatingCarrier.Decode(parameter.AsString()),
                StorageType.Double => parameter.AsDouble() is var value && double.IsFinite(value) && value >= 0 ? value : null,
                _ => null,
            };
            if (hours is { } found) return new RetiredReading(name, found);
        }
        return null;
    }
}
