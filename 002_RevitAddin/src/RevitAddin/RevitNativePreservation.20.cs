namespace RevitAddin;

internal sealed partial class RevitNativePreservation
{
}
