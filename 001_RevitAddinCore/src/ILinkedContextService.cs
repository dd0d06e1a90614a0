using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>The service side of a linked-context pass: the project's registry of linked models and their uploads.</summary>
public interface ILinkedContextService
{
    /// <summary>Reads the registry the service holds.</summary>
    Task<LinkedContextRegistry> GetRegistryAsync(CancellationToken cancellationToken);

    /// <summary>Uploads one linked model's export.</summary>
    Task<LinkedContextAck> UploadAsync(LinkedContextEntry entry, GzippedIfc file, CancellationToken cancellationToken);

    /// <summary>Writes the registry and returns the one the service now holds.</summary>
    Task<LinkedContextRegistry> PutRegistryAsync(LinkedContextRegistry registry, CancellationToken cancellationToken);
}
