/*
 * These xUnit tests drive a TestStack's transport and storage manager against socat
 * pseudo-terminals, a loopback TCP listener and capture files in the temp directory. Each test
 * instance subscribes to the transport's DataReceived event and queues every (session id, chunk)
 * pair into a blocking collection, which Read drains with a timeout. Capture files are built as a
 * StorageHeader buffer followed by serialized DataChunks, and Records parses them back after
 * skipping the fixed header size. Dispose calls Connect with session 0xff and a null source, then
 * deletes every path handed out by NewFile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;
using ZWave.Enums;
using ZWave.Exceptions;
using ZWave.Layers;

namespace ZWave.Tests
{
    /// <summary>
    /// socat serving pseudo-terminals at Paths: the echo device, or two linked ends as a cable.
    /// </summary>
    public class Socat : IDisposable
    {
        /// <summary>
        /// Started by the constructor and killed in Dispose, so each Socat must be disposed to stop
        /// its socat process.
        /// </summary>
        Process mProcess;
        /// <summary>
        /// Each path sits in the temp directory and is named "zw-" plus a GUID, so concurrent
        /// instances never share a link name.
        /// </summary>
        public string[] Paths;

        /// <summary>
        /// The first address is always a pty linked at Paths[0]. A null second address makes a
        /// second pty linked at Paths[1], which only works when count is 2.
        /// </summary>
        Socat(int count, string second)
        {
            this.Paths = Enumerable.Range(0, count).Select(x => Path.Combine(Path.GetTempPath(), "zw-" + Guid.NewGuid().ToString("N"))).ToArray();
            var first = "pty,raw,echo=0,link=" + this.Paths[0];
            this.mProcess = Process.Start("socat", new[] { first, second ?? "pty,raw,echo=0,link=" + this.Paths[1] });
            // Polls every 50 ms, up to 100 times (about 5 seconds), until every link exists. If
            // the links never appear, the constructor still returns and the later Connect fails.
            for (int i = 0; i < 100 && !this.Paths.All(File.Exists); i++)
            {
                Thread.Sleep(50);
            }
        }

        public static Socat Echo()
        {
            // Feeding the pty into cat sends every byte written to Paths[0] straight back, so the
            // pty acts as an echo device.
            return new Socat(1, "exec:cat");
        }

        public static Socat Cable()
        {
            // Two linked ptys act as a null-modem cable: bytes written at one path come out at the
            // other.
            return new Socat(2, null);
        }

        public void Dispose()
        {
            // WaitForExit after Kill ensures the process has exited before the next test starts.
            this.mProcess.Kill();
            this.mProcess.WaitForExit();
        }
    }

    public class TransportTests : IDisposable
    {
        TestStack stack = new TestStack();
        /// <summary>
        /// Filled from whatever thread raises DataReceived and consumed by Read, so tests can block
        /// for data without polling.
        /// </summary>
        BlockingCollection<Tuple<byte, DataChunk>> received = new BlockingCollection<Tuple<byte, DataChunk>>();
        List<string> files = new List<string>();

        public TransportTests()
        {
            this.stack.Transport.DataReceived += (sessionId, chunk) => this.received.Add(Tuple.Create(sessionId, chunk));
        }

        public void Dispose()
        {
            // Runs after every test, even when the test opened no connection.
            this.stack.Transport.Connect(0xff, null);
            this.files.ForEach(File.Delete);
        }

        string NewFile()
        {
            // GetTempFileName creates an empty file. Deleting it leaves a unique path that does
            // not exist yet, so the code under test creates the file itself. Dispose deletes it
            // later.
            var path = Path.GetTempFileName();
            File.Delete(path);
            this.files.Add(path);
            return path;
        }

        /// <summary>
        /// The bytes received under the session id until count have come, or what came in time.
        /// </summary>
        byte[] Read(byte sessionId, int count)
        {
            var bytes = new List<byte>();
            Tuple<byte, DataChunk> item;
            // Stops once count bytes have arrived or when no chunk comes within 2 seconds. A chunk
            // is appended whole, so the result can be shorter or longer than count. J7 relies on
            // this: it asks for 6, only 5 arrive, and after the timeout Read returns those 5.
            while (bytes.Count < count && this.received.TryTake(out item, 2000))
            {
                // Every chunk must carry the expected session in both the event argument and the
                // chunk, and must be incoming, because an outgoing chunk has IsOutcome true.
                Assert.Equal(sessionId, item.Item1);
                Assert.Equal(sessionId, item.Item2.SessionId);
                Assert.False(item.Item2.IsOutcome);
                bytes.AddRange(item.Item2.DataBuffer);
            }
            return bytes.ToArray();
        }

        CommunicationStatuses Connect(byte sessionId, string port)
        {
            return this.stack.Transport.Connect(sessionId, new SerialPortDataSource { SourceName = port, BaudRate = BaudRates.Rate_115200 });
        }

        static byte[] Capture(string comment, params DataChunk[] chunks)
        {
            // ApiType 7 is the value J4 expects to read back from recorded captures.
            var header = new StorageHeader { ApiType = 7, Comment = comment };
            return header.GetBuffer().Concat(chunks.SelectMany(x => x.ToByteArray())).ToArray();
        }

        static List<DataChunk> Records(string path)
        {
            var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(path)));
            // Records start right after the fixed-size header.
            reader.BaseStream.Position = StorageHeader.STORAGE_HEADER_SIZE;
            var chunks = new List<DataChunk>();
            var isComplete = false;
            // ReadDataChunk returns null once no further whole record can be read, which ends the
            // loop.
            for (var chunk = DataChunk.ReadDataChunk(ref isComplete, reader); chunk != null; chunk = DataChunk.ReadDataChunk(ref isComplete, reader))
            {
                chunks.Add(chunk);
            }
            return chunks;
        }

        [Fact]
        public void J2_SerialLinkEchoesWritesClosesAndFailsOnAMissingPort()
        {
            using (var device = Socat.Echo())
            {
                Assert.Equal(CommunicationStatuses.Done, this.Connect(1, device.Paths[0]));
                this.stack.Transport.Write(1, new byte[] { 0x01, 0x02, 0x03 });
                Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, this.Read(1, 3));

                // A null data source on an open session closes it, so the next Write on that
                // session must throw.
                Assert.Equal(CommunicationStatuses.Done, this.stack.Transport.Connect(1, null));
                Assert.Throws<TransportLayerException>(() => this.stack.Transport.Write(1, new byte[] { 0x04 }));
            }
            // A port that does not exist yields Failed instead of an exception.
            Assert.Equal(CommunicationStatuses.Failed, this.Connect(2, "/dev/zw-missing"));
        }

        [Fact]
        public void J3_TcpLinkCarriesBytesBothWaysUnderItsSession()
        {
            // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;

            // Connect runs before AcceptTcpClient, so the connection waits in the listener's
            // backlog until it is accepted.
            Assert.Equal(CommunicationStatuses.Done, this.Connect(2, "socket:///127.0.0.1:" + port));
            using (var peer = listener.AcceptTcpClient())
            {
                peer.GetStream().Write(new byte[] { 0x0A, 0x0B, 0x0C });
                Assert.Equal(new byte[] { 0x0A, 0x0B, 0x0C }, this.Read(2, 3));

                this.stack.Transport.Write(2, new byte[] { 0x01, 0x02 });
                var buffer = new byte[2];
                // Bounds the blocking ReadAtLeast below, so a missing reply fails the test instead
                // of hanging it.
                peer.ReceiveTimeout = 2000;
                Assert.Equal(2, peer.GetStream().ReadAtLeast(buffer, 2));
                Assert.Equal(new byte[] { 0x01, 0x02 }, buffer);
            }
            listener.Stop();
        }

        [Fact]
        public void J4_SerialTrafficIsRecordedToBothCapturesUntilDetached()
        {
            var primary = this.NewFile();
            var secondary = this.NewFile();
            using (var device = Socat.Echo())
            {
                // Both captures are attached before connecting, so each header records the port
                // name under session 1.
                this.stack.Manager.SetStoragePath(primary, false);
                this.stack.Manager.SetSecondaryStoragePath(secondary, false);
                this.Connect(1, device.Paths[0]);
                this.stack.Transport.Write(1, new byte[] { 0x01, 0x02, 0x03 });
                Assert.Equal(3, this.Read(1, 3).Length);

                // An empty string and null both detach a capture. The 0x04 written afterwards must
                // appear in neither file.
                this.stack.Manager.SetStoragePath("", false);
                this.stack.Manager.SetSecondaryStoragePath(null, false);
                this.stack.Transport.Write(1, new byte[] { 0x04 });
                Assert.Single(this.Read(1, 1));

                foreach (var path in new[] { primary, secondary })
                {
                    var header = new StorageHeader(File.ReadAllBytes(path));
                    Assert.True(header.IsValid);
                    Assert.Equal(7, header.ApiType);
                    Assert.Equal(device.Paths[0], header.Sessions[1]);

                    var records = Records(path);
                    // The write is recorded as one outgoing record. The echo can arrive split over
                    // several incoming records, so only their concatenated payload is compared.
                    Assert.True(records[0].IsOutcome);
                    Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, records[0].DataBuffer);
                    Assert.All(records.Skip(1), x => Assert.False(x.IsOutcome));
                    Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, records.Skip(1).SelectMany(x => x.DataBuffer));
                }
            }
        }

        [Fact]
        public void J5_CommentIsKeptInTheHeaderAndRewrittenAfterLoad()
        {
            var path = this.NewFile();
            var manager = this.stack.Manager;
            manager.SetStoragePath(path, true);
            manager.SetStorageComment("first");
            Assert.Equal("first", manager.GetStorageComment());
            manager.SetStoragePath(null, false);

            // Loading the header reads back the comment written while the file was attached.
            Assert.True(manager.LoadStorageHeader(path));
            Assert.Equal("first", manager.GetStorageComment());
            manager.SetStorageComment("second");
            // The comment set after the load is written into that file's header, so loading it
            // again returns "second".
            Assert.True(manager.LoadStorageHeader(path));
            Assert.Equal("second", manager.GetStorageComment());

            var other = this.NewFile();
            File.WriteAllText(other, "not a capture");
            // A file without a valid header makes LoadStorageHeader return false.
            Assert.False(manager.LoadStorageHeader(other));
        }

        [Fact]
        public void J6_ReplayDeliversRecordsFollowsAppendsAndRestartsWhenRewritten()
        {
            var path = this.NewFile();
            // One outgoing record on session 1 and one incoming record on session 2.
            File.WriteAllBytes(path, Capture("one", new DataChunk(new byte[] { 0x01, 0x02 }, 1, true), new DataChunk(new byte[] { 0x03 }, 2, false)));
            var resets = new BlockingCollection<StorageHeader>();
            this.stack.Manager.FileDataSourceReseted += x => resets.Add(x);
            var progress = new BlockingCollection<long>();

            // The callback gets the reader's position and the file length. A value of 0 for length
            // minus position shows replay reached the end of the file.
            Assert.Equal(CommunicationStatuses.Done, this.stack.Manager.ConnectToDump(path, (position, length) => progress.Add(length - position)));
            Assert.True(this.received.TryTake(out var first, 2000));
            Assert.True(this.received.TryTake(out var second, 2000));
            Assert.Equal(Tuple.Create((byte)1, true), Tuple.Create(first.Item1, first.Item2.IsOutcome));
            Assert.Equal(new byte[] { 0x01, 0x02 }, first.Item2.DataBuffer);
            Assert.Equal(Tuple.Create((byte)2, false), Tuple.Create(second.Item1, second.Item2.IsOutcome));
            Assert.Equal(new byte[] { 0x03 }, second.Item2.DataBuffer);
            Assert.True(progress.TryTake(out var left, 2000));
            Assert.Equal(0, left);

            // FileShare.ReadWrite is needed because replay keeps the file open. Replay then
            // delivers the appended record on session 3.
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                stream.Write(new DataChunk(new byte[] { 0x04 }, 3, false).ToByteArray());
            }
            Assert.Equal(new byte[] { 0x04 }, this.Read(3, 1));

            // Overwriting from offset 0 and truncating to the new capture's length makes replay
            // see a rewritten file. It raises FileDataSourceReseted with the new header and
            // restarts from its first record.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                var capture = Capture("two", new DataChunk(new byte[] { 0x05 }, 4, false));
                stream.Write(capture);
                stream.SetLength(capture.Length);
            }
            Assert.True(resets.TryTake(out var header, 2000));
            Assert.Equal("two", header.Comment);
            Assert.Equal(new byte[] { 0x05 }, this.Read(4, 1));

            // A comment set during replay goes into the replayed file's header.
            this.stack.Manager.SetStorageComment("three");
            Assert.Equal("three", new StorageHeader(File.ReadAllBytes(path)).Comment);
        }

        [Fact]
        public void J6_RecordCutShortIsReadOnceWhole()
        {
            var record = new DataChunk(new byte[] { 0x01, 0x02, 0x03 }, 5, true).ToByteArray();
            var stream = new MemoryStream();
            var reader = new BinaryReader(stream);
            var isComplete = false;
            // Both prefixes are shorter than the whole record. Each read returns null, sets
            // isComplete and rewinds the stream to 0, so a later read can retry from the record's
            // start.
            foreach (var length in new[] { 10, 15 })
            {
                stream.SetLength(0);
                stream.Write(record, 0, length);
                stream.Position = 0;
                Assert.Null(DataChunk.ReadDataChunk(ref isComplete, reader));
                Assert.True(isComplete);
                Assert.Equal(0, stream.Position);
            }
            // Position is 0 after the loop, so this overwrites the prefix with the whole record,
            // which now reads in one piece.
            stream.Write(record, 0, record.Length);
            stream.Position = 0;
            var chunk = DataChunk.ReadDataChunk(ref isComplete, reader);
            Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, chunk.DataBuffer);
            Assert.Equal(Tuple.Create((byte)5, true), Tuple.Create(chunk.SessionId, chunk.IsOutcome));
        }

        [Fact]
        public void J5_HeaderIsValidOnlyWithItsSignatureAndWholeSize()
        {
            // A 3000-character comment still gives a buffer of the fixed header size, and reading
            // it back cuts the comment to MAX_COMMENT_LENGTH.
            var buffer = new StorageHeader { Comment = new string('c', 3000) }.GetBuffer();
            Assert.Equal(StorageHeader.STORAGE_HEADER_SIZE, buffer.Length);
            Assert.Equal(StorageHeader.MAX_COMMENT_LENGTH, new StorageHeader(buffer).Comment.Length);
            // A 100-byte prefix fails the whole-size check. Flipping the first byte fails the
            // signature check.
            Assert.False(new StorageHeader(buffer.Take(100).ToArray()).IsValid);
            buffer[0] ^= 0xFF;
            Assert.False(new StorageHeader(buffer).IsValid);
        }

        [Fact]
        public void J7_CaptureFedToAPortSendsTheRecordsBytesOnly()
        {
            var path = this.NewFile();
            // Both records are on session 1, one outgoing and one incoming. Only their 5 payload
            // bytes should reach the port.
            File.WriteAllBytes(path, Capture("feed", new DataChunk(new byte[] { 0x01, 0x02, 0x03 }, 1, true), new DataChunk(new byte[] { 0x04, 0x05 }, 1, false)));
            using (var cable = Socat.Cable())
            {
                // The transport listens on the far end of the cable while the capture is written
                // into the near end.
                this.Connect(1, cable.Paths[1]);
                this.stack.Manager.WriteStorageTo(path, cable.Paths[0], BaudRates.Rate_115200);
                // No file descriptor of this process may still point at the capture, so
                // WriteStorageTo must have closed it before returning. This check reads the Linux
                // /proc filesystem.
                Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd"), x => new FileInfo(x).LinkTarget == path);

                // Asking for 6 bytes makes Read wait out its timeout, which confirms no header or
                // record framing bytes followed the 5 payload bytes.
                Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05 }, this.Read(1, 6));
                Assert.Equal(5, this.stack.Transport.TotalBytesRecieved);
            }
        }

        [Fact]
        public void J8_DeviceNamesAreTheMachinesSerialPortsSorted()
        {
            // Sorted with the default string comparer, matching the order GetDeviceNames is
            // expected to return.
            var ports = SerialPort.GetPortNames().ToList();
            ports.Sort();
            Assert.Equal(ports, this.stack.Manager.GetDeviceNames());
        }

        /// <summary>
        /// NoInlining keeps each helper as its own stack frame, because the messages asserted below
        /// name the method that called Throw.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OpenPort()
        {
            TransportLayerException.Throw();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void RunOperation()
        {
            OperationException.Throw("busy");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void AwaitReply()
        {
            RequestTimeoutException.Throw();
        }

        [Fact]
        public void J20_FailureMessagesNameTheCallingMethod()
        {
            // Each message is the calling type and method plus "Failed". OperationException also
            // appends ". " and its detail text.
            Assert.Equal("TransportTests.OpenPort Failed", Assert.Throws<TransportLayerException>(this.OpenPort).Message);
            Assert.Equal("TransportTests.RunOperation Failed. busy", Assert.Throws<OperationException>(this.RunOperation).Message);
            Assert.Equal("TransportTests.AwaitReply Failed", Assert.Throws<RequestTimeoutException>(this.AwaitReply).Message);
        }
    }
}
