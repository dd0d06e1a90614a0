/*
 * Keeps room plan circuits for one document, keyed by level and phase, and drops them when an edit
 * might change room topology. Static fields tie the cache to a document and to its room boundary
 * and volume settings. Reset clears everything, Invalidate clears only for the cached document,
 * and Observe checks each committed change and resets unless the settings are unchanged and every
 * added or modified element is of a kind that passes its test.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Exceptions;
using RevitAddin.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin;

/// <summary>
/// Room circuit topology cached for one Revit document. Edits that may affect room topology invalidate it.
/// </summary>
internal static class RevitRoomCircuitCache
{
	private static Document? _document;
	private static RevitNativeEffectAudit? _audit;
	private static (SpatialElementBoundaryLocation Location, bool ComputeVolumes)? _roomSettings;

	internal static int TopologyCollectionCount { get; private set; }

	internal static void Reset()
	{
		Indices.Clear();
		_document = null;
		_audit = null;
		_roomSettings = null;
	}

	internal static void Invalidate(Document document)
	{
		if (ReferenceEquals(document, _document)) Reset();
	}

	internal static void Observe(
		Document document,
		global::Autodesk.Revit.DB.Events.UndoOperation operation,
		IReadOnlyCollection<long> added,
		IReadOnlyCollection<long> modified,
		IReadOnlyCollection<long> deleted)
	{
		// Changes to any other document leave this cache untouched.
		if (!ReferenceEquals(document, _document)) return;
		// Undo, redo or any deletion resets at once.
		if (operation != global::Autodesk.Revit.DB.Events.UndoOperation.TransactionCommitted || deleted.Count != 0)
		{
			Reset();
			return;
		}
		var priorSettings = _roomSettings;
		(SpatialElementBoundaryLocation Location, bool ComputeVolumes) settings = RoomSettings(document);
		// With no recorded settings there is nothing to compare, so this also resets, as does a
		// changed boundary location or volume flag.
		if (priorSettings is null || priorSettings.Value != settings) { Reset(); return; }
		foreach (long raw in added.Concat(modified))
		{
			// An id that no longer resolves gives null, which fails both tests below and resets.
			Element element = document.GetElement(new ElementId(raw));
			// Passes only rooms, room tags, views, project info and data storage, or objects of
			// exactly type Element that RevitNativeObjectFacts reports as having no authorable
			// surface.
			if (element is not (Room or RoomTag or View or ProjectInfo or DataStorage) &&
			    (element?.GetType() != typeof(Element) || !RevitNativeObjectFacts.HasNoAuthorableSurface(element)))
			{
				Reset();
				return;
			}
		}
	}

	private static PointXY? InteriorPoint(PlanCircuit circuit)
	{
		try
		{
			// A circuit whose inside point Revit cannot compute yields null rather than an
			// exception.
			UV point = circuit.GetPointInside();
			return new PointXY(point.U, point.V);
		}
		catch (global::Autodesk.Revit.Exceptions.InvalidOperationException)
		{
			return null;
		}
	}

	private sealed record CircuitIndex(PlanCircuit[] Circuits, PlanCircuitSpatialIndex Spatial);
	private static readonly Dictionary<(long LevelId, long PhaseId), CircuitIndex> Indices = new();

	private static (SpatialElementBoundaryLocation Location, bool ComputeVolumes) RoomSettings(Document document)
	{
		// The tuple is compared by value in Observe, so a change in either part counts as a
		// settings change.
		AreaVolumeSettings settings = AreaVolumeSettings.GetAreaVolumeSettings(document);
		return (settings.GetSpatialElementBoundaryLocation(SpatialElementType.Room), settings.ComputeVolumes);
	}
}
