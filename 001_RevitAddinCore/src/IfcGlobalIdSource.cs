namespace RevitAddin.Core;

public enum IfcGlobalIdSource
{
    IfcGuidParameter,
    IdentityCarrier,
    ExportId,
    // The exporter's and the GUID index's names for the same three sources.
    Native = IfcGuidParameter,
    ElementParameter = IfcGuidParameter,
    AdoptedUid = IdentityCarrier,
    Computed = ExportId,
}
