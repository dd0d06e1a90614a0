namespace RevitAddin.Core;

public enum ProjectConnectionStep
{
    Nothing,
    QueueRetry,
    StopRetrying,
    RequeueAwaitingReport,
    ReportSession,
    None = Nothing,
    RetryAfterDelay = QueueRetry,
    RetryAwaitingReport = RequeueAwaitingReport,
    ServiceSessionReport = ReportSession,
    WaitForAuthorization = StopRetrying,
}
