/*
 * The caller's part of the stack for the tests: a frame layer that records what the session layer
 * writes and lets a test hand it received frames, an application layer that keeps what
 * ZWaveManager gives it, and small commands, handlers and a request/reply operation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ZWave.Enums;
using ZWave.Layers;
using ZWave.Layers.Frame;

namespace ZWave.Tests
{
    /// <summary>
    /// The header passed in also serves as the frame buffer, so a test frame's bytes are exactly
    /// its header.
    /// </summary>
    public class TestFrame : CustomDataFrame
    {
        byte[] mHeader;

        public TestFrame(byte sessionId, params byte[] header)
        {
            this.SessionId = sessionId;
            this.mHeader = header;
        }

        public override byte[] Header
        {
            get { return this.mHeader; }
        }

        public override byte[] GetFrameBuffer()
        {
            return this.mHeader;
        }
    }

    public class TestFrameLayer : IFrameLayer
    {
        public ITransportLayer TransportLayer;
        /// <summary>
        /// A blocking collection, so Next on the test thread can wait for writes made on other
        /// threads.
        /// </summary>
        public BlockingCollection<CommandMessage> Written = new BlockingCollection<CommandMessage>();
        /// <summary>
        /// Log of "start N" and "close N" entries in call order, which J14 compares whole.
        /// </summary>
        public List<string> Clients = new List<string>();

        public bool ReadMode
        {
            get { return false; }
        }

        public event Action<IDataFrame> FrameTransmition;

        public void Init(ITransportLayer transportLayer)
        {
            // Only keeps the transport and never subscribes to it, so received frames reach the
            // session layer only through Receive.
            this.TransportLayer = transportLayer;
        }

        public void Write(byte sessionId, CommandMessage commandMessage)
        {
            this.Written.Add(commandMessage);
        }

        public void StartClient(byte sessionId)
        {
            this.Clients.Add("start " + sessionId);
        }

        public void CloseClient(byte sessionId)
        {
            this.Clients.Add("close " + sessionId);
        }

        public void Receive(byte sessionId, params byte[] header)
        {
            // The event is raised without a null check, so Receive needs a subscriber on
            // FrameTransmition.
            this.FrameTransmition(new TestFrame(sessionId, header));
        }

        /// <summary>
        /// The next written command, or null when none comes within the time.
        /// </summary>
        public CommandMessage Next(int timeoutMs = 2000)
        {
            CommandMessage message;
            // On timeout TryTake leaves the message null, which tests read as "nothing was sent".
            this.Written.TryTake(out message, timeoutMs);
            return message;
        }
    }

    public class TestApplicationLayer : IApplicationLayer
    {
        public ISessionLayer SessionLayer;
        public ITransportLayer TransportLayer;

        public byte ApiType
        {
            // ApiType 7; StorageHeader records the application layer's ApiType in capture files.
            get { return 7; }
        }

        public void Init(ISessionLayer sessionLayer, ITransportLayer transportLayer, bool useExternalCommandClassesStorage)
        {
            this.SessionLayer = sessionLayer;
            this.TransportLayer = transportLayer;
        }
    }

    public class TestStack
    {
        public TestFrameLayer FrameLayer = new TestFrameLayer();
        public TestApplicationLayer ApplicationLayer = new TestApplicationLayer();
        public ZWaveManager Manager;

        public TestStack()
        {
            // The manager's constructor fills the application layer's SessionLayer and
            // TransportLayer, which Session and Transport then read.
            this.Manager = new ZWaveManager(this.FrameLayer, this.ApplicationLayer, null);
        }

        public ISessionLayer Session
        {
            get { return this.ApplicationLayer.SessionLayer; }
        }

        public ITransportLayer Transport
        {
            get { return this.ApplicationLayer.TransportLayer; }
        }
    }

    /// <summary>
    /// Sends exactly the header bytes it was given.
    /// </summary>
    public class TestCommand : CommandMessage
    {
        byte[] mHeader;

        public TestCommand(params byte[] header)
        {
            this.mHeader = header;
        }

        protected override byte[] GetHeader()
        {
            return this.mHeader;
        }
    }

    /// <summary>
    /// Matches frames whose header equals the bytes it was given, as J9 shows with a longer header
    /// being rejected.
    /// </summary>
    public class TestHandler : CommandHandler
    {
        byte[] mHeader;

        public TestHandler(params byte[] header)
        {
            this.mHeader = header;
        }

        protected override byte[] GetHeader()
        {
            return this.mHeader;
        }
    }

    /// <summary>
    /// Sends Request, then completes on a frame matching Reply. With a timeout the request sets up
    /// a timer whose expiry fails the operation; the reply tears it down.
    /// </summary>
    public class RequestOperation : OperationBase
    {
        public TestCommand Request;
        public TestHandler Reply;
        /// <summary>
        /// Counts expiries; J10 expects 1 when no reply comes and 0 when the reply clears the
        /// timer.
        /// </summary>
        public int Expired;
        /// <summary>
        /// Each end of the operation adds one entry, and WaitEnded takes one.
        /// </summary>
        public BlockingCollection<OperationBase> Ended = new BlockingCollection<OperationBase>();
        TimeSpan mTimeout;

        public RequestOperation(byte request, byte reply, int timeoutMs = 0)
        {
            this.Request = new TestCommand(request);
            this.Reply = new TestHandler(reply);
            // The default of 0 gives a zero span; the J10 tests pass 300 and 400.
            this.mTimeout = TimeSpan.FromMilliseconds(timeoutMs);
            // The callback is set before Initialize, so it is in place before the workflow is
            // built.
            this.CompletedCallback = x => this.Ended.Add(x);
            this.Initialize();
        }

        protected override void CreateWorkflow()
        {
            // The starting unit sends Request and sets up the timer; an expiry runs
            // OnTimeoutExpired.
            this.OperationUnits.Add(new OperationUnit(null, null, this.Request, TimerActions.SetUp, this.mTimeout, this.OnTimeoutExpired));
            // A frame matching Reply completes the operation and tears the timer down.
            this.OperationUnits.Add(new OperationUnit(this.Reply, this.SetStateCompleted, null, TimerActions.TearDown));
        }

        protected override void OnTimeoutExpired()
        {
            // Counted before the base call, so the count is already raised by the time the
            // operation ends.
            this.Expired++;
            base.OnTimeoutExpired();
        }

        public bool WaitEnded(int timeoutMs = 2000)
        {
            OperationBase operation;
            // Taking consumes the entry, so a second WaitEnded needs another end.
            return this.Ended.TryTake(out operation, timeoutMs);
        }
    }
}
