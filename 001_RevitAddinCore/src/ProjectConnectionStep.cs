namespace RevitAddin.Core;

public enum ProjectConnectionStep
{
    Nothing,
    QueueRetry,
    StopRetrying,
    RequeueAwaitingReport,
    ReportSession,
    WaitForAuthorization,
    None,
    RetryAfterDelay,
    RetryAwaitingReport,
    ServiceSessionReport,
}
