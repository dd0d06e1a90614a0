using System.Reflection;
using System.Reflection.Metadata;
using System.Text.Json;

namespace RevitAddin.Update;

/// <summary>
/// The cleanup callbacks of System.Text.Json's in-process metadata caches, discovered rather than named.
/// <para>
/// System.Text.Json declares a <see cref="MetadataUpdateHandlerAttribute"/> for each handler type
/// whose static <c>ClearCache(Type[])</c> releases cached metadata. The handler types are not
/// public, so they are found by reflection; a missing or unreadable handler is reported rather
/// than assumed.
/// </para>
/// </summary>
public sealed class JsonMetadataCache
{
    private const string ClearCacheName = "ClearCache";
    private readonly IReadOnlyList<MethodInfo> _clears;
    private readonly Action<string> _reportFailure;

    private JsonMetadataCache(IReadOnlyList<MethodInfo> clears, Action<string> reportFailure)
    {
        _clears = clears;
        _reportFailure = reportFailure;
    }

    /// <summary>
    /// The cleanup callbacks System.Text.Json discloses via [MetadataUpdateHandler]. Each
    /// handler must expose a <c>static ClearCache(Type[] types)</c>; one that does not is
    /// reported and skipped rather than guessed at.
    /// </summary>
    public static JsonMetadataCache Discover(Action<string> reportFailure) =>
        Discover(typeof(JsonSerializer).Assembly, reportFailure);

    /// <summary>
    /// This overload lets any assembly be scanned; the public one always uses System.Text.Json's.
    /// </summary>
    internal static JsonMetadataCache Discover(Assembly declaring, Action<string> reportFailure)
    {
        ArgumentNullException.ThrowIfNull(declaring);
        ArgumentNullException.ThrowIfNull(reportFailure);
        var clears = new List<MethodInfo>();
        try
        {
            foreach (var attribute in declaring.GetCustomAttributes<MetadataUpdateHandlerAttribute>())
            {
                // The lookup accepts public or non-public static methods taking exactly one Type[]
                // parameter.
                var clear = attribute.HandlerType.GetMethod(
                    ClearCacheName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    [typeof(Type[])]);
                if (clear is null)
                {
                    reportFailure(
                        $"System.Text.Json's metadata-update handler {attribute.HandlerType.FullName} has no " +
                        $"static {ClearCacheName}(Type[]); its cache is never cleared.");
                    continue;
                }

                clears.Add(clear);
            }
        }
        catch (Exception exception)
        {
            // Handlers found before the failure are kept and will still be invoked.
            reportFailure(
                "System.Text.Json's metadata-update handlers could not be read: " +
                exception.GetType().FullName + ": " + exception.Message);
        }

        // This is reported even after a read failure, so an empty result always produces a
        // message.
        if (clears.Count == 0)
        {
            reportFailure(
                "System.Text.Json declares no metadata-update handler with a static ClearCache(Type[]), " +
                "so a payload that serialized by reflection cannot be proven unloaded.");
        }

        // The instance is returned even when empty; Clear then does nothing.
        return new JsonMetadataCache(clears, reportFailure);
    }

    /// <summary>
    /// Invokes every discovered callback so cached serializer metadata is released. Never
    /// throws: a failing callback is reported through the failure sink.
    /// </summary>
    public void Clear()
    {
        foreach (var clear in _clears)
        {
            try
            {
                // The single Type[] argument is passed as null.
                clear.Invoke(null, [null]);
            }
            catch (Exception exception)
            {
                // The TargetInvocationException wrapper is removed so the report names the
                // handler's own exception. The loop then continues with the next callback.
                var cause = exception is TargetInvocationException { InnerException: { } inner } ? inner : exception;
                _reportFailure($"{clear.DeclaringType?.FullName}.{ClearCacheName} threw: {cause.GetType().FullName}: {cause.Message}");
            }
        }
    }
}
