/*
 * Reads a fixed list of inputs in resumable slices, tied to a scope made of a document key, a
 * native operation id and a native revision. Each ReadSlice call continues from where the last one
 * stopped, writing each output at its input's index, and returns Pending when the expired callback
 * reports the deadline. GetResults hands out the outputs only after a Complete status. Both calls
 * first compare the supplied scope, and a mismatch or a throwing read leaves the capture
 * Invalidated for good.
 */
namespace RevitAddin.Core;

public sealed record CheckpointReadScope(
    string DocumentKey,
    string NativeOperationId,
    long NativeRevision);

public sealed class CheckpointReadSlices<TInput, TOutput>
{
    private readonly CheckpointReadScope _scope;
    private readonly TInput[] _inputs;
    private readonly TOutput[] _outputs;
    private readonly IReadOnlyList<TOutput> _results;
    private CheckpointReadSliceStatus _status;

    public CheckpointReadSlices(
        CheckpointReadScope scope,
        IEnumerable<TInput> inputs)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(inputs);
        _scope = scope;
        // The inputs are copied into an array, so later changes to the source sequence cannot
        // shift the indices that ReadCount uses for both arrays.
        _inputs = inputs.ToArray();
        _outputs = new TOutput[_inputs.Length];
        // Callers get a read-only view over the same array that ReadSlice fills, not a copy.
        _results = Array.AsReadOnly(_outputs);
    }

    public int Count => _inputs.Length;
    public int ReadCount { get; private set; }

    public CheckpointReadSliceStatus ReadSlice(
        CheckpointReadScope currentScope,
        Func<TInput, TOutput> read,
        Func<bool> expired)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(expired);
        // A different scope invalidates the capture before the status check, so the call returns
        // Invalidated without reading anything.
        MatchScope(currentScope);
        // Complete and Invalidated are final; calling again returns them without reading.
        if (_status is not CheckpointReadSliceStatus.Pending)
        {
            return _status;
        }
        try
        {
            while (ReadCount < Count)
            {
                _outputs[ReadCount] = read(_inputs[ReadCount]);
                ReadCount++;
                // Ownership transfers only after the final read; finishing at
                // the deadline must not turn into an idle wake that repeats it.
                if (ReadCount < Count && expired())
                {
                    // ReadCount is kept, so the next call resumes at the next input. With Count 3
                    // and the deadline reached after the first read, ReadCount is 1 and the next
                    // call starts with the second input.
                    return CheckpointReadSliceStatus.Pending;
                }
            }
            _status = CheckpointReadSliceStatus.Complete;
            return _status;
        }
        catch
        {
            // Invalidating here means the outputs already written can never be returned by
            // GetResults.
            Invalidate();
            throw;
        }
    }

    public IReadOnlyList<TOutput> GetResults(CheckpointReadScope currentScope)
    {
        MatchScope(currentScope);
        if (_status != CheckpointReadSliceStatus.Complete)
        {
            throw new InvalidOperationException(
                "Checkpoint read results require a complete capture of " +
                "the current scope.");
        }
        return _results;
    }

    public void Invalidate() => _status = CheckpointReadSliceStatus.Invalidated;

    private void MatchScope(CheckpointReadScope currentScope)
    {
        ArgumentNullException.ThrowIfNull(currentScope);
        // Record equality compares all three fields, so a change in NativeRevision alone
        // invalidates the capture.
        if (_scope != currentScope)
        {
            Invalidate();
        }
    }
}
