using System;

namespace RevitAddin
{
    /// <summary>
    /// Marks a method or class that uses Revit API members newer than the oldest Revit this add-in
    /// runs on.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, Inherited = false)]
    internal sealed class NewerRevitApiAttribute : Attribute
    {
    }
}
