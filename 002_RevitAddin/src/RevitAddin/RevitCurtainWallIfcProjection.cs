/*
 * Rewrites the GlobalId of accepted curtain walls in an exported IFC4 file so they carry the
 * identity recorded in the document's accepted checkpoint. The constructor reads that checkpoint
 * and keeps each inventory record that is owned, supported and named by a CurtainWallInstance
 * entity. It checks each one against its native wall and stores the wall's export GlobalId paired
 * with the accepted one. Project then reopens the exported file, indexes its IfcRoot instances by
 * GlobalId, gets the returned id map from CurtainIfcIdentityProjection.ProjectIds, sets each
 * curtain's GlobalId and replaces the file on disk. When the constructor collected nothing,
 * Project returns its input unchanged.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using RevitAddin.Core;
using RevitAddin.Core.Wire;

namespace RevitAddin;

internal sealed class RevitCurtainWallIfcProjection
{
    private readonly List<CurtainIfcIdentity> _curtains = [];

    internal RevitCurtainWallIfcProjection(Document document)
    {
        AcceptedCheckpoint? checkpoint = AcceptedCheckpointStorage.Read(document);
        // With no stored checkpoint, _curtains stays empty and Project does nothing.
        if (checkpoint is null) return;
        ModelSnapshot snapshot = checkpoint.Snapshot;
        // Names are compared ordinally, so case matters; entities without a name are never
        // accepted.
        HashSet<string> accepted = snapshot.Entities
            .Where(entity => entity.Type == "CurtainWallInstance" && entity.Name is not null)
            .Select(entity => entity.Name!).ToHashSet(StringComparer.Ordinal);
        foreach (var record in checkpoint.Inventory)
        {
            if (!record.Owned || !record.Supported || !accepted.Contains(record.SourceName)) continue;
            // An accepted record whose unique id resolves to nothing, to a non-wall, or to a wall
            // without a curtain grid stops the whole projection rather than being skipped.
            if (document.GetElement(record.NativeUniqueId) is not Wall native || native.CurtainGrid is null)
                throw Refuse($"Accepted curtain '{record.SourceName}' has no matching native curtain wall.");
            CurtainIfcIdentityProjection.RequireAcceptedIdentity(snapshot, record,
                 RevitIfcExporter.GlobalIdFor(native), FennoRaElementIdentity.Read(native),
                 RevitElementIdentityStamp.ReadSourceName(native), RevitElementIdentityStamp.ReadUid(native));
            // The first id is the GlobalId the exporter derives from the wall's export id, in
            // IFC's compressed GUID form; Project uses it to find the wall's root in the exported
            // file.
            _curtains.Add(new CurtainIfcIdentity(native.Id.Value,
                IfcGuidEncoder.ToIfcGuid(ExportUtils.GetExportId(document, native.Id)),
                ElementBindingIdentity.ForSnapshot(snapshot, record.SourceName).IfcGlobalId));
        }
    }

    internal IReadOnlyDictionary<string, long> Project(
        string path, IReadOnlyDictionary<string, long> exportedIds)
    {
        if (_curtains.Count == 0) return exportedIds;
        IFCFileModelOptions options = new() { SchemaName = "IFC4" };
        using IFCFile file = IFCFile.Create(options);
        file.Read(new IFCFileReadOptions { FileName = path });
        Dictionary<string, IFCAnyHandle> roots = new(StringComparer.Ordinal);
        // A duplicate GlobalId would make the lookup ambiguous. Because Text yields an empty
        // string for a missing attribute, two roots without a GlobalId also count as duplicates.
        foreach (IFCAnyHandle root in file.GetInstances("IfcRoot", true))
            if (!roots.TryAdd(Text(root, "GlobalId"), root))
                throw Refuse("The exported IFC contains a duplicate root identity.");
        // Only IfcCurtainWall roots have their Tag read; every other root gets an empty tag.
        Dictionary<string, (string Type, string Tag)> actual = roots.ToDictionary(item => item.Key,
                item => (item.Value.TypeName,
                    string.Equals(item.Value.TypeName, "IfcCurtainWall", StringComparison.OrdinalIgnoreCase)
                        ? Text(item.Value, "Tag") : ""), StringComparer.Ordinal);
        var exact = CurtainIfcIdentityProjection.ProjectIds(_curtains, actual, exportedIds);
        using (IFCTransaction transaction = new(file))
        {
            // All GlobalId edits are committed together in one transaction.
            foreach (CurtainIfcIdentity curtain in _curtains)
                roots[curtain.NativeGlobalId].SetAttribute("GlobalId", curtain.AcceptedGlobalId);
            transaction.Commit();
        }
        ReplaceExport(file, path);
        return exact;
    }

    private static void ReplaceExport(IFCFile file, string path)
    {
        // The temporary file sits beside the target, and a random suffix keeps concurrent runs
        // apart.
        string temporary = path + ".curtain-" + Guid.NewGuid().ToString("N") + ".ifc";
        try
        {
            file.Write(new IFCFileWriteOptions { FileName = temporary });
            // An absent or empty output is refused so the existing export is never overwritten
            // with nothing.
            if (!File.Exists(temporary) || new FileInfo(temporary).Length == 0)
                throw Refuse("The IFC SDK produced no identity-projected file.");
            // The file read from path is closed before the move overwrites that same path.
            file.Close();
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// A missing attribute reads as an empty string.
    /// </summary>
    private static string Text(IFCAnyHandle handle, string attribute)
        => handle.GetAttribute(attribute) is var value && value.HasValue ? value.AsString() : "";

    private static InvalidOperationException Refuse(string reason) => new(
        "Curtain wall IFC identity projection requires review: " + reason);
}
