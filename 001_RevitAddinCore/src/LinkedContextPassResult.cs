using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// One host pass's result for the linked contexts: the registry, a notice, and the number of
/// links that failed transiently.
/// </summary>
/// <param name="FeatureOff">
/// The feature was switched off for this pass.
/// </param>
public sealed record LinkedContextPassResult(bool FeatureOff, LinkedContextRegistry? Registry, string? Notice, int TransientLinks = 0);
