/*
 * Three log choices; None is zero and the default.
 */
namespace RevitAddin.Core;

public enum FeedbackLogChoice
{
    None,
    Detailed,
    Scrubbed,
}
