/*
 * Gives a caller a view of SessionLayer bound to one session id. Each execute call first runs the
 * optional BeforeExecute hook, then stamps the operation with this SessionId and hands it to the
 * shared layer. Deferred-operation queries are scoped by this SessionId and the given node.
 */
using System;

namespace ZWave.Layers.Session
{
    public class SessionClient
    {
        SessionLayer mSessionLayer;
        public byte SessionId { get; set; }

        /// <summary>
        /// Runs before SessionId is assigned. Any SessionId the hook sets on the operation is
        /// overwritten.
        /// </summary>
        public Action<OperationBase> BeforeExecute;

        internal SessionClient(SessionLayer sessionLayer)
        {
            mSessionLayer = sessionLayer;
        }

        public void ExecuteAsync(OperationBase operation)
        {
            if (this.BeforeExecute != null)
            {
                this.BeforeExecute(operation);
            }

            operation.SessionId = SessionId;
            mSessionLayer.ExecuteAsync(operation);
        }

        /// <summary>
        /// Same sequence as ExecuteAsync, except the operation is handed to the layer together with
        /// a target node id.
        /// </summary>
        public void ExecuteDeferredAsync(byte nodeId, OperationBase operation)
        {
            if (this.BeforeExecute != null)
            {
                this.BeforeExecute(operation);
            }

            operation.SessionId = SessionId;
            mSessionLayer.ExecuteDeferredAsync(nodeId, operation);
        }

        /// <summary>
        /// Counts only entries for this client's session and the given node.
        /// </summary>
        public int GetDeferredOperationsCount(byte nodeId)
        {
            return mSessionLayer.GetDeferredOperationsCount(SessionId, nodeId);
        }

        public void SetDeferredMode(byte nodeId, DeferredMode mode)
        {
            mSessionLayer.SetDeferredMode(SessionId, nodeId, mode);
        }
    }
}
