// Stand-in for Revit's API (Autodesk.Revit.DB, Autodesk.Revit.Creation): family authoring as the system
// creators use it: a family document's FamilyManager (types and family parameters, their values and the
// element parameters bound to them), extrusions, detail curves and locked alignments.
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private static readonly ConditionalWeakTable<Document, FamilyManager> Managers = new();

        /// <summary>The family manager of a family document.</summary>
        public FamilyManager FamilyManager => IsFamilyDocument
            ? Managers.GetValue(this, document => new FamilyManager(document))
            : throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only a family document has a FamilyManager.");
    }

    public partial class FamilyManager
    {
        private readonly Document _document;
        private readonly List<FamilyParameter> _parameters = new();
        private readonly List<FamilyType> _types = new();
        private readonly Dictionary<(ElementId Element, string Key), FamilyParameter> _associations = new();
        private long _nextId = 1;

        internal FamilyManager(Document document) => _document = document;

        public FamilyParameterSet Parameters => new(_parameters);
        public FamilyType? CurrentType { get; private set; }
        public FamilyTypeSet Types => new(_types);

        public FamilyType NewType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName) || _types.Any(t => t.Name == typeName))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The type name '{typeName}' is empty or already in use.");
            var type = new FamilyType(typeName, CurrentType);
            _types.Add(type);
            CurrentType = type;
            return type;
        }

        public void RenameCurrentType(string typeName)
        {
            if (CurrentType is null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The family has no current type.");
            if (_types.Any(t => !ReferenceEquals(t, CurrentType) && t.Name == typeName))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The type name '{typeName}' is already in use.");
            CurrentType.Name = typeName;
        }

        public FamilyParameter? get_Parameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);
        public FamilyParameter? get_Parameter(BuiltInParameter parameter) => _parameters.FirstOrDefault(p => p.BuiltIn == parameter);

        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
        {
            if (get_Parameter(parameterName) is not null)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The family already has a parameter named '{parameterName}'.");
            // Only the material, text, integer and yes/no specs pick their own storage; every
            // other spec stores a double in this stub, unlike Revit, where for example
            // SpecTypeId.String.Url stores a string and SpecTypeId.Int.NumberOfPoles an integer.
            var storage = Equals(specTypeId, SpecTypeId.Reference.Material) ? StorageType.ElementId
                : Equals(specTypeId, SpecTypeId.String.Text) ? StorageType.String
                : Equals(specTypeId, SpecTypeId.Int.Integer) || Equals(specTypeId, SpecTypeId.Boolean.YesNo) ? StorageType.Integer
                : StorageType.Double;
            // The first parameter added gets the id -100001 and the next -100002, ids of no
            // element in the document, unlike Revit, where a family parameter the user adds takes
            // the id of its ParameterElement.
            var parameter = new FamilyParameter(new ElementId(-100000 - _nextId++), parameterName, BuiltInParameter.INVALID, storage, isInstance, specTypeId);
            _parameters.Add(parameter);
            return parameter;
        }

        /// <summary>A built-in family parameter the family's template carries (e.g. its structural width).</summary>
        internal FamilyParameter AddBuiltIn(BuiltInParameter builtIn, string name, StorageType storageType, bool isInstance = false)
        {
            var parameter = new FamilyParameter(new ElementId(builtIn), name, builtIn, storageType, isInstance, null);
            _parameters.Add(parameter);
            return parameter;
        }

        public void Set(FamilyParameter familyParameter, double value) => Write(familyParameter, StorageType.Double, value);
        public void Set(FamilyParameter familyParameter, int value) => Write(familyParameter, StorageType.Integer, value);
        public void Set(FamilyParameter familyParameter, string value) => Write(familyParameter, StorageType.String, value);
        public void Set(FamilyParameter familyParameter, ElementId value) => Write(familyParameter, StorageType.ElementId, value);

        private void Write(FamilyParameter parameter, StorageType storageType, object value)
        {
            ArgumentNullException.ThrowIfNull(parameter);
            if (!_parameters.Contains(parameter)) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter is not a parameter of this family.");
            if (parameter.IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException($"The parameter '{parameter.Definition.Name}' is read-only.");
            if (parameter.StorageType != storageType) throw new Autodesk.Revit.Exceptions.ArgumentException($"The parameter '{parameter.Definition.Name}' does not store {storageType}.");
            // With no current type this stub makes one named after the document's title and writes
            // to it, unlike Revit, which throws InvalidOperationException when the family has no
            // current type.
            if (CurrentType is null) NewType(_document.Title);
            CurrentType!.Values[parameter.Id] = value;
            // The element parameters bound to this family parameter follow its value.
            foreach (var ((elementId, key), bound) in _associations)
                if (ReferenceEquals(bound, parameter) && _document.GetElement(elementId) is { } element && element.FindSlot(key) is { } slot)
                    element.WriteSlot(slot with { Value = value });
        }

        public FamilyParameter? GetAssociatedFamilyParameter(Parameter elementParameter)
        {
            ArgumentNullException.ThrowIfNull(elementParameter);
            return _associations.TryGetValue((elementParameter.Element.Id, elementParameter.Key), out var bound) ? bound : null;
        }

        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter? familyParameter)
        {
            ArgumentNullException.ThrowIfNull(elementParameter);
            var key = (elementParameter.Element.Id, elementParameter.Key);
            if (familyParameter is null)
            {
                _associations.Remove(key);
                return;
            }
            if (!_parameters.Contains(familyParameter)) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter is not a parameter of this family.");
            if (familyParameter.StorageType != elementParameter.StorageType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parameters store different kinds of value.");
            _associations[key] = familyParameter;
            if (CurrentType?.Values.TryGetValue(familyParameter.Id, out object? value) == true && elementParameter.Element.FindSlot(elementParameter.Key) is { } slot)
                elementParameter.Element.WriteSlot(slot with { Value = value });
        }
    }

    public partial class Parameter
    {
        internal string Key => _key;
    }

    public partial class FamilyParameter
    {
        internal FamilyParameter(ElementId id, string name, BuiltInParameter builtIn, StorageType storageType, bool isInstance, ForgeTypeId? spec)
        {
            Id = id;
            BuiltIn = builtIn;
            StorageType = storageType;
            IsInstance = isInstance;
            Definition = new InternalDefinition(name, builtIn, storageType);
            Spec = spec;
        }

        public ElementId Id { get; } = ElementId.InvalidElementId;
        public Definition Definition { get; } = null!;
        public StorageType StorageType { get; }
        public bool IsInstance { get; }
        public bool IsReadOnly { get; internal set; }
        internal BuiltInParameter BuiltIn { get; }
        internal ForgeTypeId? Spec { get; }
    }

    public partial class FamilyType
    {
        internal FamilyType(string name, FamilyType? copyOf)
        {
            Name = name;
            if (copyOf is not null) foreach (var pair in copyOf.Values) Values[pair.Key] = pair.Value;
        }

        public string Name { get; internal set; }
        internal Dictionary<ElementId, object> Values { get; } = new();
        public bool HasValue(FamilyParameter familyParameter) => Values.ContainsKey(familyParameter.Id);
        public double? AsDouble(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter.Id, out object? v) && v is double d ? d : null;
        public ElementId? AsElementId(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter.Id, out object? v) ? v as ElementId : null;
        public string? AsString(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter.Id, out object? v) ? v as string : null;
    }

    public partial class FamilyParameterSet : IEnumerable<FamilyParameter>
    {
        private readonly List<FamilyParameter> _items;
        internal FamilyParameterSet(IEnumerable<FamilyParameter> items) => _items = items.ToList();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<FamilyParameter> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class FamilyTypeSet : IEnumerable<FamilyType>
    {
        private readonly List<FamilyType> _items;
        internal FamilyTypeSet(IEnumerable<FamilyType> items) => _items = items.ToList();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<FamilyType> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A form of a family (extrusion, sweep...).</summary>
    public partial class GenericForm : Element
    {
        protected GenericForm() { }
        public bool IsSolid { get => Get<bool>("IsSolid"); set => Set("IsSolid", value); }
    }

    /// <summary>An extrusion of a profile from its sketch plane: holds the profile, the plane and the depth.</summary>
    public partial class Extrusion : GenericForm
    {
        protected Extrusion() { }

        public SketchPlane Sketch => (SketchPlane)Document.GetElement(Get<ElementId>("SketchPlaneId")!)!;
        public double StartOffset { get => Get<double>("StartOffset"); set => Set("StartOffset", value); }
        public double EndOffset { get => Get<double>("EndOffset"); set => Set("EndOffset", value); }

        internal static Extrusion Make(Document document, bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            var extrusion = document.AddElement(new Extrusion(), BuiltInCategory.OST_GenericModel);
            extrusion.Data["Name"] = "Extrusion";
            extrusion.Data["IsSolid"] = isSolid;
            extrusion.Data["SketchPlaneId"] = sketchPlane.Id;
            extrusion.Data["Profile"] = profile.Select(loop => loop.Select(c => c.Clone()).ToArray()).ToArray();
            extrusion.Data["StartOffset"] = 0.0;
            extrusion.Data["EndOffset"] = end;
            extrusion.DeclareParameter(BuiltInParameter.MATERIAL_ID_PARAM, StorageType.ElementId, ElementId.InvalidElementId, name: "Material");
            return extrusion;
        }

        internal override IEnumerable<GeometryObject> BuildGeometry(Options options)
        {
            Curve[][] profile = Get<Curve[][]>("Profile") ?? Array.Empty<Curve[]>();
            if (profile.Length == 0 || EndOffset - StartOffset <= 0) yield break;
            XYZ normal = Sketch.GetPlane().Normal;
            var loops = profile.Select(loop => CurveLoop.Create(loop.Select(c => c.CreateTransformed(Transform.CreateTranslation(normal * StartOffset))).ToList())).ToList();
            yield return GeometryCreationUtilities.CreateExtrusionGeometry(loops, normal, EndOffset - StartOffset);
        }
    }

    /// <summary>A line drawn in one view only.</summary>
    public partial class DetailCurve : CurveElement
    {
        protected DetailCurve() { }

        internal static DetailCurve Make(Document document, View view, Curve curve)
        {
            var detail = document.AddElement(new DetailCurve(), BuiltInCategory.OST_Lines);
            detail.Data["Name"] = "Detail Lines";
            detail.Data["OwnerViewId"] = view.Id;
            detail.Data[LocationCurve.CurveKey] = curve.Clone();
            return detail;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class FamilyItemFactory
    {
        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            ArgumentNullException.ThrowIfNull(profile);
            ArgumentNullException.ThrowIfNull(sketchPlane);
            // Only an empty profile or an empty loop is refused here; whether each loop is closed
            // is not checked, unlike Revit, which cannot make an extrusion from an open loop.
            if (profile.IsEmpty || profile.Any(loop => loop.IsEmpty))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile has no closed loop.");
            return Extrusion.Make(_document, isSolid, profile, sketchPlane, end);
        }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            ArgumentNullException.ThrowIfNull(view);
            ArgumentNullException.ThrowIfNull(geometryCurve);
            if (!geometryCurve.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve must be bound.");
            return DetailCurve.Make(_document, view, geometryCurve);
        }

        /// <summary>An alignment between two references in a view: a dimension that locks them together.</summary>
        public Dimension NewAlignment(View view, Reference reference1, Reference reference2)
        {
            ArgumentNullException.ThrowIfNull(view);
            if (reference1 is null || reference2 is null)
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("An alignment needs two references.");
            var references = new ReferenceArray();
            references.Append(reference1);
            references.Append(reference2);
            // The dimension's line is always the unit line from the origin along X, whatever the
            // references are, unlike Revit, where the alignment lies at the aligned geometry.
            return Dimension.Make(_document, view, Line.CreateBound(XYZ.Zero, XYZ.BasisX), references);
        }
    }
}
