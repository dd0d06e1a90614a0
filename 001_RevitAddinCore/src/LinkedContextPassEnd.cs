/*
 * Five pass-end values; Closing, listed first, is zero and so the default.
 */
namespace RevitAddin.Core;

public enum LinkedContextPassEnd
{
    Closing,
    Transient,
    Persistent,
    FeatureOff,
    Settled,
}
