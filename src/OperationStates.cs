/*
 * Lifecycle states of an operation: queued, running, completed or failed, plus run-then-completed
 * and run-then-failed.
 */
namespace ZWave
{
    public enum OperationStates
    {
        Queued,

        Running,

        Completed,

        RunThenCompleted,

        RunThenFailed,

        Failed,
    }
}
