/*
 * Four alignments; Start is its own value (3), not an alias of Beginning.
 */
namespace RevitAddin.Core;

public enum CurtainGridAlign
{
    Beginning,
    Center,
    End,
    Start,
}
