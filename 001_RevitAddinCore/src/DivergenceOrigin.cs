/*
 * Two origins of a divergence; an unset value reads as PersonsPost.
 */
namespace RevitAddin.Core;

public enum DivergenceOrigin
{
    PersonsPost,
    PendingDeleteReintroduced,
}
