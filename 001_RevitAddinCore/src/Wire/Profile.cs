namespace RevitAddin.Core.Wire;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

/// A closed 2D shape, the subtype hierarchy for IfcProfileDef. This base class serialises with no discriminator of its own (cf IfcProfileDef.json). (This and its subtypes have many synonyms in English, such as "section", if you're handling natural language).
public sealed record Profile : WireEntityData;
