namespace RevitAddin.Core;

/// <summary>
/// The names a design creates, read off its creation order; the forward pass asks whether a host
/// it waits for is one the design will still build.
/// </summary>
public static class DesignCommandNames
{
    extension(DesignCommands design)
    {
        /// <summary>The source name of every command in the creation order.</summary>
        public IReadOnlySet<string> CreateNames =>
            design.CreateOrder.Select(command => command.SourceName).ToHashSet(StringComparer.Ordinal);
    }
}
