/*
 * Three kinds of evidence value: text, number or yes/no, with Text as the default.
 */
namespace RevitAddin.Core;

public enum EvidenceValue
{
    Text,
    Number,
    YesNo,
}
