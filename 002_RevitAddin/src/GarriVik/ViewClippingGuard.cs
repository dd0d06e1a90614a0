/*
 * Snapshots a view's near and far clip flags and offsets when constructed and writes them back on
 * Dispose. This lets a using block change the camera and leave clipping as it was. Dispose sets
 * parameters, so it must run while a transaction is open.
 */
using Autodesk.Revit.DB;
using System;

namespace GarriVik
{
    public class ViewClippingGuard : IDisposable
    {
        private readonly View _view;
        private readonly double _origNearOffset, _origFarOffset;
        private readonly int   _origNearActive, _origFarActive;

        public ViewClippingGuard(View view)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
            // The view must carry all four parameters; a missing one throws here.
            _origNearOffset = _view.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_NEAR).AsDouble();
            _origFarOffset  = _view.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR).AsDouble();
            _origNearActive = _view.get_Parameter(BuiltInParameter.VIEWER_NEAR_CLIP_ACTIVE).AsInteger();
            _origFarActive  = _view.get_Parameter(BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR).AsInteger();
        }

        public void Dispose()
        {
            var p = _view.get_Parameter(BuiltInParameter.VIEWER_NEAR_CLIP_ACTIVE);
            // A missing or read-only parameter is skipped instead of set.
            if (p != null && !p.IsReadOnly) p.Set(_origNearActive);

            p = _view.get_Parameter(BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR);
            if (p != null && !p.IsReadOnly) p.Set(_origFarActive);

            p = _view.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
            if (p != null && !p.IsReadOnly) p.Set(_origFarOffset);

            p = _view.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_NEAR);
            if (p != null && !p.IsReadOnly) p.Set(_origNearOffset);
        }
    }
}
