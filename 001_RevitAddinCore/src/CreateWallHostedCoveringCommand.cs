namespace RevitAddin.Core
{
    /// <summary>
    /// A covering hosted on a wall, either over the whole host or as a patch
    /// placed in the host's own frame.
    /// </summary>
    public sealed record CreateWallHostedCoveringCommand(
        string SourceName,
        string HostId,
        double OriginXMeters,
        double OriginYMeters,
        double OriginZMeters,
        double? LevelElevationMeters = null,
        string CoveringType = "",
        double FireRatingHours = double.NaN,
        LevelRef LevelName = default,
        WallCladdingPatchSpec? Patch = null,
        double ThicknessMeters = default,
        RevitName TypeName = default,
        EquatableArray<MaterialLayerSpec> Layers = default,
        WallPatchHostFrame? HostFrame = null,
        SourceWallAssemblySpec? AssemblySource = null,
        string PatchParameterText = "",
        string SourceGeometryConflict = ""
    ) : IElementCommand
    {
        /// <summary>
        /// Fixed for every covering, with or without a patch; TypeName and CoveringType do not
        /// change it.
        /// </summary>
        public TypeAuthority Authority => TypeAuthority.Stated;

        /// <summary>
        /// Whole-host coverings and patches share this kind; only Patch tells them apart for
        /// moving, anchoring and host write ownership.
        /// </summary>
        public string Kind => "covering";
        /// <summary>
        /// The host is named by the same HostId the command carries, so translating the covering
        /// never changes which host it names.
        /// </summary>
        public string HostSourceName => HostId;

        /// <summary>
        /// Whether the element follows its host when the host is dragged: only
        /// a covering without a patch does.
        /// </summary>
        public bool MovesWithHostInRevit => Patch is null;

        /// <summary>The origin for a whole-host covering, the host frame's
        /// start for a patch.</summary>
        public PointXY? PrimaryAnchor =>
            Patch is null ? new(OriginXMeters, OriginYMeters) : HostFrame?.Start;

        /// <summary>
        /// A patch moves its host frame; any other covering moves its origin.
        /// </summary>
        public IElementCommand TranslatedBy(double dxMeters, double dyMeters) =>
            Patch is not null
                ? this with { HostFrame = HostFrame?.TranslatedBy(dxMeters, dyMeters) }
                : this with
                {
                    OriginXMeters = OriginXMeters + dxMeters,
                    OriginYMeters = OriginYMeters + dyMeters
                };
    }
}
