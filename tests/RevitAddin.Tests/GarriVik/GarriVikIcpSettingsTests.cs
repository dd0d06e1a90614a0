using GarriVik;
using UIComponents;
using Xunit;

namespace RevitAddin.Tests.GarriVik;

/// <summary>The ICP settings popup's Reset puts the shared settings back to their defaults.</summary>
[Collection(nameof(GarriVikCollection))]
public class GarriVikIcpSettingsTests
{
    [Fact]
    public void Reset_puts_the_mesh_sampling_grid_back_to_its_default_size()
    {
        var settings = new IcpSettingsViewModel(ColorMapUnits.Meters) { MeshSamplingVoxelGridSize = 0.5f };

        settings.Reset();

        Assert.Equal(0.15f, settings.MeshSamplingVoxelGridSize);
    }
}
