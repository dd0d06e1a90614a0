using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace RevitAddin.Core;

/// <summary>
/// Reads a built assembly's own provenance stamps and declared type names from its on-disk metadata,
/// without loading, executing, or otherwise modifying the assembly: read-only
/// CLR-metadata introspection, not image text matching.
/// </summary>
public static class ProvenanceReader
{
    private const string InformationalVersionAttributeName =
        "System.Reflection.AssemblyInformationalVersionAttribute";

    private const string MetadataAttributeName = "System.Reflection.AssemblyMetadataAttribute";

    // A custom attribute blob's prolog, a little-endian Word16 that must read 0x0001.
    private const ushort CustomAttributeBlobProlog = 1;

    /// <summary>
    /// Reads the informational version and the two <c>FennoRa*</c> assembly-metadata stamps a built
    /// assembly declares, or <see langword="null"/> for a member the assembly does not declare (e.g. the
    /// overlay assembly, which emits no <c>AssemblyMetadataAttribute</c>). <see cref="HasTypeDefinition"/>
    /// is the separate type-presence check for the overlay's presence-only invariant.
    /// </summary>
    public static ProvenanceStamps ReadStamps(string assemblyPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(assemblyPath);
        // A file without CLR metadata makes GetMetadataReader throw here, whereas
        // HasEmbeddedResource returns false for it.
        using var stream = File.OpenRead(assemblyPath);
        using var pe = new PEReader(stream);
        var reader = pe.GetMetadataReader();

        string? informationalVersion = null;
        string? gitDirty = null;
        string? sourceTreeSha = null;

        // Only assembly-level attributes are read. If a key or the informational version is
        // declared twice, the last one read wins.
        foreach (var handle in reader.GetAssemblyDefinition().GetCustomAttributes())
        {
            var attribute = reader.GetCustomAttribute(handle);
            var attributeType = TryGetAttributeTypeName(reader, attribute.Constructor);
            if (attributeType == InformationalVersionAttributeName)
            {
                informationalVersion = ReadSingleStringArgument(reader, attribute);
            }
            else if (attributeType == MetadataAttributeName)
            {
                var (key, value) = ReadKeyValueArguments(reader, attribute);
                if (key == "FennoRaGitDirty")
                {
                    gitDirty = value;
                }
                else if (key == "FennoRaSourceTreeSha")
                {
                    sourceTreeSha = value;
                }
            }
        }

        return new ProvenanceStamps(informationalVersion, gitDirty, sourceTreeSha);
    }

    /// <summary>
    /// Whether the assembly's <c>TypeDef</c> table declares a type with the exact full name
    /// (<c>Namespace + "." + Name</c>) — an exact type-presence check, not a substring match.
    /// </summary>
    public static bool HasTypeDefinition(string assemblyPath, string fullTypeName)
    {
        ArgumentException.ThrowIfNullOrEmpty(assemblyPath);
        ArgumentException.ThrowIfNullOrEmpty(fullTypeName);

        using var stream = File.OpenRead(assemblyPath);
        using var pe = new PEReader(stream);
        var reader = pe.GetMetadataReader();

        foreach (var handle in reader.TypeDefinitions)
        {
            if (GetTypeDefinitionName(reader, handle) == fullTypeName)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A MethodDefinition constructor means the attribute type is defined in this assembly. A
    /// MemberReference parented by a TypeReference means it lives in another assembly, as
    /// System.Reflection attributes normally do. Any other parent, such as a TypeSpec, yields null
    /// and matches neither name.
    /// </summary>
    private static string? TryGetAttributeTypeName(
        MetadataReader reader, EntityHandle constructorHandle) => constructorHandle.Kind switch
    {
        HandleKind.MethodDefinition => GetTypeDefinitionName(
            reader,
            reader.GetMethodDefinition((MethodDefinitionHandle)constructorHandle).GetDeclaringType()),
        HandleKind.MemberReference => reader.GetMemberReference((MemberReferenceHandle)constructorHandle)
                is { Parent: { Kind: HandleKind.TypeReference } parent }
            ? GetTypeReferenceName(reader, (TypeReferenceHandle)parent)
            : null,
        _ => null,
    };

    private static string GetTypeReferenceName(MetadataReader reader, TypeReferenceHandle handle)
    {
        var reference = reader.GetTypeReference(handle);
        // A type in no namespace yields ".Name", e.g. ".Foo". A nested type gives only its own
        // name after its namespace, without the enclosing type.
        return reader.GetString(reference.Namespace) + "." + reader.GetString(reference.Name);
    }

    private static string GetTypeDefinitionName(MetadataReader reader, TypeDefinitionHandle handle)
    {
        var definition = reader.GetTypeDefinition(handle);
        return reader.GetString(definition.Namespace) + "." + reader.GetString(definition.Name);
    }

    // An AssemblyInformationalVersionAttribute blob has a single fixed string argument, no named
    // properties: prolog 0x0001, then the argument.
    private static string? ReadSingleStringArgument(MetadataReader reader, CustomAttribute attribute)
    {
        var blob = reader.GetBlobReader(attribute.Value);
        // A wrong prolog reads as an undeclared version. ReadSerializedString returns null for the
        // serialized null-string marker.
        return blob.ReadUInt16() != CustomAttributeBlobProlog ? null : blob.ReadSerializedString();
    }

    // An AssemblyMetadataAttribute(string key, string value) blob: prolog, then two fixed string
    // arguments in order.
    private static (string? Key, string? Value) ReadKeyValueArguments(
        MetadataReader reader, CustomAttribute attribute)
    {
        var blob = reader.GetBlobReader(attribute.Value);
        if (blob.ReadUInt16() != CustomAttributeBlobProlog)
        {
            return (null, null);
        }

        // A truncated blob makes these reads throw BadImageFormatException rather than return
        // partial values.
        var key = blob.ReadSerializedString();
        var value = blob.ReadSerializedString();
        return (key, value);
    }

    /// <summary>
    /// Whether the assembly's own <c>ManifestResource</c> table declares an embedded resource
    /// with the given name whose entry in the resources directory is a plausible four-byte
    /// little-endian length prefix followed by at least one payload byte that fits the directory.
    /// Structured manifest introspection, never raw image substring matching.
    /// </summary>
    public static bool HasEmbeddedResource(string assemblyPath, string resourceName)
    {
        ArgumentException.ThrowIfNullOrEmpty(assemblyPath);
        ArgumentException.ThrowIfNullOrEmpty(resourceName);

        using var stream = File.OpenRead(assemblyPath);
        using var pe = new PEReader(stream);
        // A file without metadata or a CLI header reports no resource instead of throwing.
        if (!pe.HasMetadata || pe.PEHeaders.CorHeader is not { } corHeader)
        {
            return false;
        }

        var resourcesDirectory = corHeader.ResourcesDirectory;
        // A directory smaller than one length prefix cannot hold any resource.
        if (resourcesDirectory.Size < sizeof(int))
        {
            return false;
        }

        var reader = pe.GetMetadataReader();
        foreach (var handle in reader.ManifestResources)
        {
            var resource = reader.GetManifestResource(handle);
            if (reader.GetString(resource.Name) != resourceName)
            {
                continue;
            }

            // An implementation-referenced resource's Offset is an encoded reference, not a direct
            // offset into the resources directory (ECMA-335 II.22.24) — never validated here.
            if (!resource.Implementation.IsNil)
            {
                // This continues rather than returns, so a later row with the same name is still
                // examined.
                continue;
            }

            // This keeps the four-byte prefix inside the directory. With Size 100, offsets up to
            // 96 pass.
            if (resource.Offset > resourcesDirectory.Size - sizeof(int))
            {
                return false;
            }

            var resourceReader = pe.GetSectionData(resourcesDirectory.RelativeVirtualAddress).GetReader(
                (int)resource.Offset, sizeof(int));
            var allocSize = resourceReader.ReadInt32();
            // With Size 100 and Offset 16, the length must be 1 to 80. A prefix with its high bit
            // set reads negative and fails.
            return allocSize > 0 && allocSize <= resourcesDirectory.Size - resource.Offset - sizeof(int);
        }

        return false;
    }
}
