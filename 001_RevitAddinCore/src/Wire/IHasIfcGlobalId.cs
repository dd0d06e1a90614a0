/*
 * Get-only interfaces expose an IfcGlobalId and created and demolished phase strings on
 * implementers; the MepDomain enum beside them uses its own JSON converter.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public interface IHasIfcGlobalId {
    string IfcGlobalId { get; }
}

public interface IHasPhaseCreated {
    string PhaseCreated { get; }
}

public interface IHasPhaseDemolished {
    string PhaseDemolished { get; }
}

[JsonConverter(typeof(MepDomainJsonConverter))]
public enum MepDomain {
    Hvac,
    Piping,
    Electrical,
    CableTrayConduit,
}
