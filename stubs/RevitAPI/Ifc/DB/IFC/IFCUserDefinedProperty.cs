// Stand-in for Revit's API (Autodesk.Revit.DB.IFC.IFCUserDefinedProperty): one property of a
// user-defined IFC property set and the Revit parameter it is read from.
namespace Autodesk.Revit.DB.IFC;

public partial class IFCUserDefinedProperty
{
    public IFCUserDefinedProperty(string ifcPropertyName, ElementId revitPropertyId, string revitPropertyName,
        string dataType, string propertyType, string dataTypeDefined)
    {
        IFCPropertyName = ifcPropertyName ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(ifcPropertyName));
        RevitPropertyId = revitPropertyId;
        RevitPropertyName = revitPropertyName;
        DataType = dataType;
        PropertyType = propertyType;
        DataTypeDefined = dataTypeDefined;
    }

    public string IFCPropertyName { get; }
    public ElementId RevitPropertyId { get; }
    public string RevitPropertyName { get; }
    public string DataType { get; }
    public string PropertyType { get; }
    public string DataTypeDefined { get; }
}
