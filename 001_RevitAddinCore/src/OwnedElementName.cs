namespace RevitAddin.Core;

/// <summary>
/// Resolves an element id to the server key of the identity that owns it.
/// </summary>
public static class OwnedElementName
{
    /// <summary>
    /// The bound identity's server key, or <c>null</c> when the ledger holds
    /// no identity for the element or the coordinator does not report the
    /// element as a live owned element. Checked per lookup, never cached.
    /// </summary>
    /// <returns>The resolver.</returns>
    /// <exception cref="ArgumentNullException">A parameter is null.</exception>
    public static Func<long, string?> ResolverFor(ForwardApplyCoordinator coordinator, BindingLedger ledger, string documentKey)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(ledger);
        return elementId =>
        {
            // The ledger is asked first. The coordinator is consulted only for elements that have
            // a bound identity.
            var identity = ledger.IdentityForElement(elementId);
            if (identity is null) return null;
            // An identity alone is not enough. The element must still be a live owned element
            // under that identity's source name, so an element that stops being owned stops
            // resolving on the next call.
            return coordinator.OwnsLiveElement(documentKey, elementId, identity.SourceName)
                ? identity.ServerKey : null;
        };
    }
}
