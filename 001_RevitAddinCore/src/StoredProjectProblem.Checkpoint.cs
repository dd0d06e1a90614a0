using System.Text.Json;

namespace RevitAddin.Core;

public sealed partial record StoredProjectProblem
{
    /// <summary>
    /// The stored checkpoint text read as this build's checkpoint: one written by another build's
    /// wire version is none (it was never this build's to keep); damaged text is a
    /// <see cref="FormatException"/>, the checkpoint problem.
    /// </summary>
    public static AcceptedCheckpoint? ReadCheckpoint(string json)
    {
        try
        {
            return AcceptedCheckpoint.ParseCurrent(json);
        }
        catch (JsonException e)
        {
            throw new FormatException($"The stored checkpoint is not readable: {e.Message}", e);
        }
    }
}
