using Autodesk.Revit.DB;

namespace GarriVik
{
    /// <summary>
    /// Stores an object as JSON on an element (default Quabevel schema), as the render settings do
    /// on their view.
    /// </summary>
    public static class ExtensibleStorageExtensions
    {
        public static T LoadObjectFromExtensibleStorage<T>(this Element element)
            => QuabevelExtensibleStorage.LoadObjectFromExtensibleStorage<T>(element);

        public static void SaveObjectToExtensibleStorage<T>(this Element element, T data)
            => QuabevelExtensibleStorage.SaveObjectToExtensibleStorage(element, data);
    }
}
