namespace RevitAddin.Core;

/// <summary>
/// A stamp parameter as read from an element: whether it can be written, and its text or number
/// (null when unset).
/// </summary>
public sealed record StampParameterReading(bool IsWritable, string? Text = null, double? Number = null);
