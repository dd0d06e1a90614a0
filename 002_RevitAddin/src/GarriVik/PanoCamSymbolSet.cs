using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using UIComponents;

namespace GarriVik
{
    /// <summary>
    /// The pano camera symbols of one document: one family instance per panoramic image, placed at
    /// the camera position and linked to its point cloud through PanoStorage.
    /// </summary>
    public class PanoCamSymbolSet
    {
        public static readonly string FamilySymbolName = "quabevelPanoCam";

        private readonly Document m_document;
        private readonly List<PanoCamSymbol> m_symbols = new List<PanoCamSymbol>();
        private readonly HashSet<ElementId> m_highlighted = new HashSet<ElementId>();

        public PanoCamSymbolSet(Document doc)
        {
            m_document = doc;
            var storage = new PanoStorage();
            foreach (var instance in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                if (instance.Symbol?.FamilyName != FamilySymbolName)
                    continue;
                if (!storage.RetrievePanoData(instance, out var data))
                    continue;
                m_symbols.Add(new PanoCamSymbol
                {
                    ElementId = instance.Id,
                    PointCloudId = data.PointCloudInstanceId.ToElementId(),
                    Position = (instance.Location as LocationPoint)?.Point,
                    Path = data.Path
                });
            }
        }

        public IReadOnlyList<PanoCamSymbol> Symbols => m_symbols;

        public bool IsHighlighted(ElementId id) => id != null && m_highlighted.Contains(id);

        /// <summary>
        /// The symbol family ships with the add-in (assets beside the assembly); a document that
        /// lacks it gets it loaded from there. Runs in the caller's transaction, or in its own when
        /// none is open (on document open).
        /// </summary>
        public FamilySymbol EnsureSymbolFamilyVersion()
        {
            var symbol = FindSymbol();
            if (symbol != null && symbol.IsActive)
                return symbol;
            if (m_document.IsModifiable)
                return LoadAndActivate(symbol);
            using (var t = new Transaction(m_document, "Load pano symbol"))
            {
                t.Start();
                symbol = LoadAndActivate(symbol);
                t.Commit();
            }
            return symbol;
        }

        private FamilySymbol LoadAndActivate(FamilySymbol symbol)
        {
            if (symbol == null)
                symbol = new DocumentUtils(m_document).LoadFamilySymbol(FamilySymbolName);
            symbol.Activate();
            return symbol;
        }

        private FamilySymbol FindSymbol() =>
            new FilteredElementCollector(m_document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.FamilyName == FamilySymbolName);

        /// <summary>
        /// Places one symbol per image (positions in metres, in the cloud's coordinates).
        /// </summary>
        public void CreateSymbols(ElementId pointCloudInstanceId, List<PanoramaImage> images, Transform transform)
        {
            var symbol = EnsureSymbolFamilyVersion();

            var storage = new PanoStorage();
            foreach (var image in images)
            {
                var position = transform.OfPoint(image.Position.ToVector3().ToXYZ() * Globals.ScaleMetersToFeet);
                var instance = m_document.Create.NewFamilyInstance(position, symbol, StructuralType.NonStructural);
                storage.StorePanoData(instance, new PanoCamData { PointCloudInstanceId = pointCloudInstanceId.ToLongValue(), Path = image.Path });
                m_symbols.Add(new PanoCamSymbol { ElementId = instance.Id, PointCloudId = pointCloudInstanceId, Position = position, Path = image.Path });
            }
        }

        public void Highlight(ElementId symbolId)
        {
            var symbol = m_symbols.FirstOrDefault(s => s.ElementId == symbolId);
            if (symbol == null)
                return;
            symbol.SelectionCount++;
            m_highlighted.Add(symbolId);
        }

        public void Unhighlight(ElementId symbolId)
        {
            if (symbolId != null)
                m_highlighted.Remove(symbolId);
        }

        public void SetVisibility(View view, bool visible)
        {
            SetVisibility(view, m_symbols.Select(s => s.ElementId).ToList(), visible);
        }

        public void SetVisibility(View view, PointCloudInstance pointCloud, bool visible)
        {
            if (pointCloud == null)
                return;
            SetVisibility(view, m_symbols.Where(s => s.PointCloudId == pointCloud.Id).Select(s => s.ElementId).ToList(), visible);
        }

        private void SetVisibility(View view, ICollection<ElementId> ids, bool visible)
        {
            ids = ids.Where(id => m_document.GetElement(id) != null).ToList();
            if (ids.Count == 0)
                return;
            if (visible)
                view.UnhideElements(ids);
            else
                view.HideElements(ids);
        }
    }
}
