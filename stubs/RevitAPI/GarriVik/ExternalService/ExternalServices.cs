// Stand-in for Revit's API (Autodesk.Revit.DB.ExternalService): the ids of the host's built-in services.
namespace Autodesk.Revit.DB.ExternalService;

public static partial class ExternalServices
{
    public static partial class BuiltInExternalServices
    {
        public static ExternalServiceId DirectContext3DService { get; } = new(new Guid("8E0A0D1A-7B5F-4C3E-9F0E-3A8B2B7C1D01"));
    }
}
