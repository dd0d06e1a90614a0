using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// A command that creates or selects a wall-family host, built from layers and
/// a fixed structural core.
/// </summary>
public interface ILayeredHostCommand : IElementCommand
{
    IReadOnlyList<MaterialLayerSpec> Layers { get; }
    StatedShellCounts StatedCore { get; }
    double ThicknessMeters { get; }
    RevitName TypeName { get; }

    /// <summary>
    /// The recorded construction-class code. Empty when the command carries no
    /// construction class.
    /// </summary>
    string TypeMark => string.Empty;
}

/// <summary>
/// Type-identity comparison for layered host commands. Two commands denote the
/// same type when their thickness, core shell counts, layer materials, and
/// type name agree.
/// </summary>
public static class LayeredHostType
{
    /// <summary>Type identity: thickness, core shell counts, layer stack, and name.</summary>
    public static bool Same(ILayeredHostCommand a, ILayeredHostCommand b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        // Thickness uses double.Equals, so there is no tolerance: 0.2 and 0.2000001 differ, and
        // NaN equals NaN. Layers must match position by position, so reordered materials make
        // another type. TypeMark takes no part.
        return a.ThicknessMeters.Equals(b.ThicknessMeters)
            && a.StatedCore.Equals(b.StatedCore)
            && a.TypeName.Equals(b.TypeName)
            && a.Layers.SequenceEqual(b.Layers);
    }
}
