/*
 * Removes rows from a JSON state string when the row's view string fails a predicate. It does this
 * either anywhere in the document or only beneath properties with a given name. Both entry points
 * first do a plain text search. They return the input string untouched when the key cannot appear
 * or nothing was removed, so unchanged state is never re-serialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace RevitAddin.Core
{
	public static class NativeStateViewRows
	{
		const string ViewKey = "view";

		public static string WithoutDeletedViews(string state,
			Func<string, bool> viewStands)
		{
			if (!state.Contains($"\"{ViewKey}\":", StringComparison.Ordinal))
				return state;
			if (JsonNode.Parse(state) is not { } root ||
				!DropRows(root, viewStands))
				return state;
			return root.ToJsonString();
		}

		public static string WithoutViewRowsUnder(string state, string property,
			Func<string, bool> keeps)
		{
			if (!state.Contains($"\"{property}\":", StringComparison.Ordinal))
				return state;
			if (JsonNode.Parse(state) is not { } root ||
				!DropRowsUnder(root, property, keeps))
				return state;
			return root.ToJsonString();
		}

		static bool DropRowsUnder(JsonNode node, string property,
			Func<string, bool> keeps)
		{
			var removed = false;
			// Array items get an empty key, so only object properties can match a non-empty
			// property name. Matched subtrees go to DropRows, and all others are searched further.
			foreach (var (key, child) in node is JsonObject obj
				? obj.ToArray()
				: node is JsonArray array
					? array.Select(row => new KeyValuePair<string, JsonNode>("",
						row)).ToArray()
					: Array.Empty<KeyValuePair<string, JsonNode>>())
			{
				if (child == null) continue;
				removed |= key == property
					? DropRows(child, keeps)
					: DropRowsUnder(child, property, keeps);
			}
			return removed;
		}

		static bool DropRows(JsonNode node, Func<string, bool> viewStands)
		{
			var removed = false;
			if (node is JsonArray array)
			{
				// Walks backwards so that RemoveAt does not shift items not yet visited. A removed
				// row is not searched further, while a kept one is.
				for (var index = array.Count - 1; index >= 0; index--)
				{
					if (array[index] is JsonObject row &&
						row[ViewKey] is JsonValue viewJson &&
						viewJson.TryGetValue<string>(out var view) &&
						!viewStands(view))
					{
						array.RemoveAt(index);
						removed = true;
					}
					else if (array[index] is { } child)
					{
						removed |= DropRows(child, viewStands);
					}
				}
			}
			else if (node is JsonObject obj)
			{
				foreach (var (_, child) in obj.ToArray())
				{
					if (child != null) removed |= DropRows(child, viewStands);
				}
			}
			return removed;
		}
	}
}
