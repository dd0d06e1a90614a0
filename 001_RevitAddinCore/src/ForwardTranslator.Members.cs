namespace RevitAddin.Core;

// Members the ForwardTranslator pieces call that no piece held, written from their callers.
public static partial class ForwardTranslator
{
    /// <summary>
    /// An element Revit draws from a sketched boundary (floor, roof, ceiling, toposolid): on an
    /// update it is given fresh sketch lines rather than edited in place.
    /// </summary>
    private static bool IsSketchedHost(this IElementCommand command) =>
        command is CreateFloorCommand or CreateRoofCommand or CreateCeilingCommand or CreateToposolidCommand;
}
