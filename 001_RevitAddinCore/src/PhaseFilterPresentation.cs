namespace RevitAddin.Core;

/// <summary>How a phase filter presents elements of one phase status.</summary>
public enum PhaseFilterPresentation
{
    /// <summary>Shown by category (Revit's "By Category").</summary>
    Shown,
    /// <summary>Shown with the phase's graphic overrides.</summary>
    ShownOverridden,
    /// <summary>Not displayed.</summary>
    NotShown,
}
