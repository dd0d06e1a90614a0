using System.Reflection;
using System.Runtime.ExceptionServices;

namespace RevitAddin.Update;

/// <summary>
/// The staged payload's own assemblies — every importable manifest DLL — in the order their
/// bytes are handed to the loader. The payload declares what enters the load context, so
/// nothing outside this plan can reach a payload import.
/// </summary>
/// <param name="ContextName">Display identity only — payloads of equal content share it.</param>
public sealed record PayloadLoadPlan(
    string ContextName,
    IReadOnlyList<PayloadAssemblyFile> Assemblies)
{
    /// <summary>
    /// 12 hex characters of the manifest hash go into the context name. The name is for display
    /// only.
    /// </summary>
    private const int ContextShaLength = 12;

    /// <summary>The names a context's resolver may satisfy: importable manifest assemblies.</summary>
    public IReadOnlyList<string> AssemblyNames
        => Assemblies.Select(assembly => assembly.Name).ToArray();

    /// <summary>
    /// The plan for a staged payload or for a baseline directory.
    /// </summary>
    public static PayloadLoadPlan For(PayloadCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        return candidate switch
        {
            PayloadCandidate.Staged staged => ForStaged(staged.Payload),
            PayloadCandidate.Baseline baseline => ForBaseline(baseline.Directory),
            _ => throw new ArgumentOutOfRangeException(nameof(candidate), candidate, "No load plan for this candidate."),
        };
    }

    /// <summary>
    /// Reads every assembly's verified bytes into <paramref name="context"/>. Read handles are
    /// scoped to each load.
    /// </summary>
    public IReadOnlyList<Assembly> LoadInto(PayloadLoadContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var loaded = new List<Assembly>();
        // Assemblies are loaded in list order. A failure stops the loop, and assemblies already
        // loaded stay in the context.
        foreach (var assembly in Assemblies)
        {
            try
            {
                // A failure that IsPayloadDefect rejects, such as a hash mismatch or a file that
                // could not be opened, propagates unchanged.
                loaded.Add(context.LoadVerified(assembly.Path, assembly.Sha256));
            }
            // A fault of the payload's own making. Only those defects convert — a copy error or
            // a failed hash is an infrastructure failure, and billing it to the loader would be
            // a second, wrong fact.
            catch (Exception exception) when (IsPayloadDefect(exception))
            {
                throw new PayloadStartFailedException(
                    $"'{assembly.Name}' ({assembly.Sha256}) hashed as expected but did not load into '{ContextName}'.",
                    exception);
            }
        }

        return loaded;
    }

    /// <summary>
    /// The payload's entry object, created from the named assembly among its verified,
    /// loaded assemblies.
    /// </summary>
    public static object CreateEntry(
        IReadOnlyList<Assembly> loaded,
        string assemblyName,
        string typeName)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentException.ThrowIfNullOrWhiteSpace(assemblyName);
        ArgumentException.ThrowIfNullOrWhiteSpace(typeName);

        // Ordinal match on the simple name, unlike the resolver's case-insensitive set.
        var assembly = loaded.FirstOrDefault(assembly
            => string.Equals(assembly.GetName().Name, assemblyName, StringComparison.Ordinal));
        if (assembly is null)
            throw new PayloadStartFailedException(
                $"The payload has no '{assemblyName}' assembly to create '{typeName}' from.",
                new TypeLoadException($"'{assemblyName}' is not among the payload's assemblies."));

        try
        {
            // throwOnError makes a missing type throw inside the try instead of returning null.
            // CreateInstance needs a public parameterless constructor.
            return Activator.CreateInstance(assembly.GetType(typeName, throwOnError: true)!)!;
        }
        catch (Exception exception)
        {
            throw new PayloadStartFailedException($"The payload's entry type '{typeName}' could not be created.", exception);
        }
    }

    // Bad image data is a payload defect, and so is a load failure unless the file could not be
    // opened. File I/O, policy, and hash faults must keep their independent update causes.
    internal static bool IsPayloadDefect(Exception exception)
        => exception is BadImageFormatException
           || (exception is FileLoadException && !CouldNotOpenTheFile.Contains(exception.HResult));

    /// <summary>
    /// The payload's importable assemblies. The manifest hash names the assembly context, so
    /// payloads with the same manifest share one name.
    /// </summary>
    private static PayloadLoadPlan ForStaged(VerifiedPayload payload)
    {
        var assemblies = new List<PayloadAssemblyFile>();
        foreach (var file in payload.Manifest.Files)
        {
            if (PayloadLoadContext.IsPayloadAssembly(file.Path))
                assemblies.Add(new PayloadAssemblyFile(
                    Path.GetFileNameWithoutExtension(file.Path),
                    payload.BlobPathBySha256[file.Sha256],
                    file.Sha256));
        }

        return new PayloadLoadPlan(
            "lanlafen-ai-payload-" + payload.ManifestSha256[..ContextShaLength],
            assemblies);
    }

    private static PayloadLoadPlan ForBaseline(string directory)
    {
        // Only bare .dll files directly in the baseline directory are importable; assemblies in
        // its subdirectories are not.
        var assemblies = new List<PayloadAssemblyFile>();
        foreach (var path in Directory
            .EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Where(path => PayloadLoadContext.IsPayloadAssembly(
                Path.GetRelativePath(directory, path)))
            .Order(StringComparer.Ordinal))
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The baseline hash comes from the file as it is now. LoadVerified then refuses it
            // only if the bytes change before loading.
            assemblies.Add(new PayloadAssemblyFile(Path.GetFileNameWithoutExtension(path), path, PayloadVerifier.Sha256Hex(stream)));
        }

        return new PayloadLoadPlan("lanlafen-ai-payload-baseline", assemblies);
    }

    // Access denied, sharing violation, and lock violation: the file could not be opened, which
    // is not a payload defect.
    private static readonly HashSet<int> CouldNotOpenTheFile = [-2147024891, -2147024864, -2147024863];
}
