using RevitAddin.Core;

namespace RevitAddin.Tests.Core;

/// <summary>A clock the test moves by hand.</summary>
internal sealed class ManualClock : IClock
{
    public TimeSpan Now { get; private set; }

    public void Advance(TimeSpan by) => Now += by;
}
