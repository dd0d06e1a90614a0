using System;
using System.Threading;
using System.Threading.Tasks;

namespace RevitAddin.Core;

/// <summary>
/// How one host's import runs its direct upload.
///
/// Cancellation is expected and reported as "canceled", not as a failure, or every
/// cancel would be logged as a broken upload.
/// </summary>
public sealed class DirectImportUploadRun
{
    private readonly Action<string> _information;
    private readonly Action<Exception?, string> _warning;

    public DirectImportUploadRun(Action<string> information, Action<Exception?, string> warning)
    {
        _information = information ?? throw new ArgumentNullException(nameof(information));
        _warning = warning ?? throw new ArgumentNullException(nameof(warning));
    }

    /// <summary>
    /// Builds the upload of the compressed model as its own resumable session. The
    /// resumable-upload wrapper is disposed once the upload is over.
    /// </summary>
    public static Func<CancellationToken, Task> Upload(
        ServiceClient client, ModelMutationIntent intent, ImportUploadPlan plan,
        GzippedIfc file, string sessionToken)
        => async cancellationToken =>
        {
            using GcsResumableUpload uploader = new();
            // The using declaration disposes the uploader once this await ends, whether the upload
            // succeeded, failed or was canceled.
            await client
                .UploadImportAsync(intent, plan, file, sessionToken, uploader, cancellationToken)
                .ConfigureAwait(false);
        };

    /// <summary>
    /// Runs the upload, removes its staged copy, lets the host end the attempt and say
    /// whether it is still current, disposes the cancellation, then resumes the import or
    /// drops it.
    /// </summary>
    public async Task ExecuteAsync(
        Func<CancellationToken, Task> upload,
        CancellationTokenSource cancellation,
        Action deleteTempDir,
        Func<Exception?, bool> endAndCheckCurrent,
        Action abandon,
        Action raiseAgain)
    {
        ArgumentNullException.ThrowIfNull(upload);
        ArgumentNullException.ThrowIfNull(cancellation);
        ArgumentNullException.ThrowIfNull(deleteTempDir);
        ArgumentNullException.ThrowIfNull(endAndCheckCurrent);
        ArgumentNullException.ThrowIfNull(abandon);
        ArgumentNullException.ThrowIfNull(raiseAgain);

        // RunUploadAsync catches the upload's exception and returns it. The cleanup below
        // therefore runs after success, failure and cancellation alike.
        Exception? failure = await RunUploadAsync(upload, cancellation).ConfigureAwait(false);

        // The staged copy is removed before the host ends the attempt, so the host never resumes
        // with a staged copy still on disk.
        deleteTempDir();

        bool stillCurrent = endAndCheckCurrent(failure);
        // The source is disposed only after the host has ended the attempt. Nothing started by
        // this run uses its token after that.
        cancellation.Dispose();

        try
        {
            // A current attempt is resumed and a stale one is dropped. An exception from either is
            // only logged, because the upload itself has already ended.
            if (stillCurrent) raiseAgain();
            else abandon();
        }
        catch (Exception raiseAgainFailure)
        {
            _warning(raiseAgainFailure,
                "[import] the direct upload ended but its import could not be resumed or dropped");
        }
    }

    /// <summary>
    /// Runs the upload and returns how it ended: null on success, otherwise the exception,
    /// a cancellation being logged as information rather than as a failure.
    /// </summary>
    private async Task<Exception?> RunUploadAsync(
        Func<CancellationToken, Task> upload, CancellationTokenSource cancellation)
    {
        try
        {
            await upload(cancellation.Token).ConfigureAwait(false);
            return null;
        }
        catch (OperationCanceledException canceled) when (cancellation.IsCancellationRequested)
        {
            _information("[import] the direct upload was canceled");
            return canceled;
        }
        catch (Exception failure)
        {
            _warning(failure, "[import] the direct upload failed");
            return failure;
        }
    }
}
