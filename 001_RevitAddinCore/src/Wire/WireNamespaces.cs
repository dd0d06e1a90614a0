// The namespaces that files of this project import (`using`) but no file declares, and from which
// those files take no type: declared here, empty, so the imports resolve.
// RevitAddin.Core.Wire.Validation: MemberInstance.cs; .Options: Commands.cs; .Elements:
// ForwardApplyCoordinator.cs; RevitAddin.Core.Serialization: WireEntityData.cs,
// GeneratedWire.Remove.cs; .Json: StraightStairFlightWire.cs, CreateRailingCommand.cs; .Geometry:
// StraightStairFlightWire.cs; .Common: BeamInstance.cs.

namespace RevitAddin.Core.Wire.Validation { }

namespace RevitAddin.Core.Wire.Options { }

namespace RevitAddin.Core.Wire.Elements { }

namespace RevitAddin.Core.Serialization { }

namespace RevitAddin.Core.Json { }

namespace RevitAddin.Core.Geometry { }

namespace RevitAddin.Core.Common { }
