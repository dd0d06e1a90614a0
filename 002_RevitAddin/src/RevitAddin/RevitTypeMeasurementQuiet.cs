/*
 * Keeps one process-wide marker of the document under type measurement, so listeners wrapped by
 * Unless skip its DocumentChanged events until the scope from During is disposed; a second During
 * first throws.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace RevitAddin;

internal static class RevitTypeMeasurementQuiet
{
	private static Document? _measuring;

	internal static IDisposable During(Document document)
	{
		if (_measuring is not null)
		{
			throw new InvalidOperationException("A type measurement is already running.");
		}

		_measuring = document;
		return new Scope(document);
	}

	internal static bool IsQuiet(Document document)
	{
		return _measuring?.Equals(document) == true;
	}

	internal static EventHandler<DocumentChangedEventArgs> Unless(EventHandler<DocumentChangedEventArgs> listener)
	{
		return (sender, change) =>
		{
			if (!IsQuiet(change.GetDocument()))
			{
				listener(sender, change);
			}
		};
	}

	private sealed class Scope : IDisposable
	{
		private readonly Document _owner;
		private bool _open;

		public Scope(Document owner)
		{
			_owner = owner;
			_open = true;
		}

		public void Dispose()
		{
			// A disposed scope never clears the marker again, so a repeated Dispose leaves a later
			// measurement in place.
			if (_open && ReferenceEquals(_measuring, _owner))
			{
				_measuring = null;
			}

			_open = false;
		}
	}
}
