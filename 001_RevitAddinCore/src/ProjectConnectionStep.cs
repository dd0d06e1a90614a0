namespace RevitAddin.Core;

public enum ProjectConnectionStep
{
    Nothing,
    QueueRetry,
    StopRetrying,
    RequeueAwaitingReport,
    ReportSession,
}
