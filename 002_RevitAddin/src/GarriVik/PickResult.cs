namespace GarriVik
{
    /// <summary>
    /// The outcome of a pick: the picked value, or the reason there is none. A user cancel counts
    /// as Cancelled, not as Failed.
    /// </summary>
    public class PickResult<T>
    {
        private PickResult(bool succeeded, T result, PickFailureReason reason)
        {
            Succeeded = succeeded;
            Result = result;
            Reason = reason;
        }

        public bool Succeeded { get; }
        public T Result { get; }
        public PickFailureReason Reason { get; }
        public bool Cancelled => !Succeeded && Reason == PickFailureReason.UserCancelled;
        public bool Failed => !Succeeded && Reason != PickFailureReason.UserCancelled;

        public static PickResult<T> Success(T result) => new PickResult<T>(true, result, PickFailureReason.None);
        public static PickResult<T> Failure(PickFailureReason reason) => new PickResult<T>(false, default, reason);
    }
}
