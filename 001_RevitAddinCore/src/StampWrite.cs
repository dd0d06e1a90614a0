namespace RevitAddin.Core;

/// <summary>
/// One value to write into a shared stamp parameter: text when <see cref="Text"/> is set, else the
/// number.
/// </summary>
public sealed record StampWrite(string ParameterName, string? Text, double Number);
