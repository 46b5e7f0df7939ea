/*
 * Example caller: records a request and its echo from a serial device, then replays the capture.
 * Usage: dotnet run --project examples/Capture -- PORT CAPTURE_FILE
 */
using System;
using System.Threading;
using Utils;
using ZWave;
using ZWave.Enums;
using ZWave.Layers;
using ZWave.Layers.Frame;

/// <summary>
/// Wraps one transport chunk as a frame: the chunk's whole buffer serves as both header and frame
/// buffer, and its session id and direction are carried over.
/// </summary>
class ChunkFrame : CustomDataFrame
{
    byte[] mHeader;

    public ChunkFrame(byte sessionId, DataChunk chunk)
    {
        // The chunk's array is kept by reference, so the frame's header and buffer are the same
        // bytes the transport delivered.
        this.mHeader = chunk.DataBuffer;
        this.SessionId = sessionId;
        this.IsOutcome = chunk.IsOutcome;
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

/// <summary>
/// Each received chunk becomes one frame; a command goes out as its header and payload.
/// </summary>
class ChunkFrameLayer : IFrameLayer
{
    /// <summary>
    /// Set by Init and used by Write, so Write needs Init to have run first.
    /// </summary>
    ITransportLayer mTransportLayer;

    public bool ReadMode
    {
        get { return false; }
    }

    public event Action<IDataFrame> FrameTransmition;

    public void Init(ITransportLayer transportLayer)
    {
        this.mTransportLayer = transportLayer;
        // Every chunk the transport reports, in either direction, is raised as one frame; the
        // null-conditional call lets chunks arrive while nobody listens.
        this.mTransportLayer.DataReceived += (sessionId, chunk) => this.FrameTransmition?.Invoke(new ChunkFrame(sessionId, chunk));
    }

    public void Write(byte sessionId, CommandMessage commandMessage)
    {
        // Header first, then payload; a null payload sends the header alone, so the three-byte
        // Command header goes out as exactly 01 20 05.
        var buffer = new System.Collections.Generic.List<byte>(commandMessage.Header);
        buffer.AddRange(commandMessage.PayloadData ?? new byte[0]);
        this.mTransportLayer.Write(sessionId, buffer.ToArray());
    }

    /// <summary>
    /// The transport needs no per-session setup here, so starting and closing a client do nothing.
    /// </summary>
    public void StartClient(byte sessionId) { }

    public void CloseClient(byte sessionId) { }
}

/// <summary>
/// Keeps the session and transport layers handed over by Init; Main reads TransportLayer right
/// after constructing ZWaveManager and relies on it being set by then.
/// </summary>
class ApplicationLayer : IApplicationLayer
{
    public ISessionLayer SessionLayer;
    public ITransportLayer TransportLayer;

    public byte ApiType
    {
        get { return 1; }
    }

    public void Init(ISessionLayer sessionLayer, ITransportLayer transportLayer, bool useExternalCommandClassesStorage)
    {
        this.SessionLayer = sessionLayer;
        this.TransportLayer = transportLayer;
    }
}

/// <summary>
/// Command and Reply carry the same three-byte header, so the handler matches the device echoing
/// the command back.
/// </summary>
class Command : CommandMessage
{
    protected override byte[] GetHeader()
    {
        return new byte[] { 0x01, 0x20, 0x05 };
    }
}

class Reply : CommandHandler
{
    protected override byte[] GetHeader()
    {
        return new byte[] { 0x01, 0x20, 0x05 };
    }
}

/// <summary>
/// Sends the request and completes on its echo; fails when no echo comes within two seconds.
/// </summary>
class PingOperation : OperationBase
{
    public PingOperation()
    {
        this.Initialize();
    }

    protected override void CreateWorkflow()
    {
        // Starting unit: with no handler it sends the command at once and sets up a two-second
        // timer whose expiry runs OnTimeoutExpired.
        this.OperationUnits.Add(new OperationUnit(null, null, new Command(), TimerActions.SetUp, TimeSpan.FromSeconds(2), this.OnTimeoutExpired));
        // Matching the echo completes the operation and tears down the timer set up by the first
        // unit.
        this.OperationUnits.Add(new OperationUnit(new Reply(), this.SetStateCompleted, null, TimerActions.TearDown));
    }
}

static class Program
{
    static int Main(string[] args)
    {
        // Exit codes: 2 for wrong usage, 1 when the connection fails or the echo never comes, 0
        // when the operation completed.
        if (args.Length != 2)
        {
            Console.WriteLine("usage: Capture PORT CAPTURE_FILE");
            return 2;
        }

        var applicationLayer = new ApplicationLayer();
        var manager = new ZWaveManager(new ChunkFrameLayer(), applicationLayer, null);
        var transport = applicationLayer.TransportLayer;

        // Storage is pointed at the capture file before connecting, so the traffic that follows
        // goes into it.
        manager.SetStoragePath(args[1], true);
        // Session 1 on the named serial port at 115200 baud; any status but Done ends the run
        // before anything is sent.
        var status = transport.Connect(1, new SerialPortDataSource { SourceName = args[0], BaudRate = BaudRates.Rate_115200 });
        Console.WriteLine("connect {0}: {1}", args[0], status);
        if (status != CommunicationStatuses.Done)
        {
            return 1;
        }

        var operation = new PingOperation();
        // Blocks until the operation ends, either on the echo or on the two-second expiry.
        new SessionLayerSync(applicationLayer.SessionLayer.OpenSession(1)).Execute(operation);
        Console.WriteLine("operation completed: {0}", operation.IsCompleted);

        // The local time in sortable "s" form; StorageHeader cuts a comment longer than 500
        // characters.
        manager.SetStorageComment("echo example " + DateTime.Now.ToString("s"));
        transport.Connect(1, null);
        manager.SetStoragePath(null, false);

        Console.WriteLine("replay of {0}:", args[1]);
        // Subscribed before ConnectToDump so the replayed chunks are printed; "in " is padded to
        // the width of "out" so the hex columns line up.
        transport.DataReceived += (sessionId, chunk) =>
            Console.WriteLine("  session {0} {1} {2}", sessionId, chunk.IsOutcome ? "out" : "in ", chunk.DataBuffer.GetHex(" ", false));
        manager.ConnectToDump(args[1], null);
        // A fixed one-second pause gives the replay time to deliver its chunks; nothing signals
        // that the replay has finished.
        Thread.Sleep(1000);

        // The header is read back from the file, and the comment is printed only when loading
        // succeeds.
        if (manager.LoadStorageHeader(args[1]))
        {
            Console.WriteLine("comment: {0}", manager.GetStorageComment());
        }
        // The exit code depends only on the live operation, not on the replay.
        return operation.IsCompleted ? 0 : 1;
    }
}
