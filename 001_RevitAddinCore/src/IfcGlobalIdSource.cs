namespace RevitAddin.Core;

public enum IfcGlobalIdSource
{
    IfcGuidParameter,
    IdentityCarrier,
    ExportId,
    Computed,
    Native,
    AdoptedUid,
    ElementParameter,
}
