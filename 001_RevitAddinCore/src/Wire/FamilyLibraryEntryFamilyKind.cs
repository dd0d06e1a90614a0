/*
 * Library family kind, System or Loadable, serialized through its converter.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(FamilyLibraryEntryFamilyKindJsonConverter))]
public enum FamilyLibraryEntryFamilyKind
{
    System,
    Loadable,
}
