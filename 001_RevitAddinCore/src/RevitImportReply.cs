using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The bridge's reply to one import request, carrying the admission
/// receipt that the pre-send contract requires to be logged — it doubles
/// as a model version this document revision already observed.
/// </summary>
public sealed record RevitImportReply(
    ImportRevitResult Result,
    ModelReceipt Receipt);
