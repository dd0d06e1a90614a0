namespace GarriVik
{
    /// <summary>
    /// Why tessellating a selection, or one element of it, failed.
    /// </summary>
    public enum TessellateFailureReason
    {
        None,
        NoElements,
        InvalidElement,
        NoGeometry,
        EmptyMeshResult,
        UserCancelled
    }
}
