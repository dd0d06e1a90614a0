namespace RevitAddin;

/// <summary>Exports the open model to an IFC file and answers the IFC GlobalId of its elements.</summary>
public interface IIfcExporter
{
    /// <summary>Writes the IFC file into <paramref name="outputDir"/>; its path, or null when nothing was written.</summary>
    string? ExportToIfc(string outputDir);

    /// <summary>The GlobalId the last export gave the element, or null.</summary>
    string? GlobalIdFor(long elementId);
}
