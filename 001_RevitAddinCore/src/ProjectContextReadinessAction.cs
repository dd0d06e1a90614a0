namespace RevitAddin.Core;

public enum ProjectContextReadinessAction
{
    PublishObservation,
    WaitForValidObservation,
    ActivateWithoutPublication,
    Publish = PublishObservation,
    Block = WaitForValidObservation,
}
