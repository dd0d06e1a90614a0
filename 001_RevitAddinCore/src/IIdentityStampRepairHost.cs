namespace RevitAddin.Core;

/// <summary>The host side of identity stamp repairs: reads an element's stamp and rewrites a refused one.</summary>
public interface IIdentityStampRepairHost
{
    /// <summary>The identity stamp the element carries now, or null when it cannot be read.</summary>
    LiveIdentityStamp? ReadIdentityStamp(long elementId);

    /// <summary>Writes the intended identity stamp onto the target element.</summary>
    IdentityStampAttempt RepairIdentityStamp(IdentityStampTarget target);

    /// <summary>The repairs this host has made and still owes.</summary>
    IdentityStampRepairs IdentityRepairs { get; }
}
