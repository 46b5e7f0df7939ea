/*
 * Contract for the session layer, which sits on a frame layer and runs operations asynchronously.
 * An operation can run normally, exclusively, or deferred for a node id. The layer also clears its
 * queue, opens and closes sessions, and waits on an AutoResetEvent for operations to complete.
 */
using System.Threading;

namespace ZWave.Layers
{
    public interface ISessionLayer
    {
        byte SequenceNumber { get; }

        bool IsAutoIncrementSequenceNumber { get; set; }

        void Init(IFrameLayer frameLayer);

        void ExecuteAsync(OperationBase operation);

        void ExecuteExclusiveAsync(OperationBase operation);

        void ExecuteDeferredAsync(byte nodeId, OperationBase operation);

        void ClearQueue();

        /// <summary>
        /// With no argument, the layer picks the session id; the overload below uses the caller's
        /// id.
        /// </summary>
        Session.SessionClient OpenSession();

        Session.SessionClient OpenSession(byte sessionId);

        void CloseSession(byte sessionId);

        void WaitOperationsCompleted(AutoResetEvent waitHandle);
    }
}
