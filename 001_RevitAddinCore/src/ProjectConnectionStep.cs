namespace RevitAddin.Core;

public enum ProjectConnectionStep
{
    Nothing,
    QueueRetry,
    StopRetrying,
    RequeueAwaitingReport,
    ReportSession,
    WaitForAuthorization,
    None = Nothing,
    RetryAfterDelay = QueueRetry,
    RetryAwaitingReport = RequeueAwaitingReport,
    ServiceSessionReport = ReportSession,
}
