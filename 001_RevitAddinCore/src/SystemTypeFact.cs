using System.Collections.Generic;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// System type extracted from a Revit source file. Names the Revit category, the system
/// family, the type name, and the host IFC class.
/// </summary>
/// <param name="Params">
/// Type-level parameter values keyed by parameter name; <c>null</c> when none were read.
/// </param>
/// <param name="Layers">
/// Material layer stack (core wall types). Null when none.
/// </param>
public sealed record SystemTypeFact(
    string Category,
    string Family,
    string TypeName,
    string IfcType,
    bool IsDefault = false,
    IReadOnlyDictionary<string, object>? Params = null,
    IReadOnlyList<LayerEntry>? Layers = null);

/// <summary>
/// Loadable family symbol extracted from a Revit source file. In-place families are
/// intentionally rejected downstream.
/// </summary>
/// <param name="Params">
/// Symbol-level parameter values; <c>null</c> when none were read.
/// </param>
/// <param name="ParamsWritable">
/// Names of the parameters that are instance-settable; <c>null</c> when none were read.
/// Lets the client decide which surfaced params an override would accept.
/// </param>
public sealed record LoadableSymbolFact(
    string Category,
    string Family,
    string TypeName,
    string IfcType,
    string? Host = null,
    bool IsInPlace = false,
    bool IsDefault = false,
    IReadOnlyDictionary<string, object>? Params = null,
    IReadOnlyList<string>? ParamsWritable = null);
