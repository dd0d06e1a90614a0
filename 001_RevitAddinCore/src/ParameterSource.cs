/*
 * Four parameter sources; SharedOrProject, zero and default, is distinct from Shared.
 */
namespace RevitAddin.Core;

public enum ParameterSource
{
    SharedOrProject,
    Family,
    BuiltIn,
    Shared,
}
