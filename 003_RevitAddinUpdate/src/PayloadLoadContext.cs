using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace RevitAddin.Update;

/// <summary>
/// The single channel through which downloaded payload code enters this process.
///
/// Collectible and non-resolving: it may load only the assemblies it is handed, and nothing
/// else — every other assembly stays resolved against the parent context.
/// </summary>
public sealed class PayloadLoadContext : IDisposable
{
    /// <summary>
    /// A weak reference is the only way to observe collection. A strong one held here would itself
    /// keep the context alive.
    /// </summary>
    private readonly WeakReference _probe;
    private AssemblyLoadContext? _context;
    /// <summary>
    /// Set only after a confirmed unload, so a failed report lets a later Unload call collect
    /// again.
    /// </summary>
    private PayloadUnload? _unloaded;

    // Keep failure bounded rather than turning an exceptional unload into an unbounded
    // foreground wait.
    public const int MaxCollections = 10;

    public PayloadLoadContext(
        string name,
        IEnumerable<string>? payloadAssemblyNames = null,
        AssemblyLoadContext? parent = null)
        : this(name, payloadAssemblyNames, parent, hostAssemblyPath: null) { }

    public PayloadLoadContext(
        string name,
        IEnumerable<string>? payloadAssemblyNames,
        AssemblyLoadContext? parent,
        string? hostAssemblyPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // By default the parent is the context that loaded this class, so payload code resolves
        // the same host assemblies as the loader.
        var resolvedParent =
            parent
            ?? AssemblyLoadContext.GetLoadContext(typeof(PayloadLoadContext).Assembly)
            ?? throw new InvalidOperationException(
                $"'{typeof(PayloadLoadContext).Assembly.FullName}' has no owning load context — the runtime should never report this for an " +
                $"assembly that is already loaded. Refusing to silently fall back to AssemblyLoadContext.Default, which may not be the loader's own " +
                $"context.");
        var context = new PayloadAssemblyLoadContext(
            name,
            payloadAssemblyNames,
            resolvedParent,
            hostAssemblyPath);

        Name = name;
        _context = context;
        // The probe watches the same instance held in _context. Once BeginUnload clears _context,
        // this class holds no strong reference to it.
        _probe = new WeakReference(context);
    }

    /// <summary>
    /// A manifest path a verified payload may name as an assembly: a bare <c>.dll</c> file name
    /// with no directory and no rooting. Nested paths are not importable, so the load
    /// enumeration must never offer one.
    /// </summary>
    public static bool IsPayloadAssembly(string path)
        => BareFileName.IsBare(path)
           && path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The assemblies a resolver running under this context may satisfy: importable manifest
    /// assemblies, named without their extension (<c>RevitAPI.dll</c> → <c>RevitAPI</c>).
    /// </summary>
    public static IReadOnlyList<string> PayloadAssemblyNames(PayloadManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // The extension is dropped: "Tool.dll" becomes "Tool". The resolver later matches these
        // names ignoring case.
        return manifest.Files
            .Where(file => IsPayloadAssembly(file.Path))
            .Select(file => Path.GetFileNameWithoutExtension(file.Path))
            .ToArray();
    }

    /// <summary>
    /// These are the DLLs the manifest carries that no payload import can reach, for example
    /// "lib/Tool.dll".
    /// </summary>
    public static IReadOnlyList<string> AssembliesBelowRoot(PayloadManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        return manifest.Files
            .Select(static file => file.Path)
            .Where(static path => path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            .Where(static path => !IsPayloadAssembly(path))
            .ToArray();
    }

    /// <summary>
    /// True only for an existing operating-system library — a bare file name that resolves to a
    /// file directly in <paramref name="systemDirectory"/>. A manifest may deliver native
    /// binaries under any path; none of those is found this way, and none may load.
    /// </summary>
    public static bool IsOperatingSystemLibrary(
        string unmanagedDllName,
        string systemDirectory,
        out string fullPath)
    {
        ArgumentNullException.ThrowIfNull(unmanagedDllName);
        ArgumentNullException.ThrowIfNull(systemDirectory);

        // Bare-name check comes before Path.Combine, which returns its second argument alone when
        // that argument is rooted.
        if (!BareFileName.IsBare(unmanagedDllName) || string.IsNullOrWhiteSpace(systemDirectory))
        {
            fullPath = string.Empty;
            return false;
        }

        // "kernel32" is looked up as "kernel32.dll". A name that has any extension is used as is.
        var fileName = Path.HasExtension(unmanagedDllName)
            ? unmanagedDllName
            : unmanagedDllName + ".dll";
        var candidate = Path.Combine(systemDirectory, fileName);

        if (!File.Exists(candidate))
        {
            fullPath = string.Empty;
            return false;
        }

        fullPath = candidate;
        return true;
    }

    public string Name { get; }

    /// <summary>False once <see cref="Unload()"/> has taken the context.</summary>
    public bool IsOpen => _context is not null;

    internal AssemblyLoadContext Inner => _context!;

    /// <summary>
    /// Whether <paramref name="assembly"/> was loaded into this context.
    /// </summary>
    public bool OwnsAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        // Goes through the probe rather than _context, so it still answers after BeginUnload until
        // the context is collected.
        return _probe.Target is AssemblyLoadContext context
               && ReferenceEquals(AssemblyLoadContext.GetLoadContext(assembly), context);
    }

    /// <summary>
    /// Verifies the bytes at <paramref name="path"/> hash to <paramref name="expectedSha256"/>
    /// before the loader sees them. The file stays open with <see cref="FileShare.Read"/> while
    /// it is hashed and loaded, so it cannot be rewritten in between.
    /// </summary>
    public Assembly LoadVerified(string path, string expectedSha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedSha256);

        var context = _context
            ?? throw new ObjectDisposedException(nameof(PayloadLoadContext), $"Context '{Name}' is unloaded.");
        var full = Path.GetFullPath(path);

        using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
        var actual = PayloadVerifier.Sha256Hex(stream);

        // Ordinal comparison: an expected hash in a different letter case from Sha256Hex's output
        // is refused.
        if (!string.Equals(actual, expectedSha256, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Refusing to load '{full}': the manifest says it hashes to {expectedSha256}, " +
                $"its bytes hash to {actual}.");

        // The loader reopens the file by path while the hashing stream, still open, keeps writers
        // out.
        return context.LoadFromAssemblyPath(full);
    }

    /// <summary>
    /// Unloads the context and reports whether it was collected within the bounded number of
    /// collections.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PayloadUnload Unload() => Unload(MaxCollections);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PayloadUnload Unload(int maxCollections)
    {
        // Zero is refused: without at least one collection, the unload could never be observed.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxCollections);
        // A repeat call after a confirmed unload returns the same record and runs no further
        // collections.
        if (_unloaded is not null)
        {
            return _unloaded;
        }

        // BeginUnload is a separate non-inlined call, so its local reference to the context is out
        // of scope before the first collection.
        BeginUnload();

        // A collectible context can take several GC cycles to go. Finalizers run between them and
        // may drop the last references.
        for (var attempt = 1; attempt <= maxCollections; attempt++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();

            if (!_probe.IsAlive)
            {
                _unloaded = new PayloadUnload(Unloaded: true, Collections: attempt);
                return _unloaded;
            }
        }

        // Not cached, so a later call runs BeginUnload again, which is a no-op, and collects
        // again.
        return new PayloadUnload(Unloaded: false, Collections: maxCollections);
    }

    /// <summary>
    /// Releases this context's own reference without observing collection.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginUnload()
    {
        var context = _context;
        _context = null;
        // The null-conditional makes a second BeginUnload a no-op.
        context?.Unload();
    }

    /// <summary>
    /// Dispose discards the report; call Unload directly to learn whether the context was
    /// collected.
    /// </summary>
    public void Dispose() => Unload();

    private sealed class PayloadAssemblyLoadContext : AssemblyLoadContext
    {
        private readonly HashSet<string> _payloadAssemblies;
        private readonly AssemblyLoadContext _parent;
        private readonly AssemblyDependencyResolver? _hostDependencies;
        private readonly string? _hostDirectory;

        public PayloadAssemblyLoadContext(
            string name,
            IEnumerable<string>? payloadAssemblyNames,
            AssemblyLoadContext parent,
            string? hostAssemblyPath)
            : base(name, isCollectible: true)
        {
            // Case-insensitive so that "Tool" and "tool" name the same payload assembly.
            _payloadAssemblies = payloadAssemblyNames is null
                ? []
                : new HashSet<string>(payloadAssemblyNames, StringComparer.OrdinalIgnoreCase);
            _parent = parent;
            if (hostAssemblyPath is not null)
            {
                var assemblyPath = Path.GetFullPath(hostAssemblyPath);
                _hostDirectory = Path.GetDirectoryName(assemblyPath)
                    ?? throw new ArgumentException("The host assembly path has no directory.", nameof(hostAssemblyPath));
                _hostDependencies = new AssemblyDependencyResolver(assemblyPath);
            }
        }

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            var name = assemblyName.Name;

            // Load runs only for names this context has not yet loaded. A manifest name arriving
            // here would otherwise bind to the parent's copy instead of the verified bytes.
            // LoadInto must load every payload assembly before payload code runs.
            if (name is not null && _payloadAssemblies.Contains(name))
                throw new FileLoadException(
                    $"The payload manifest names '{name}', but it was never verified into context " +
                    $"'{Name}'. Refusing to fall back to the loader's own copy.",
                    assemblyName.FullName);

            try
            {
                return _parent.LoadFromAssemblyName(assemblyName);
            }
            catch (FileNotFoundException) when (_hostDependencies is not null)
            {
                var hostDependency = _hostDependencies.ResolveAssemblyToPath(assemblyName);
                // Use the host's dependency graph only for an assembly installed beside the host,
                // and load it into the parent. Staged payloads never enter this graph.
                if (hostDependency is null)
                    throw;

                var fullPath = Path.GetFullPath(hostDependency);
                if (!IsInstalledHostDependency(fullPath))
                    throw new FileNotFoundException(
                        $"Host dependency '{assemblyName.Name}' resolved outside the installed host directory.",
                        fullPath);

                return _parent.LoadFromAssemblyPath(fullPath);
            }
        }

        private bool IsInstalledHostDependency(string fullPath)
        {
            var relative = Path.GetRelativePath(_hostDirectory!, fullPath);
            // GetRelativePath returns a rooted path across drives and a ".." prefix outside the
            // directory. For example, host C:\App and file C:\Other\x.dll give "..\Other\x.dll".
            if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return false;
            }

            // Every ancestor is checked, including the host directory itself. A compromised
            // installation must not be able to turn a trusted subdirectory into a reparse indirection.
            for (var current = fullPath; current is not null; current = Path.GetDirectoryName(current))
            {
                // Walks from the file itself upward. GetAttributes throws if any ancestor does not
                // exist.
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }

                // Case-insensitive on Windows, where paths differing only in case name the same
                // directory.
                if (string.Equals(current, _hostDirectory, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                {
                    return true;
                }
            }

            // Reached only when the walk passes the root without meeting the host directory.
            return false;
        }

        protected override nint LoadUnmanagedDll(string unmanagedDllName)
        {
            // Only an operating-system library may enter a payload; a native library delivered
            // by the manifest is refused, whatever its path.
            if (!IsOperatingSystemLibrary(
                    unmanagedDllName,
                    Environment.SystemDirectory,
                    out var fullPath))
                throw new DllNotFoundException(
                    $"Refusing native library '{unmanagedDllName}': only operating-system libraries from System32 load into a payload.");

            // fullPath always lies directly inside Environment.SystemDirectory here.
            return LoadUnmanagedDllFromPath(fullPath);
        }
    }
}
