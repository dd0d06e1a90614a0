/*
 * Builds a FamilyLibrary from system type facts, loadable symbol facts and optional levels. Shape
 * maps each fact to a wire entry, converting parameter values to JsonElement through ToWireParams
 * and filling absent collections with shared empty instances. It then sorts entries and levels, so
 * input order matters only among ties. System entries never get a host or writable-parameter list,
 * and loadable entries never get layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;
#nullable enable

/// <summary>
/// Pure shaper that merges parsed Revit source facts into the normative
/// <see cref="FamilyLibrary"/>. It performs no Revit API calls and no file I/O.
/// </summary>
public static class FamilyLibraryShaper
{
    /// <summary>The library source marker for extractor-produced Revit facts.</summary>
    public const string SourceRevit = "revit";

    /// <summary>
    /// Merges system types and loadable symbols into a deterministic family library.
    /// In-place loadable symbols are skipped by the shaper as a second IR-boundary guard.
    /// </summary>
    public static FamilyLibrary Shape(
        IReadOnlyList<SystemTypeFact> systemTypes,
        IReadOnlyList<LoadableSymbolFact> loadableSymbols,
        IReadOnlyList<LevelEntry>? levels = null)
    {
        ArgumentNullException.ThrowIfNull(systemTypes);
        ArgumentNullException.ThrowIfNull(loadableSymbols);

        // Capacity is only an upper bound, because skipped in-place symbols make the final list
        // shorter.
        var entries = new List<FamilyLibraryEntry>(systemTypes.Count + loadableSymbols.Count);

        foreach (var fact in systemTypes)
        {
            entries.Add(new FamilyLibraryEntry
            {
                Category = fact.Category,
                FamilyKind = FamilyLibraryEntryFamilyKind.System,
                Family = fact.Family,
                TypeName = fact.TypeName,
                IfcType = fact.IfcType,
                Host = null,
                IsDefault = fact.IsDefault,
                Params = ToWireParams(fact.Params) ?? EmptyParams,
                PropertySets = EmptyPropertySets,
                ParamsWritable = null,
                Layers = fact.Layers ?? EmptyLayers,
            });
        }

        foreach (var fact in loadableSymbols)
        {
            // In-place symbols are dropped here even if an earlier stage let them through, so they
            // never reach the library.
            if (fact.IsInPlace)
            {
                continue;
            }

            entries.Add(new FamilyLibraryEntry
            {
                Category = fact.Category,
                FamilyKind = FamilyLibraryEntryFamilyKind.Loadable,
                Family = fact.Family,
                TypeName = fact.TypeName,
                IfcType = fact.IfcType,
                Host = fact.Host,
                IsDefault = fact.IsDefault,
                Params = ToWireParams(fact.Params) ?? EmptyParams,
                PropertySets = EmptyPropertySets,
                ParamsWritable = fact.ParamsWritable,
                Layers = EmptyLayers,
            });
        }

        // Ordinal comparison orders by character code, so "Walls" sorts before "doors". OrderBy is
        // stable, so entries that share both category and family keep their input order: system
        // types come before loadable symbols, and type name plays no part in the order.
        var orderedEntries = entries
            .OrderBy(entry => entry.Category, System.StringComparer.Ordinal)
            .ThenBy(entry => entry.Family, System.StringComparer.Ordinal)
            .ToList();
        // A null levels list yields an empty list, and levels with equal elevation keep their
        // input order.
        var orderedLevels = (levels ?? System.Array.Empty<LevelEntry>())
            .OrderBy(level => level.ElevationM)
            .ToList();

        return new FamilyLibrary
        {
            Source = SourceRevit,
            Entries = orderedEntries,
            Levels = orderedLevels,
        };
    }

    private static IReadOnlyDictionary<string, JsonElement>? ToWireParams(
        IReadOnlyDictionary<string, object>? parameters)
    {
        if (parameters is null)
        {
            return null;
        }
        // Each value is serialized with the default JsonSerializer options, so its JSON shape
        // follows the runtime type of the boxed object.
        return parameters.ToDictionary(pair => pair.Key, pair => JsonSerializer.SerializeToElement(pair.Value));
    }

    /// <summary>
    /// These read-only empty instances are shared by every entry that lacks the data, so
    /// serialization writes an empty object or array instead of null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, JsonElement> EmptyParams =
        new Dictionary<string, JsonElement>(0);
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> EmptyPropertySets =
        new Dictionary<string, IReadOnlyDictionary<string, JsonElement>>(0);
    private static readonly IReadOnlyList<LayerEntry> EmptyLayers = System.Array.Empty<LayerEntry>();
}
