// Stand-in for Revit's API (Autodesk.Revit.DB.Structure): structural sections of framing types, the
// section shape a family declares, and the join-at-end switches of framing (StructuralFramingUtils).
using Autodesk.Revit.DB.Structure.StructuralSections;

namespace Autodesk.Revit.DB.Structure.StructuralSections
{
    /// <summary>A structural section: what a framing type's cross section is.</summary>
    public partial class StructuralSection
    {
        internal StructuralSection(StructuralSectionShape shape) => StructuralSectionShape = shape;
        public StructuralSectionShape StructuralSectionShape { get; }
    }

    public partial class StructuralSectionIWideFlange : StructuralSection
    {
        public StructuralSectionIWideFlange() : base(StructuralSectionShape.IWideFlange) { }
    }

    public partial class StructuralSectionIParallelFlange : StructuralSection
    {
        public StructuralSectionIParallelFlange() : base(StructuralSectionShape.IParallelFlange) { }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Family
    {
        /// <summary>The section shape the family declares; NotDefined until set.</summary>
        public StructuralSectionShape StructuralSectionShape
        {
            get => Get<StructuralSectionShape?>("StructuralSectionShape") ?? StructuralSectionShape.NotDefined;
            set => Set("StructuralSectionShape", value);
        }
    }

    public partial class FamilySymbol
    {
        /// <summary>A type can carry a section when its family declares a section shape.</summary>
        public bool CanHaveStructuralSection() => Family.StructuralSectionShape != StructuralSectionShape.NotDefined;

        /// <summary>The section of this type: the one set on it, else one of its family's shape.</summary>
        public StructuralSection? GetStructuralSection()
            => Get<StructuralSection>("StructuralSection")
               ?? (Family.StructuralSectionShape switch
               {
                   StructuralSectionShape.NotDefined => null,
                   StructuralSectionShape.IWideFlange => new StructuralSectionIWideFlange(),
                   StructuralSectionShape.IParallelFlange => new StructuralSectionIParallelFlange(),
                   var shape => new StructuralSection(shape),
               });

        public void SetStructuralSection(StructuralSection section) => Set("StructuralSection", section);
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public static partial class StructuralFramingUtils
    {
        /// <summary>Whether the framing end (0 start, 1 end) joins other framing; true until disallowed.</summary>
        public static bool IsJoinAllowedAtEnd(FamilyInstance familyInstance, int end)
        {
            Check(familyInstance, end);
            return !familyInstance.Get<bool>("JoinDisallowed:" + end);
        }

        public static void DisallowJoinAtEnd(FamilyInstance familyInstance, int end)
        {
            Check(familyInstance, end);
            familyInstance.Set("JoinDisallowed:" + end, true);
        }

        public static void AllowJoinAtEnd(FamilyInstance familyInstance, int end)
        {
            Check(familyInstance, end);
            familyInstance.Set("JoinDisallowed:" + end, false);
        }

        private static void Check(FamilyInstance familyInstance, int end)
        {
            ArgumentNullException.ThrowIfNull(familyInstance);
            if (end is not (0 or 1)) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(end));
        }
    }
}
