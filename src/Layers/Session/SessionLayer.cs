/*
 * Runs every protocol operation on one background worker thread and drives it with incoming frames
 * and timer expiries. Callers queue operations as normal (ExecuteAsync), exclusive
 * (ExecuteExclusiveAsync) or deferred (ExecuteDeferredAsync) work. The frame-layer callback and
 * the TimeoutManager only release the worker. Each cycle, Wait promotes queued operations into
 * runningOperations under locker. Proceed then hands each buffered frame, plus one pass with no
 * frame, to every running operation and sends the CommandMessages they return. Exclusive
 * operations run one at a time per session id. Deferred ones are released per (session id, node
 * id) pair only when an operation pulses that pair.
 */
namespace ZWave.Layers.Session
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Utils;

    public class SessionLayer : ISessionLayer
    {
        /// <summary>
        /// Sequence numbers handed out by SequenceNumber stay in the range 1 to 126, because
        /// reaching this maximum resets the counter to the minimum.
        /// </summary>
        private const Byte MIN_SEQUENCE_NUMBER = 1;
        private const Byte MAX_SEQUENCE_NUMBER = 127;

        private IFrameLayer mFrameLayer;

        private Byte mSequenceNumber = MIN_SEQUENCE_NUMBER;
        private Boolean mIsAutoIncrementSequenceNumber = true;
        private long counter = 0;

        /// <summary>
        /// With auto-increment on, each read advances the counter before returning it. For example,
        /// 125 gives 126, then 127 is reset to 1, and the next read gives 2. With it off, reads
        /// return the stored value without advancing it.
        /// </summary>
        public Byte SequenceNumber
        {
            get
            {
                if (this.IsAutoIncrementSequenceNumber)
                {
                    mSequenceNumber++;
                }
                if (mSequenceNumber == MAX_SEQUENCE_NUMBER)
                {
                    mSequenceNumber = MIN_SEQUENCE_NUMBER;
                }
                return mSequenceNumber;
            }
        }

        /// <summary>
        /// CurrentSequenceNumber
        /// </summary>
        public Byte CurrentSequenceNumber 
        {
            get
            {
                return mSequenceNumber;
            }
        }

        /// <summary>
        /// IsAutoIncrementSequenceNumber
        /// </summary>
        public Boolean IsAutoIncrementSequenceNumber
        {
            get
            {
                return mIsAutoIncrementSequenceNumber;
            }
            // Switching from true to false advances the counter once, so the fixed number used
            // from then on is not one already handed out. Any other change, or setting the same
            // value again, leaves the counter alone.
            set
            {
                if (mIsAutoIncrementSequenceNumber && (mIsAutoIncrementSequenceNumber != value))
                {
                    mSequenceNumber++;
                }
                mIsAutoIncrementSequenceNumber = value;
            }
        }

        private TimeoutManager timeoutManager = new TimeoutManager();
        /// <summary>
        /// Normal operations waiting to be moved into runningOperations on the worker's next cycle;
        /// guarded by locker.
        /// </summary>
        private Queue<OperationBase> pendingOperations = new Queue<OperationBase>();
        /// <summary>
        /// Exclusive operations keyed by session id. Wait starts the head of a queue only while
        /// that session id is absent from runningExclusiveSessions.
        /// </summary>
        private Dictionary<Byte, Queue<OperationBase>> pendingExclusiveOperations = new Dictionary<byte, Queue<OperationBase>>();
        /// <summary>
        /// Touched only on the worker thread, except for the UniqueCategory check in ExecuteAsync
        /// and Wait's closing check. It is iterated from the end so finished entries can be removed
        /// in place.
        /// </summary>
        private List<OperationBase> runningOperations = new List<OperationBase>();
        private List<Byte> runningExclusiveSessions = new List<byte>();
        /// <summary>
        /// Frames from the frame layer, buffered until Proceed takes them; guarded by
        /// pendingRecivedFramesLocker rather than locker.
        /// </summary>
        private Queue<IDataFrame> pendingRecivedFrames = new Queue<IDataFrame>();

        /// <summary>
        /// (session id, node id) pairs whose deferred queues Wait should try to advance. Wait
        /// removes a pair once its queue entry is gone.
        /// </summary>
        private List<Pair<Byte, Byte>> deferredOperationsPulseList = new List<Pair<Byte, Byte>>();
        private Dictionary<Pair<Byte, Byte>, Queue<OperationBase>> deferredOperations = new Dictionary<Pair<Byte, Byte>, Queue<OperationBase>>(new PairComparer<byte,byte>());

        /// <summary>
        /// Per-pair mode set through SetDeferredMode. KeepOpened stops Proceed from releasing a
        /// pulse entry for that pair.
        /// </summary>
        private Dictionary<Pair<Byte, Byte>, DeferredMode> deferredOperationsMode = new Dictionary<Pair<Byte, Byte>, DeferredMode>(new PairComparer<byte, byte>());

        /// <summary>
        /// deferredOperations locker
        /// </summary>
        private Object locker = new Object();

        /// <summary>
        /// object for thr free entry to the Queues
        /// </summary>
        private Object lockerSync = new Object();

        private Object pendingRecivedFramesLocker = new Object();

        /// <summary>
        /// Static, so session ids from the parameterless OpenSession are shared across all
        /// SessionLayer instances.
        /// </summary>
        private static Byte IdCounter = 0;

        /// <summary>
        /// False means there is work, so Wait must not block. Every producer sets it to false and
        /// pulses locker, and Wait sets it back to true after promoting work.
        /// </summary>
        private volatile Boolean blockWorker = true;
        private Boolean IsClearOperationsRequested = false;

        private SortedList<Byte, SessionClient> clients = new SortedList<Byte, SessionClient>();

        /// <summary>
        /// Must be called once before use. It subscribes to incoming frames and timeout expiry,
        /// starts the 200 ms timeout timer, and starts the background worker that runs
        /// OperationWork.
        /// </summary>
        public void Init(IFrameLayer frameLayer)
        {
            this.mFrameLayer = frameLayer;
            this.mFrameLayer.FrameTransmition += FrameReceived;
            this.timeoutManager.ExpiredTimeout += timeoutManager_ExpiredTimeout;
            this.timeoutManager.Go();

            Thread t = new Thread(OperationWork)
            {
                Name = "SessionLayer operations loop",
                IsBackground = true
            };

            t.Start();
        }

        /// <summary>
        /// Runs on the timer thread after an OperationTimeout has expired and its OnExpired action
        /// has run. It only wakes the worker so running operations get a Next call and can react to
        /// the expiry.
        /// </summary>
        void timeoutManager_ExpiredTimeout()
        {
            lock (locker)
            {
                blockWorker = false;
                Monitor.Pulse(locker);
            }
        }

        /// <summary>
        /// Does not wake the worker. The operation stays parked in its (SessionId, nodeId) queue
        /// until some running operation pulses that pair and Wait moves it on. Because it is marked
        /// exclusive, it is then routed through the session's exclusive queue.
        /// </summary>
        public void ExecuteDeferredAsync(Byte nodeId, OperationBase operation)
        {
            lock (locker)
            {
                operation.TimeoutManager = this.timeoutManager;
                operation.IsRunningExclusive = true;

                Pair<Byte, Byte> pair = new Pair<Byte, Byte>(operation.SessionId, nodeId);

                if (!deferredOperations.ContainsKey(pair))
                {
                    deferredOperations.Add(pair, new Queue<OperationBase>());
                }

                deferredOperations[pair].Enqueue(operation);
            }
        }

        /// <summary>
        /// If a running operation with the same UniqueCategory is neither Completed nor Failed, the
        /// new operation is dropped silently and no callback runs. Only running operations are
        /// compared; queued ones are not.
        /// </summary>
        public void ExecuteAsync(OperationBase operation)
        {
            lock (locker)
            {
                if (operation.UniqueCategory != null)
                {
                    foreach (OperationBase rt_op in this.runningOperations)
                    {
                        if (rt_op.UniqueCategory != null)
                        {
                            if (rt_op.UniqueCategory == operation.UniqueCategory)
                            {
                                if (rt_op.State != OperationStates.Completed && rt_op.State != OperationStates.Failed)
                                {
                                    operation = null;
                                    break;
                                }
                            }
                        }
                    }
                }
                if (operation != null)
                {
                    operation.TimeoutManager = timeoutManager;
                    pendingOperations.Enqueue(operation);

                    Utils.Tools._writeDebugDiagnosticMessage(String.Format("{0}:{1}^{2}", operation.GetType().Name, operation.Id, operation.SessionId.ToString("00")));

                    this.blockWorker = false;
                    Monitor.Pulse(locker);
                }
            }
        }

        /// <summary>
        /// A null operation is ignored. Otherwise the operation joins its session's exclusive
        /// queue, and Wait starts it once no other exclusive operation of that session is running.
        /// </summary>
        public void ExecuteExclusiveAsync(OperationBase operation)
        {
            lock (locker)
            {
                if (operation != null)
                {
                    operation.TimeoutManager = timeoutManager;
                    operation.IsRunningExclusive = true;

                    if (!pendingExclusiveOperations.ContainsKey(operation.SessionId))
                    {
                        pendingExclusiveOperations.Add(operation.SessionId, new Queue<OperationBase>());
                    }

                    pendingExclusiveOperations[operation.SessionId].Enqueue(operation);

                    this.blockWorker = false;
                    Monitor.Pulse(locker);
                }
            }
        }

        /// <summary>
        /// Worker loop run on the background thread started by Init. It never returns, so the
        /// thread lives as long as the process.
        /// </summary>
        private void OperationWork()
        {
            while (true)
            {
                Wait();
                Proceed();
            }
        }

        /// <summary>
        /// Runs on the worker thread after Wait has promoted new work. It feeds frames to running
        /// operations, releases deferred pulses and retires finished operations.
        /// </summary>
        private void Proceed()
        {
            // Only the frames present now are taken. Frames arriving during this pass stay queued
            // and have already released the worker for another cycle.
            Int32 count = 0;
            lock (pendingRecivedFramesLocker)
            {
                count = this.pendingRecivedFrames.Count;
            }

            // One extra iteration beyond the frame count passes a null frame, so operations
            // advance even when no frame arrived. For example, 2 buffered frames give 3 passes
            // over runningOperations.
            for (int i = 0; i < count + 1; i++)
            {
                IDataFrame frame = null;
                if (i < count)
                {
                    lock (pendingRecivedFramesLocker)
                    {
                        frame = this.pendingRecivedFrames.Dequeue();
                    }
                }

                // Iterated backwards so RemoveAt(j) below does not shift operations still to be
                // visited.
                for (int j = this.runningOperations.Count - 1; j >= 0; j--)
                {
                    Next(this.runningOperations[j], frame);

                    // Each pulse entry pairs a node id (Key) with an optional operation (Value) of
                    // the running operation's session. The pair is always added to
                    // deferredOperationsPulseList so Wait will look at it.
                    if (this.runningOperations[j].DeferredPulseList.Count > 0)
                    {
                        lock (locker)
                        {
                            blockWorker = false;
                            for (Int32 k = this.runningOperations[j].DeferredPulseList.Count - 1; k >= 0; k--)
                            {
                                var item = this.runningOperations[j].DeferredPulseList.ElementAt(k);

                                var pair = new Pair<Byte, Byte>(this.runningOperations[j].SessionId, item.Key);

                                deferredOperationsPulseList.Add(pair);

                                // An entry is released only when the session has no pending
                                // exclusive work, the pair has no queued deferred operations, and
                                // the pair is not KeepOpened. Otherwise the entry stays and is
                                // retried on the next pass.
                                if (!pendingExclusiveOperations.ContainsKey(pair.First) ||
                                    pendingExclusiveOperations[pair.First].Count == 0)
                                {
                                    if (!deferredOperations.ContainsKey(pair) ||
                                        deferredOperations[pair].Count == 0)
                                    {
                                        if (!deferredOperationsMode.ContainsKey(pair) ||
                                            deferredOperationsMode[pair] != DeferredMode.KeepOpened)
                                        {
                                            if (item.Value != null)
                                            {
                                                ExecuteDeferredAsync(item.Key, item.Value);
                                            }
                                            // The entry is removed only after its operation, if
                                            // any, has been parked as deferred work, so a released
                                            // pulse never loses its operation.
                                            this.runningOperations[j].DeferredPulseList.Remove(item.Key);

                                            Monitor.Pulse(locker);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Completed and Failed are final. The callback runs on the worker thread
                    // before the operation is dropped, an exclusive one frees its session so the
                    // next exclusive operation can start, and the running operations of its
                    // session may queue their follow-up operations.
                    if (this.runningOperations[j].State == OperationStates.Completed ||
                        this.runningOperations[j].State == OperationStates.Failed)
                    {
                        if (this.runningOperations[j].CompletedCallback != null)
                        {
                            this.runningOperations[j].CompletedCallback(this.runningOperations[j]);
                        }

                        if (this.runningOperations[j].IsRunningExclusive)
                        {
                            this.runningExclusiveSessions.Remove(this.runningOperations[j].SessionId);
                        }

                        foreach (OperationBase operation in this.runningOperations)
                        {
                            NextAfterOperationCompleted(operation, this.runningOperations[j]);
                        }

                        lock (locker)
                        {
                            this.runningOperations.RemoveAt(j);
                        }
                    }
                }
            }

            // While exclusive queues or pulsed pairs remain, the worker is released again so the
            // next Wait keeps draining them without blocking.
            if (pendingExclusiveOperations.Count > 0 || deferredOperationsPulseList.Count > 0)
            {
                lock (locker)
                {
                    blockWorker = false;
                    Monitor.Pulse(locker);
                }
            }
        }

        /// <summary>
        /// Blocks until a producer clears blockWorker. It then moves deferred, normal and exclusive
        /// work into runningOperations, all under locker, and blocks again on the next call.
        /// </summary>
        private void Wait()
        {
            lock (locker)
            {
                while (blockWorker)
                {
                    // Closing check. Once WaitOperationsCompleted has been called and nothing is
                    // queued, the handle is set on each wait while only IsService operations, or
                    // none, remain running.
                    if (mIsClosing && pendingOperations.Count == 0)
                    {
                        Boolean hasActiveOperations = false;
                        if (runningOperations.Count > 0)
                        {
                            foreach (OperationBase runningOperation in runningOperations)
                            {
                                if (!runningOperation.IsService)
                                {
                                    hasActiveOperations = true;
                                }
                            }
                        }
                        if (!hasActiveOperations)
                        {
                            mClosingWaitHandle.Set();
                        }
                    }
                    Monitor.Wait(locker);
                }

                // For each pulsed pair, at most one deferred operation moves per cycle. An
                // exclusive head moves only into an empty exclusive queue of its session, so it
                // waits its turn. An empty queue is dropped here, and the pair itself is dropped
                // on a later cycle when its key is missing.
                for (Int32 k = deferredOperationsPulseList.Count - 1; k >= 0; k--)
                {
                    var pair = deferredOperationsPulseList[k];
                    if (deferredOperations.ContainsKey(pair))
                    {
                        if (deferredOperations[pair].Count > 0)
                        {
                            OperationBase operation = deferredOperations[pair].Peek();

                            if (operation.IsRunningExclusive)
                            {
                                if (!pendingExclusiveOperations.ContainsKey(pair.First))
                                {
                                    pendingExclusiveOperations.Add(pair.First, new Queue<OperationBase>());
                                }
                                if (pendingExclusiveOperations[pair.First].Count == 0)
                                {
                                    pendingExclusiveOperations[pair.First].Enqueue(deferredOperations[pair].Dequeue());
                                }
                            }
                            else
                            {
                                pendingOperations.Enqueue(deferredOperations[pair].Dequeue());
                            }
                        }
                        else
                        {
                            deferredOperations.Remove(pair);
                        }
                    }
                    else
                    {
                        deferredOperationsPulseList.RemoveAt(k);
                    }
                }

                // Normal operations start at once and run alongside everything already running.
                while (pendingOperations.Count > 0)
                {
                    runningOperations.Add(pendingOperations.Dequeue());
                }
                if (pendingExclusiveOperations.Count > 0)
                {
                    // Keys are copied first because the loop removes empty queues from the
                    // dictionary it iterates over.
                    byte[] keys = pendingExclusiveOperations.Keys.ToArray();
                    foreach (byte sessionId in keys)
                    {
                        if (pendingExclusiveOperations[sessionId].Count > 0)
                        {
                            if (!runningExclusiveSessions.Contains(sessionId))
                            {
                                // One exclusive operation per session: marking the session here
                                // blocks further exclusive starts for it until Proceed sees this
                                // one finish.
                                runningExclusiveSessions.Add(sessionId);
                                runningOperations.Add(pendingExclusiveOperations[sessionId].Dequeue());
                            }
                        }
                        else
                        {
                            pendingExclusiveOperations.Remove(sessionId);
                        }
                    }
                }

                // A ClearQueue request drops all running operations without running their
                // CompletedCallback, and frees the sessions of the dropped exclusive ones.
                if (IsClearOperationsRequested)
                {
                    this.runningOperations.Clear();
                    this.runningExclusiveSessions.Clear();
                    IsClearOperationsRequested = false;
                }

                blockWorker = true;
            }

        }

        /// <summary>
        /// A frame is offered only to operations of the same session, and only on the first Next
        /// call. Every message the operation returns is sent in order until it returns null, each
        /// getting a sequence number when required.
        /// </summary>
        private void Next(OperationBase operation, IDataFrame frame)
        {
            if (operation.State == OperationStates.Queued ||
                operation.State == OperationStates.Running)
            {
                if (frame != null)
                {
                    if (frame.SessionId == operation.SessionId)
                    {
                        operation.ReceivedFrame = frame;
                    }
                }
                CommandMessage commandMessage = operation.Next();
                operation.ReceivedFrame = null;

                while (commandMessage != null)
                {
                    this.SendCommandMessage(operation.SessionId, commandMessage);
                    commandMessage = operation.Next();
                }
            }
        }
        /// <summary>
        /// While the operation is Queued or Running and the session ids match, every follow-up
        /// operation it yields is queued as normal work until it yields null.
        /// </summary>
        private void NextAfterDefferedQueueHandled(OperationBase operation, Byte nodeId, Byte sessionId)
        {
            if (operation.State == OperationStates.Queued ||
                operation.State == OperationStates.Running)
            {
                if (sessionId == operation.SessionId)
                {
                    var nextOperation = operation.NextAfterDefferedQueueHandled();
                    while (nextOperation != null)
                    {
                        this.ExecuteAsync(nextOperation);
                        nextOperation = operation.NextAfterDefferedQueueHandled();
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as above, keyed on the session of the completed operation: each follow-up
        /// operation is queued through ExecuteAsync, including its UniqueCategory check.
        /// </summary>
        private void NextAfterOperationCompleted(OperationBase operation, OperationBase completedOperation)
        {
            if (operation.State == OperationStates.Queued ||
                operation.State == OperationStates.Running)
            {
                if (completedOperation.SessionId == operation.SessionId)
                {
                    var nextOperation = operation.NextAfterOperationCompleted();
                    while (nextOperation != null)
                    {
                        this.ExecuteAsync(nextOperation);
                        nextOperation = operation.NextAfterOperationCompleted();
                    }
                }
            }
        }
        /// <summary>
        /// Called under locker in FrameReceived. It yields 1, 2, 3 and so on, and returns to 0
        /// after long.MaxValue instead of overflowing.
        /// </summary>
        private long GetReceivedCounter()
        {
            if (this.counter < long.MaxValue)
            {
                this.counter++;
            }
            else
            {
                this.counter = 0;
            }
            return this.counter;
        }

        /// <summary>
        /// Runs on the frame layer's thread. Nothing is buffered while the frame layer is in read
        /// mode, and outgoing, ack and invalid frames are ignored. Accepted frames get an arrival
        /// counter and release the worker.
        /// </summary>
        private void FrameReceived(IDataFrame dataFrame)
        {
            if (!this.mFrameLayer.ReadMode)
            {
                if (!dataFrame.IsOutcome && !dataFrame.IsAck && !dataFrame.IsInvalid)
                {
                    lock (locker)
                    {
                        dataFrame.SessionLayerCounter = GetReceivedCounter();

                        lock (pendingRecivedFramesLocker)
                        {
                            this.pendingRecivedFrames.Enqueue(dataFrame);
                        }
                        this.blockWorker = false;
                        Monitor.Pulse(locker);
                    }
                }
            }
        }

        /// <summary>
        /// Reading SequenceNumber advances the shared counter when auto-increment is on, so
        /// messages that need no number or carry a custom one do not consume a value.
        /// </summary>
        private void SendCommandMessage(Byte sessionId, CommandMessage commandMessage)
        {
            //Set sequence number
            if (commandMessage.IsSequenceNumberRequired && !commandMessage.IsCustomSequenceNumber)
            {
                commandMessage.SequenceNumber = this.SequenceNumber;
            }

            this.mFrameLayer.Write(sessionId, commandMessage);
        }


        /// <summary>
        /// Flags the request and releases the worker, whose next Wait then clears
        /// runningOperations.
        /// </summary>
        public void ClearQueue()
        {
            lock (locker)
            {
                this.IsClearOperationsRequested = true;
                this.blockWorker = false;
                Monitor.Pulse(locker);
            }
        }

        /// <summary>
        /// Throws if the id is already in use; otherwise the client is registered and started in
        /// the frame layer.
        /// </summary>
        public SessionClient OpenSession(Byte sessionId)
        {
            var sessionClient = new SessionClient(this);
            if (this.clients.ContainsKey(sessionId))
            {
                throw new ApplicationException("Session client already existed");
            }
            sessionClient.SessionId = sessionId;
            this.clients.Add(sessionClient.SessionId, sessionClient);
            this.mFrameLayer.StartClient(sessionClient.SessionId);

            return sessionClient;
        }

        /// <summary>
        /// Picks the next free id after the shared IdCounter. For example, with ids 1 and 2 taken
        /// and the counter at 0, it tries 1, then 2, and chooses 3. During the search the counter
        /// wraps from 100 to 0. More than 90 open clients makes it throw.
        /// </summary>
        public SessionClient OpenSession()
        {
            SessionLayer.IdCounter++;
            var sessionClient = new SessionClient(this);
            if (this.clients.Count > 90)
            {
                throw new ApplicationException("too many opened sessions");
            }
            else
            {
                while (this.clients.ContainsKey(SessionLayer.IdCounter))
                {
                    SessionLayer.IdCounter++;
                    if (SessionLayer.IdCounter == 100)
                    {
                        SessionLayer.IdCounter = 0;
                    }
                }
                sessionClient.SessionId = SessionLayer.IdCounter;
                this.clients.Add(sessionClient.SessionId, sessionClient);
            }
            this.mFrameLayer.StartClient(sessionClient.SessionId);

            return sessionClient;
        }

        /// <summary>
        /// Closes the client in the frame layer before dropping it from the registry; an unknown id
        /// is simply not found in the registry.
        /// </summary>
        public void CloseSession(Byte sessionId)
        {
            this.mFrameLayer.CloseClient(sessionId);
            this.clients.Remove(sessionId);
        }

        private volatile Boolean mIsClosing = false;
        private System.Threading.AutoResetEvent mClosingWaitHandle;

        /// <summary>
        /// Records the handle and the flag and wakes the worker. The handle is set from Wait once
        /// the worker blocks with nothing queued and no non-service operation running.
        /// </summary>
        public void WaitOperationsCompleted(System.Threading.AutoResetEvent waitHandle)
        {
            lock (locker)
            {
                this.mClosingWaitHandle = waitHandle;
                mIsClosing = true;
                Monitor.Pulse(locker);
            }
        }

        /// <summary>
        /// Number of deferred operations still parked for the pair, or 0 when the pair has no
        /// queue.
        /// </summary>
        internal Int32 GetDeferredOperationsCount(Byte sessionId, Byte nodeId)
        {
            Int32 result = 0;

            var pair = new Pair<Byte, Byte>(sessionId, nodeId);

            if (deferredOperations.ContainsKey(pair))
            {
                result = deferredOperations[pair].Count;
            }

            return result;
        }

        /// <summary>
        /// Adds or overwrites the pair's mode. KeepOpened makes Proceed hold back pulse entries for
        /// that pair.
        /// </summary>
        internal void SetDeferredMode(Byte sessionId, Byte nodeId, DeferredMode mode)
        {
            Pair<Byte, Byte> pair =  new Pair<Byte, Byte>(sessionId, nodeId);
            
            if (!this.deferredOperationsMode.ContainsKey(pair))
            {
                this.deferredOperationsMode.Add(pair, mode);
            }
            else
            {
                this.deferredOperationsMode[pair] = mode;
            }
        }
    }
}
