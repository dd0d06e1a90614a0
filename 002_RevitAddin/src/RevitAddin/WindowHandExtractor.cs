using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Records each window's hand flip on the window, immediately before an export, so a window the
/// human mirrored in Revit stays mirrored when the model comes back. The flip is read from
/// <c>HandFlipped</c> and written to <c>FennoRa_WindowHand</c> when the window is flipped or was
/// stamped flipped before (<see cref="OpeningStampRead.WindowHandStamp"/>).
/// </summary>
public sealed class WindowHandExtractor
{
    private readonly Document _doc;
    private readonly ILogger _log;

    public WindowHandExtractor(Document doc, ILogger log)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Stamps the placed windows and returns how many were stamped.</summary>
    public int StampHands()
    {
        var windows = new FilteredElementCollector(_doc)
            .OfCategory(BuiltInCategory.OST_Windows)
            .OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .ToList();
        if (windows.Count == 0)
        {
            return 0;
        }

        using var tx = RevitDocumentWriteGuard.NewTransaction(
            _doc,
            FennoRaTransactionName.For(TransactionOp.Setup, "Window Hand", null));
        if (tx.Start() != TransactionStatus.Started)
        {
            _log.Warning("[window-hand] could not open a transaction — skipping window hand stamp");
            return 0;
        }

        int stamped = 0, refused = 0;
        foreach (var window in windows)
        {
            // Null: nothing to write; false: the write was refused.
            switch (RevitOpeningCreator.StampWindowHand(window))
            {
                case true: stamped++; break;
                case false: refused++; break;
            }
        }

        var status = tx.Commit();
        if (status != TransactionStatus.Committed)
        {
            throw new InvalidOperationException(RevitCreatorSupport.DescribeRollback(tx, status));
        }
        _log.Information("[window-hand] stamped {Stamped} window(s) from Revit", stamped);
        if (refused > 0)
        {
            _log.Warning("[window-hand] {Refused} window(s) refused the hand stamp; their flip is lost on the round trip", refused);
        }
        return stamped;
    }
}
