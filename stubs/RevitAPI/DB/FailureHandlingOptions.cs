// Stand-in for Revit's API (Autodesk.Revit.DB): how a transaction handles its failures on commit.
namespace Autodesk.Revit.DB;

public partial class FailureHandlingOptions
{
    internal FailureHandlingOptions() { }

    internal IFailuresPreprocessor? Preprocessor { get; private set; }
    internal ITransactionFinalizer? Finalizer { get; private set; }
    internal bool ClearAfterRollback { get; private set; }
    internal bool DelayedMiniWarnings { get; private set; }
    internal bool ForcedModalHandling { get; private set; } = true;

    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor? preprocessor) { Preprocessor = preprocessor; return this; }
    public IFailuresPreprocessor? GetFailuresPreprocessor() => Preprocessor;
    public FailureHandlingOptions SetTransactionFinalizer(ITransactionFinalizer? finalizer) { Finalizer = finalizer; return this; }
    public ITransactionFinalizer? GetTransactionFinalizer() => Finalizer;
    public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { ClearAfterRollback = clearAfterRollback; return this; }
    public bool GetClearAfterRollback() => ClearAfterRollback;
    public FailureHandlingOptions SetDelayedMiniWarnings(bool delayed) { DelayedMiniWarnings = delayed; return this; }
    public FailureHandlingOptions SetForcedModalHandling(bool forced) { ForcedModalHandling = forced; return this; }

    internal FailureHandlingOptions Copy() => (FailureHandlingOptions)MemberwiseClone();
}
