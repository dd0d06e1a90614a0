namespace RevitAddin.Core;

/// <summary>Elapsed time since the clock's origin; tests supply their own.</summary>
public interface IClock
{
    TimeSpan Now { get; }
}
