/*
 * Checks how clip settings combine saved regions into the region actually used for clipping. Each
 * active saved region keeps its own points, and the active regions together form the effective
 * region. Choosing all points means there is no region at all. A current region temporarily
 * replaces the saved ones, and a snapshot taken beforehand restores them. The last test saves the
 * settings into the document and reads them back, and checks that the restored regions keep the
 * same points.
 */
using Autodesk.Revit.DB;
using GarriVik;
using Xunit;

namespace RevitAddin.Tests.GarriVik;

/// <summary>G2 clip: the effective clipping region of the saved and current regions, kept in the document.</summary>
[Collection(nameof(GarriVikCollection))]
public class GarriVikClipTests
{
    // Keeps x <= limit, or x >= limit when "above".
    private static CLI.ClippingRegion Slab(double limit, bool above) =>
        new CLI.ConvexPolytopeClippingRegion(new[] { new CLI.HalfSpace(new CLI.Vector3(limit, 0, 0), new CLI.Vector3(above ? 1 : -1, 0, 0)) });

    /// <summary>
    /// West keeps x ≤ 5 and East keeps x ≥ 10, so together they drop only the gap between them.
    /// </summary>
    private static ClipSettings TwoSavedRegions() => new()
    {
        IsAllPointsActive = false,
        ClippingRegions =
        {
            new ClipModel { Index = 1, Name = "West", IsActive = true, Region = Slab(5, above: false) },
            new ClipModel { Index = 2, Name = "East", IsActive = true, Region = Slab(10, above: true) },
        }
    };

    /// <summary>
    /// Probes a point on the x axis only, which is all the slabs constrain.
    /// </summary>
    private static bool Keeps(CLI.ClippingRegion region, double x) => region.contains(new CLI.Vector3(x, 0, 0));

    [Fact]
    public void The_effective_region_keeps_the_points_of_any_active_region_and_all_points_mean_no_region()
    {
        var settings = TwoSavedRegions();

        var effective = settings.ClippingRegionEffective;
        // x = 3 lies in West, 7 lies in neither, and 12 lies in East: the effective region keeps
        // the union.
        Assert.True(Keeps(effective, 3));
        Assert.False(Keeps(effective, 7));
        Assert.True(Keeps(effective, 12));

        settings.ClippingRegions[1].IsActive = false;
        // With one active region, the effective region is that region's own instance, unwrapped.
        Assert.Same(settings.ClippingRegions[0].Region, settings.ClippingRegionEffective);

        settings.IsAllPointsActive = true;
        // All points active means no clipping region, whatever the saved regions say.
        Assert.Null(settings.ClippingRegionEffective);
    }

    [Fact]
    public void A_current_region_replaces_the_active_ones_until_the_snapshot_is_restored()
    {
        var settings = TwoSavedRegions();

        // The snapshot must be taken before the regions are changed, so RestoreSnapshot has
        // something to return to.
        settings.CreateSnapshot();
        // The inverse of the union keeps only 5 < x < 10.
        settings.ClippingRegionCurrent = new ClipModel { IsActive = true, Name = "Current", Region = new CLI.InvertedClippingRegion(settings.ClippingRegionEffective) };
        settings.DeactivateAll();
        // 7 is now kept and 3 dropped: the current region alone decides.
        Assert.True(Keeps(settings.ClippingRegionEffective, 7));
        Assert.False(Keeps(settings.ClippingRegionEffective, 3));

        // Restoring clears the current region, reactivates both saved regions and consumes the
        // snapshot.
        settings.RestoreSnapshot();
        Assert.Null(settings.ClippingRegionCurrent);
        Assert.All(settings.ClippingRegions, r => Assert.True(r.IsActive));
        Assert.False(settings.HasSnapshot);
    }

    [Fact]
    public void Clip_settings_saved_in_the_document_come_back_with_regions_that_clip_the_same_points()
    {
        var (_, doc) = GarriVikFixture.NewProject();
        var store = new ClipSettingsStore { ClipSettings = TwoSavedRegions() };

        // Serialize must run inside a transaction. It returns whether it saved, and an error that
        // is used as the failure message.
        var (saved, error) = GarriVikFixture.InTransaction(doc, "Add clipping region", () => store.Serialize(doc));
        var loaded = ClipSettingsStore.Deserialize(doc);

        Assert.True(saved, error);
        // The regions come back in their saved order, West then East.
        Assert.Equal(new[] { "West", "East" }, loaded.ClipSettings.ClippingRegions.Select(r => r.Name));
        var effective = loaded.ClipSettings.ClippingRegionEffective;
        Assert.True(Keeps(effective, 3));
        Assert.False(Keeps(effective, 7));
        Assert.True(Keeps(effective, 12));
    }
}
