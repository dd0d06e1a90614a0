namespace RevitAddin.Core;

/// <summary>A loaded family type named by its type name and its family's name.</summary>
public interface IFamilyIdentity
{
    /// <summary>The type (symbol) name.</summary>
    string Name { get; }

    /// <summary>The family's name.</summary>
    string FamilyName { get; }
}
