// Stand-in for Revit's API (Autodesk.Revit.DB): ids of the kinds (specs) of parameter values.
namespace Autodesk.Revit.DB;

public static partial class SpecTypeId
{
    public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
    public static ForgeTypeId Area { get; } = new("autodesk.spec.aec:area-2.0.0");
    public static ForgeTypeId Volume { get; } = new("autodesk.spec.aec:volume-2.0.0");
    public static ForgeTypeId Angle { get; } = new("autodesk.spec.aec:angle-2.0.0");
    public static ForgeTypeId Number { get; } = new("autodesk.spec.aec:number-2.0.0");

    public static partial class String
    {
        public static ForgeTypeId Text { get; } = new("autodesk.spec:spec.string-2.0.0");
    }

    public static partial class Int
    {
        public static ForgeTypeId Integer { get; } = new("autodesk.spec:spec.int64-2.0.0");
    }

    public static partial class Boolean
    {
        public static ForgeTypeId YesNo { get; } = new("autodesk.spec:spec.bool-1.0.0");
    }

    public static partial class Reference
    {
        public static ForgeTypeId Material { get; } = new("autodesk.spec.aec:reference.material-1.0.0");
    }
}
