/*
 * Three horizontal text alignments; Left is zero, the default value.
 */
namespace RevitAddin.Core;

public enum ModelTextHorizontalAlign
{
    Left,
    Right,
    Center,
}
