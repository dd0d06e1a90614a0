using System;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin
{
    /// <summary>
    /// Writes an opening's mark to Revit's Mark parameter and mirrors it into the
    /// <see cref="IfcTagParameter"/> shared parameter, which the IFC export reads as the opening's tag.
    /// </summary>
    internal static class OpeningMark
    {
        /// The shared instance parameter the IFC export reads as an opening's tag.
        public const string IfcTagParameter = "IfcTag";

        /// <summary>Writes the mark and its IFC tag mirror, and warns about whichever did not take.</summary>
        public static bool Set(Element element, string mark, Serilog.ILogger log, string label)
        {
            // Mark is written first, and the result reports Mark alone. A failed IfcTag write is
            // only logged.
            var wrote = WriteText(element, element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK), mark);
            if (!wrote)
                log.Warning("forward apply: Mark did not take on {Label} ({Id}) — parameter absent, read-only or "
                    + "refused; Revit's own Mark now differs from the DSL mark", label, element.Id.Value);
            if (!WriteText(element, element.LookupParameter(IfcTagParameter), mark))
                log.Warning("forward apply: {Parameter} did not take on {Label} ({Id}) — parameter absent, read-only, "
                    + "refused, or not bound to this category; the IFC export will carry the ElementId instead "
                    + "of the mark", IfcTagParameter, label, element.Id.Value);
            return wrote;
        }

        /// <summary>
        /// An instance's own mark: null where the element does not bear the parameter, and <c>""</c>
        /// where the parameter is there but holds no value.
        /// </summary>
        public static string Read(Element element)
        {
            var parameter = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            // AsString gives null for an unset value; that becomes "" so it stays distinct from a
            // missing parameter.
            return parameter is null ? null : parameter.AsString() ?? string.Empty;
        }

        /// <summary>Whether the element's Mark and its IFC tag mirror both read <paramref name="mark"/>.</summary>
        public static bool Carries(Element element, string mark)
            => Read(element) == mark && ReadIfcTag(element) == mark;

        /// <summary>
        /// The element's <see cref="IfcTagParameter"/>: <c>null</c> where the parameter is absent or not
        /// text, <c>""</c> where it is there but empty — the same shape as <see cref="Read"/>.
        /// </summary>
        public static string ReadIfcTag(Element element)
        {
            var parameter = element.LookupParameter(IfcTagParameter);
            // A non-text IfcTag reads as null, so Carries is false for it whatever the mark.
            return parameter is not null && parameter.StorageType == StorageType.String
                ? parameter.AsString() ?? string.Empty
                : null;
        }

        /// <summary>
        /// Fills <see cref="IfcTagParameter"/> from Mark on every <b>Lanlafen AI-owned</b> door and window
        /// whose tag doesn't already agree with Mark — returns how many agree afterwards.
        /// </summary>
        public static int MirrorMarkIntoIfcTag(Document doc, Serilog.ILogger log)
        {
            // Doors and windows, wherever they are hosted.
            var candidates = new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(new[]
                {
                    BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows,
                }))
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(IsFennoRaOwned)
                .ToList();
            // No transaction is opened when no owned openings exist.
            if (candidates.Count == 0) return 0;

            using var tx = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(
                TransactionOp.Mark, "Opening IfcTag"));
            if (tx.Start() != TransactionStatus.Started)
            {
                log.Warning("[opening-mark] could not open a transaction — IfcTag not mirrored; the export carries ElementIds");
                return 0;
            }
            var agreeing = 0;
            foreach (var instance in candidates)
            {
                // An absent Mark is mirrored as an empty tag, so the two still agree.
                var mark = Read(instance) ?? string.Empty;
                // The write happens only where the tag disagrees, so openings that already agree
                // are not touched.
                if (ReadIfcTag(instance) == mark || WriteText(instance, instance.LookupParameter(IfcTagParameter), mark))
                    agreeing++;
                else
                    log.Warning("[opening-mark] {Parameter} did not take on {Category} {Id} — its IFC Tag will be the ElementId",
                        IfcTagParameter, instance.Category?.Name, instance.Id.Value);
            }
            // A failed commit throws, and the count gathered inside the transaction is not
            // returned.
            var status = tx.Commit();
            if (status != TransactionStatus.Committed)
                throw new InvalidOperationException(RevitCreatorSupport.DescribeRollback(tx, status));
            log.Information("[opening-mark] {Count} of {Total} owned opening(s) carry their Mark in {Parameter}",
                agreeing, candidates.Count, IfcTagParameter);
            return agreeing;
        }

        /// <summary>
        /// Whether the instance carries Lanlafen AI's identity stamp with a source name.
        /// </summary>
        static bool IsFennoRaOwned(FamilyInstance instance)
            => !string.IsNullOrEmpty(RevitElementIdentityStamp.ReadSourceName(instance));

        /// <summary>
        /// A missing parameter counts as a failed write, not an error.
        /// </summary>
        static bool WriteText(Element element, Parameter parameter, string value)
            => parameter is not null && SharedParameterStamping.SetText(element, parameter, value);
    }
}
