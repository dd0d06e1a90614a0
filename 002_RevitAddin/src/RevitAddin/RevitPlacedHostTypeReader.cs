using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Reads the compound width of a placed product's host. A missing host, or
/// an element that is not a <see cref="HostObject"/>, reads as null.
/// </summary>
internal sealed class RevitPlacedHostTypeReader : IPlacedHostTypeReader
{
    private readonly Document _doc;

    public RevitPlacedHostTypeReader(Document doc) =>
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));

    /// <summary>
    /// The host type's compound-structure width in meters. It reads as null
    /// when the host's type is not a <see cref="HostObjAttributes"/> or has
    /// no compound structure, or when Revit refuses the read.
    /// </summary>
    public double? TryGetCompoundWidthMeters(long hostElementId)
    {
        Element? hostElement = _doc.GetElement(new ElementId(hostElementId));
        // A missing element and a non-host element both read as null.
        if (hostElement is not HostObject host)
        {
            return null;
        }

        // An invalid or missing type id gives null here and falls through to the final null.
        if (_doc.GetElement(host.GetTypeId()) is HostObjAttributes hostType)
        {
            try
            {
                // Only Revit's ApplicationException family is absorbed here; any other exception
                // propagates.
                CompoundStructure? cs = hostType.GetCompoundStructure();
                if (cs is null)
                {
                    return null;
                }

                // GetWidth is in Revit internal feet, and Meters converts it.
                return RevitCreatorSupport.Meters(cs.GetWidth());
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                return null;
            }
        }

        return null;
    }
}
