namespace GarriVik
{
    /// <summary>
    /// Why a pick gave no result.
    /// </summary>
    public enum PickFailureReason
    {
        None,
        UserCancelled,
        NoActiveView,
        NoUIView,
        NoDocumentData,
        NoRenderer,
        NoPointCloudRenderer,
        CouldNotRetrieveMainWndHandle,
        NoSketchPlane,
        PointMiss,
        NoPlaneFound
    }
}
