/*
 * Moves raw bytes between the upper layers and either serial ports keyed by session id, a single
 * socket client, or a recorded storage file replayed on a background thread. Incoming bytes from
 * each source are wrapped in DataChunk objects and raised through DataReceived. Outgoing bytes go
 * out through Write. While primary or secondary storage is attached, each chunk received from or
 * written to a serial port is also appended to that file, behind a StorageHeader that records the
 * sessions seen. Connect opens the source; AttachStorage and AttachSecondaryStorage set the
 * writers and flags that the receive and write paths check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Collections;
using ZWave.Exceptions;
using ZWave.Enums;
using Utils;
using System.Runtime.CompilerServices;

namespace ZWave.Layers.Transport
{
    class TransportLayer : ITransportLayer
    {
        /// <summary>
        /// Header of the secondary storage file. Its session list grows through CommitHeader as new
        /// sessions write or receive.
        /// </summary>
        StorageHeader mStorageHeaderSecondary;
        StorageHeader mStorageHeader;

        /// <summary>
        /// Synchronized map from session id to SerialPort. Open, Close and IsOpen also lock its
        /// SyncRoot so that compound checks and updates happen together.
        /// </summary>
        SortedList portList = SortedList.Synchronized(new SortedList());
        /// <summary>
        /// A single socket client shared by all sessions. Opening a socket for any session replaces
        /// it, and closing any session closes it.
        /// </summary>
        SocketAsyncClient mClient = null;
        object locker = new object();
        BinaryWriter sWriter;
        BinaryWriter sWriterSecondary;
        /// <summary>
        /// Set by AttachStorage and cleared by DetachStorage, under writerLocker. The receive and
        /// write paths test it before touching sWriter.
        /// </summary>
        bool isWriting = false;
        bool isWritingSecondary = false;
        object writerLocker = new object();
        object writerSecondaryLocker = new object();
        
        public long TotalBytesRecieved { get; private set; }

        Action<byte, DataChunk> mDataReceived;

        /// <summary>
        /// One baud rate shared by all ports. It is changed by the Open overload that takes a rate
        /// and applies only to ports created afterwards.
        /// </summary>
        int mBaudRate = (int)BaudRates.Rate_115200;
        byte mApiType;
        Thread readerThread = null;
        /// <summary>
        /// Set by CancelOpenFromFile and by CheckFileChanged, and reset at the start of each
        /// OpenFromFile pass. The replay loops poll it to stop.
        /// </summary>
        volatile bool isReadCanceled = false;
        /// <summary>
        /// Last read offset seen by CheckFileChanged. Comparing it with the file length detects
        /// that the file has been truncated.
        /// </summary>
        long pos = 0;

        /// <summary>
        /// The add and remove accessors are marked Synchronized, so they lock on this instance.
        /// Raising the event reads the delegate field without that lock.
        /// </summary>
        public event Action<byte, DataChunk> DataReceived { [MethodImpl(MethodImplOptions.Synchronized)]add { mDataReceived += value; } [MethodImpl(MethodImplOptions.Synchronized)]remove { mDataReceived -= value; } }
        Action<StorageHeader> mFileDataSourceReseted;
        /// <summary>
        /// Raised by the replay thread each time a kept-open file restarts from the beginning. It
        /// passes the reread header, or null if reading the header threw.
        /// </summary>
        public event Action<StorageHeader> FileDataSourceReseted { [MethodImpl(MethodImplOptions.Synchronized)]add { mFileDataSourceReseted += value; } [MethodImpl(MethodImplOptions.Synchronized)]remove { mFileDataSourceReseted -= value; } }

        public TransportLayer(byte apiType)
        {
            mApiType = apiType;
        }

        /// <summary>
        /// Returns Done when a serial or file source was set up. It also returns Done when
        /// dataSource is null and an open session was just closed. A null source with no open
        /// session, an unsupported source type or an empty name gives Failed. Only
        /// TransportLayerException is turned into Failed; other exceptions propagate.
        /// </summary>
        public CommunicationStatuses Connect(byte sessionId, IDataSource dataSource)
        {
            var result = CommunicationStatuses.Failed;

            try
            {
                // Stops any running replay first, so that its reading loops exit before a new
                // source is chosen.
                CancelOpenFromFile();

                if (IsOpen(sessionId))
                {
                    this.Close(sessionId);
                    result = CommunicationStatuses.Done;
                }

                // Resetting to Failed means the earlier Done from closing counts only when no new
                // source was requested.
                if (dataSource != null)
                {
                    result = CommunicationStatuses.Failed;

                    if ((dataSource is FileDataSource) && !string.IsNullOrEmpty(dataSource.SourceName))
                    {
                        var sds = (FileDataSource)dataSource;

                        // Only one replay thread is kept. A live one is aborted before it is
                        // replaced.
                        if (readerThread != null && readerThread.IsAlive)
                        {
                            readerThread.Abort();
                        }

                        readerThread = new Thread(() =>
                        {
                            // FileShare.ReadWrite lets the file be read while another writer keeps
                            // appending, which the keep-open tail mode relies on.
                            var reader = new BinaryReader(new FileStream(sds.SourceName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 100));

                            // OpenFromFile returns true only in keep-open mode when the file
                            // became shorter than the last read position. The loop then rewinds,
                            // rereads the header, notifies subscribers and replays from the start.
                            while (OpenFromFile(sessionId, reader, sds.FromPosition, sds.ToPosition, sds.ProgressCallback, sds.IsKeepOpened))
                            {
                                reader.BaseStream.Position = 0;

                                StorageHeader storageHeader = null;
                                
                                try
                                {
                                    storageHeader = new StorageHeader(reader.ReadBytes(StorageHeader.STORAGE_HEADER_SIZE));
                                }
                                catch (Exception ex)
                                {
                                    Tools._writeDebugDiagnosticExceptionMessage(ex.Message);
                                }

                                if (mFileDataSourceReseted != null)
                                {
                                    mFileDataSourceReseted(storageHeader);
                                }
                            }
                            
                            reader.Close();
                        });

                        // A background thread does not keep the process alive on exit. Connect
                        // returns Done as soon as the thread starts, before any data is read.
                        readerThread.IsBackground = true;
                        readerThread.Priority = ThreadPriority.BelowNormal;
                        readerThread.Start();
                        result = CommunicationStatuses.Done;
                    }
                    else if (dataSource is SerialPortDataSource && !string.IsNullOrEmpty(dataSource.SourceName))
                    {
                        var spds = (SerialPortDataSource)dataSource;

                        // Unknown leaves the current shared mBaudRate in effect.
                        if (spds.BaudRate != BaudRates.Unknown)
                        {
                            this.Open(sessionId, spds.SourceName, spds.BaudRate);
                        }
                        else
                        {
                            this.Open(sessionId, spds.SourceName);
                        }
                        result = CommunicationStatuses.Done;
                    }
                }
            }
            catch (TransportLayerException ex)
            {
                result = CommunicationStatuses.Failed;
                Tools._writeDebugDiagnosticExceptionMessage(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Closes the serial port for the session, if any, and removes it from the map. Exceptions
        /// during the close are only logged. The socket client is closed whenever one exists,
        /// whatever the session.
        /// </summary>
        void Close(byte sessionId)
        {
            SerialDataReceivedEventHandler handler = (sender, e) => SerialPortDataReceived(sessionId, e);

            Tools._writeDebugDiagnosticMessage(this.ToString(sessionId), true, true, 1);

            lock (portList.SyncRoot)
            {
                if (portList.ContainsKey(sessionId))
                {
                    try
                    {
                        var port = (SerialPort)portList[sessionId];
                        port.DataReceived -= handler;
                        port.Close();
                        port.Dispose();
                        portList.Remove(sessionId);
                        Thread.Sleep(10);
                    }
                    catch (Exception ex)
                    {
                        Tools._writeDebugDiagnosticExceptionMessage(ex.Message);
                    }
                }
                if (mClient != null)
                {
                    Tools._writeDebugDiagnosticMessage(mClient.ConnectionString, true, true, 1);
                    mClient.Close();
                    mClient = null;
                }
            }
        }

        /// <summary>
        /// Builds a diagnostic label as port@baud^session tthread. For example, session 1 on COM3
        /// at 115200 from thread 7 gives "COM3@115200^01 t007". "NULL" stands in when the session
        /// has no port.
        /// </summary>
        public string ToString(byte sessionId)
        {
            if (portList.ContainsKey(sessionId))
            {
                return String.Format(
                    "{0}@{2}^{1} t{3}",
                    ((SerialPort)portList[sessionId]).PortName,
                    sessionId.ToString("00"),
                    mBaudRate.ToString(),
                    Thread.CurrentThread.ManagedThreadId.ToString("000"));
            }
            else
            {
                return String.Format(
                    "{0}@{2}^{1} t{3}",
                    "NULL",
                    sessionId.ToString("00"),
                    mBaudRate.ToString(),
                    Thread.CurrentThread.ManagedThreadId.ToString("000"));
            }
        }

        public void ResetStatistics()
        {
            TotalBytesRecieved = 0;
        }

        public IList<string> GetDeviceNames()
        {
            // Sorted as strings, so COM10 comes before COM2.
            List<string> ports = new List<string>(SerialPort.GetPortNames());
            ports.Sort();

            return ports;
        }

        void Open(byte sessionId, string deviceName)
        {
            lock (portList.SyncRoot)
            {
                if (deviceName.StartsWith("socket:///"))
                {
                    if (mClient != null)
                    {
                        mClient.Close();
                        mClient = null;
                    }

                    try
                    {
                        mClient = new SocketAsyncClient();
                        // The lambda captures this session id, so every socket chunk is reported
                        // under the session that opened the socket.
                        mClient.DataReceived += (sender, e) => mClient_DataReceived(sessionId, e);
                        mClient.Connect(deviceName.Replace("socket:///", ""));
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
                else if (!portList.ContainsKey(sessionId) || ((((SerialPort)portList[sessionId]).IsOpen) && (((SerialPort)portList[sessionId]).PortName != deviceName)))
                {
                    // Uses 8 data bits, no parity and one stop bit at the current shared baud
                    // rate. The port then gets no handshake and 500 ms read and write timeouts
                    // before it is opened.
                    portList.Add(sessionId, new SerialPort(deviceName, mBaudRate, Parity.None, 8, StopBits.One));
                    Tools._writeDebugDiagnosticMessage(this.ToString(sessionId), true, true, 1);
                    ((SerialPort)portList[sessionId]).Handshake = Handshake.None;
                    ((SerialPort)portList[sessionId]).ReadTimeout = 500;
                    ((SerialPort)portList[sessionId]).WriteTimeout = 500;
                    TryOpen(sessionId);
                }
                else
                {
                    if (((SerialPort)portList[sessionId]).IsOpen)
                    {
                        throw new TransportLayerException("port is already opened");
                    }
                    else if (!((SerialPort)portList[sessionId]).IsOpen)
                    {
                        TryOpen(sessionId);
                    }
                }
            }
        }

        /// <summary>
        /// The handler is attached before Open so that no DataReceived event can arrive unhandled.
        /// On IOException the port is disposed and removed, so a later Open recreates it. On
        /// UnauthorizedAccessException the entry is kept. Both are rethrown as
        /// TransportLayerException, which Connect turns into Failed.
        /// </summary>
        void TryOpen(byte sessionId)
        {
            SerialDataReceivedEventHandler handler = (sender, e) => SerialPortDataReceived(sessionId, e);
            try
            {
                var port = (SerialPort)portList[sessionId];
                port.DataReceived += handler;
                port.Open();
                Thread.Sleep(10);
            }
            catch (IOException ex)
            {
                ((SerialPort)portList[sessionId]).Dispose();
                portList.Remove(sessionId);
                throw new TransportLayerException(ex.Message, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new TransportLayerException(ex.Message, ex);
            }
        }

        void Open(byte sessionId, string deviceName, BaudRates baudRate)
        {
            // The rate is stored before delegating, and it stays in effect for ports opened later.
            mBaudRate = (int)baudRate;
            this.Open(sessionId, deviceName);
        }

        /// <summary>
        /// Socket data is counted and forwarded but is neither written to storage files nor stamped
        /// with a file position.
        /// </summary>
        void mClient_DataReceived(byte sessionId, SocketDataReceivedEventArgs e)
        {
            TotalBytesRecieved += e.Data.Length;
            if (mDataReceived != null)
            {
                mDataReceived(sessionId, new DataChunk(e.Data, sessionId, false));
            }
        }

        /// <summary>
        /// Runs on the port's event thread. It reads exactly the bytes available and counts them,
        /// copies the chunk to any attached storage, sets the chunk's Position, then raises
        /// DataReceived. Any exception, including a short read, is only logged, and that chunk is
        /// dropped.
        /// </summary>
        void SerialPortDataReceived(byte sessionId, SerialDataReceivedEventArgs e)
        {
            if (portList.ContainsKey(sessionId))
            {
                if (((SerialPort)portList[sessionId]).IsOpen)
                {
                    try
                    {
                        int bytesAvailable = ((SerialPort)portList[sessionId]).BytesToRead;
                        TotalBytesRecieved += bytesAvailable;
                        byte[] buffer = new byte[bytesAvailable];

                        if (((SerialPort)portList[sessionId]).Read(buffer, 0, bytesAvailable) != bytesAvailable)
                        {
                            throw new InvalidOperationException("readed bytes != bytes to read");
                        }

                        DataChunk dataChunk = new DataChunk(buffer, sessionId, false);

                        // Storage is written before Position is read. Position is therefore the
                        // file offset just after this chunk: a 1000-byte file plus a 20-byte
                        // serialized chunk gives 1020.
                        if (isWriting)
                        {
                            var buffer1 = dataChunk.ToByteArray();
                            lock (writerLocker)
                            {
                                CommitHeader(sWriter, sessionId, mStorageHeader);
                                sWriter.Write(buffer1, 0, buffer1.Length);
                                sWriter.Flush();
                            }
                        }
                        if (isWritingSecondary)
                        {
                            var buffer2 = dataChunk.ToByteArray();
                            lock (writerSecondaryLocker)
                            {
                                CommitHeader(sWriterSecondary, sessionId, mStorageHeaderSecondary);
                                sWriterSecondary.Write(buffer2, 0, buffer2.Length);
                                sWriterSecondary.Flush();
                            }
                        }
                        if (sWriter != null)
                        {
                            dataChunk.Position = sWriter.BaseStream.Position;
                        }

                        if (mDataReceived != null)
                        {
                            mDataReceived(sessionId, dataChunk);
                        }
                    }
                    catch (Exception ex)
                    {
                        Tools._writeDebugDiagnosticMessage(ex.Message, true, true);
                    }
                }
            }
        }

        /// <summary>
        /// The first chunk seen for a session adds that session's port name to the header. The full
        /// header is then rewritten at offset 0, and the writer returns to the end so later chunks
        /// append. The session must have a serial port in portList.
        /// </summary>
        void CommitHeader(System.IO.BinaryWriter writer, byte sessionId, StorageHeader header)
        {
            if (!header.Sessions.ContainsKey(sessionId))
            {
                header.Sessions.Add(sessionId, ((SerialPort)portList[sessionId]).PortName);

                writer.Seek(0, System.IO.SeekOrigin.Begin);
                writer.Write(header.GetBuffer(), 0, StorageHeader.STORAGE_HEADER_SIZE);
                writer.Seek(0, System.IO.SeekOrigin.End);
            }
        }

        /// <summary>
        /// Throws TransportLayerException when the session has neither an open port nor a connected
        /// socket.
        /// </summary>
        public int Write(byte sessionId, byte[] buffer)
        {
            return this.Write(sessionId, buffer, true);
        }

        /// <summary>
        /// A serial port for the session takes priority; otherwise the shared socket is used,
        /// whatever the session. Returns buffer.Length on success and 0 when the send threw (the
        /// error is logged). Outgoing serial chunks are recorded in the attached storage exactly as
        /// received ones are, before the bytes go to the port.
        /// </summary>
        public int Write(byte sessionId, byte[] buffer, bool throwExceptionIfClosed)
        {
            int count = buffer.Length;

            if (portList.ContainsKey(sessionId) && ((SerialPort)portList[sessionId]).IsOpen)
            {
                try
                {
                    DataChunk dataChunk = new DataChunk(buffer, sessionId, true);
                    if (isWriting)
                    {
                        var buffer1 = dataChunk.ToByteArray();
                        lock (writerLocker)
                        {
                            CommitHeader(sWriter, sessionId, mStorageHeader);
                            sWriter.Write(buffer1, 0, buffer1.Length);
                            sWriter.Flush();
                        }
                    }
                    if (isWritingSecondary)
                    {
                        var buffer2 = dataChunk.ToByteArray();
                        lock (writerSecondaryLocker)
                        {
                            CommitHeader(sWriterSecondary, sessionId, mStorageHeaderSecondary);
                            sWriterSecondary.Write(buffer2, 0, buffer2.Length);
                            sWriterSecondary.Flush();
                        }
                    }
                    if (sWriter != null)
                    {
                        dataChunk.Position = sWriter.BaseStream.Position;
                    }

                    ((SerialPort)portList[sessionId]).Write(buffer, 0, count);
                }
                catch (Exception ex)
                {
                    count = 0;
                    Tools._writeDebugDiagnosticMessage(ex.Message, true, true);
                }
            }
            else if (mClient != null && mClient.Connected)
            {
                try
                {
                    mClient.Send(buffer);
                }
                catch (Exception ex)
                {
                    count = 0;
                    Tools._writeDebugDiagnosticMessage(ex.Message, true, true);
                }
            }
            else if (throwExceptionIfClosed)
            {
                // Logs the session and the bytes that could not be sent, in hex, before throwing.
                Tools._writeDebugDiagnosticExceptionMessage(sessionId + " trying send: " + buffer.GetHex(" ", false));
                throw new TransportLayerException("port is not opened");
            }

            return count;
        }

        /// <summary>
        /// The serial port state wins. The socket's Connected state is used only when the session
        /// has no port entry.
        /// </summary>
        bool IsOpen(byte sessionId)
        {
            lock (portList.SyncRoot)
            {
                bool isOpen = false;
                if (portList.ContainsKey(sessionId))
                {
                    isOpen = ((SerialPort)portList[sessionId]).IsOpen;
                }
                else if (mClient != null)
                {
                    isOpen = mClient.Connected;
                }

                return isOpen;
            }
        }

        /// <summary>
        /// Flushes and closes the primary file. The flag is cleared under the same lock the receive
        /// and write paths take, so no chunk is written once detach returns.
        /// </summary>
        public void DetachStorage()
        {
            lock (writerLocker)
            {
                if (sWriter != null)
                {
                    sWriter.Flush();
                    sWriter.Close();
                    sWriter = null;
                }
                isWriting = false;
            }
        }

        public void DetachSecondaryStorage()
        {
            lock (writerSecondaryLocker)
            {
                if (sWriterSecondary != null)
                {
                    sWriterSecondary.Flush();
                    sWriterSecondary.Close();
                    sWriterSecondary = null;
                }
                isWritingSecondary = false;
            }
        }

        /// <summary>
        /// An existing file with isOverWrite is truncated (Create) and gets a fresh header. An
        /// existing file without it is opened for append, and its header is read through a second
        /// reader so that the session list and comment carry over. A file that does not exist uses
        /// CreateNew. A file shorter than the header throws ApplicationException.
        /// </summary>
        public void AttachStorage(string path, bool isOverWrite)
        {
            mStorageHeader = new StorageHeader();
            mStorageHeader.ApiType = mApiType;

            lock (writerLocker)
            {
                FileMode fileMode = FileMode.CreateNew;

                if (File.Exists(path) && isOverWrite)
                {
                    fileMode = FileMode.Create;
                }
                else if (File.Exists(path) && !isOverWrite)
                {
                    fileMode = FileMode.Open;
                }

                sWriter = new BinaryWriter(new FileStream(path, fileMode));
                // Writing always continues from the end of the file; header updates seek back to
                // offset 0 and return here.
                sWriter.Seek(0, System.IO.SeekOrigin.End);
                if (fileMode == FileMode.Create)
                {
                    sWriter.Write(mStorageHeader.GetBuffer(), 0, StorageHeader.STORAGE_HEADER_SIZE);
                }
                else if (fileMode == FileMode.Open)
                {
                    var buffer = new Byte[StorageHeader.STORAGE_HEADER_SIZE];
                    var reader = new BinaryReader(new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite,
                        StorageHeader.STORAGE_HEADER_SIZE));

                    // A separate read-only stream with FileShare.ReadWrite is used because sWriter
                    // already holds the file open.
                    if (StorageHeader.STORAGE_HEADER_SIZE != reader.Read(buffer, 0, StorageHeader.STORAGE_HEADER_SIZE))
                    {
                        reader.Close();
                        throw new ApplicationException("Invalid storage file");
                    }

                    mStorageHeader = new StorageHeader(buffer);
                    reader.Close();
                }

                isWriting = true;
            }
        }

        /// <summary>
        /// Like AttachStorage, but an existing file with isOverWrite is deleted and recreated with
        /// CreateNew, and the header is written whenever the file is new.
        /// </summary>
        public void AttachSecondaryStorage(string path, bool isOverWrite)
        {
            mStorageHeaderSecondary = new StorageHeader();
            mStorageHeaderSecondary.ApiType = mApiType;

            lock (writerSecondaryLocker)
            {
                FileMode fileMode = FileMode.CreateNew;

                if (File.Exists(path) && isOverWrite)
                {
                    File.Delete(path);
                    fileMode = FileMode.CreateNew;
                }
                else if (File.Exists(path) && !isOverWrite)
                {
                    fileMode = FileMode.Open;
                }

                sWriterSecondary = new BinaryWriter(new FileStream(path, fileMode));
                sWriterSecondary.Seek(0, System.IO.SeekOrigin.End);

                if (fileMode == FileMode.CreateNew)
                {
                    sWriterSecondary.Write(mStorageHeaderSecondary.GetBuffer(), 0, StorageHeader.STORAGE_HEADER_SIZE);
                }
                else if (fileMode == FileMode.Open)
                {
                    var buffer = new Byte[StorageHeader.STORAGE_HEADER_SIZE];
                    var reader = new BinaryReader(new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite,
                        StorageHeader.STORAGE_HEADER_SIZE));

                    if (StorageHeader.STORAGE_HEADER_SIZE != reader.Read(buffer, 0, StorageHeader.STORAGE_HEADER_SIZE))
                    {
                        reader.Close();
                        throw new ApplicationException("Invalid storage file");
                    }

                    mStorageHeaderSecondary = new StorageHeader(buffer);
                    reader.Close();
                }

                isWritingSecondary = true;
            }
        }

        /// <summary>
        /// The 100 ms sleep only gives the replay loops time to see the flag. It does not wait for
        /// the thread to finish.
        /// </summary>
        void CancelOpenFromFile()
        {
            isReadCanceled = true;
            Thread.Sleep(100);
        }

        /// <summary>
        /// Replays chunks from a recording to DataReceived and returns whether the caller should
        /// restart from the beginning. Primary storage is detached first, so replayed data is not
        /// recorded again. Reading starts no earlier than just past the header.
        /// </summary>
        bool OpenFromFile(byte sessionId, System.IO.BinaryReader reader, long fromPosition, long toPosition, Action<long, long> progressCallback, bool isKeepAttached)
        {
            bool isRepeat = false;
            isReadCanceled = false;

            this.DetachStorage();
            reader.BaseStream.Position = fromPosition < StorageHeader.STORAGE_HEADER_SIZE ? StorageHeader.STORAGE_HEADER_SIZE : fromPosition;

            DataChunk dataChunk = null;
            bool isComplete = false;

            // toPosition is used only when it lies after the header and inside the file.
            // Otherwise, including 0, the whole file is read.
            long to = (toPosition > StorageHeader.STORAGE_HEADER_SIZE && toPosition < reader.BaseStream.Length) ? toPosition : reader.BaseStream.Length;
            // Below 100000 bytes the step equals the end, so progress is reported once when
            // reading reaches the end. Up to 999999 bytes it reports about ten times; from 1000000
            // bytes about a hundred. For example, with to = 500000 the step is 50000 and a
            // callback follows passing 50000, 100000 and so on.
            long progressStep = (to < 1000000) ? ((to < 100000) ? to / 1 : to / 10) : (to / 100);
            long readPosition = 0;
            int nextStep = 1;

            // Stops when fewer than a chunk header's worth of bytes remain before the end, or when
            // cancelled.
            while ((reader.BaseStream.Position <= (to - DataChunk.HEADER_SIZE)) && !isReadCanceled)
            {
                dataChunk = DataChunk.ReadDataChunk(ref isComplete, reader);
                readPosition = reader.BaseStream.Position;

                if (progressCallback != null)
                {
                    if (readPosition > progressStep*nextStep)
                    {
                        nextStep++;
                        progressCallback(readPosition, to);
                    }
                    else if (readPosition >= to)
                    {
                        progressCallback(readPosition, to);
                    }
                }

                if ((dataChunk != null) && (mDataReceived != null))
                {
                    // Session 255 replays each chunk under the session id recorded in it; any
                    // other id forces all chunks onto that session.
                    if (sessionId == 255)
                    {
                        mDataReceived(dataChunk.SessionId, dataChunk);
                    }
                    else
                    {
                        mDataReceived(sessionId, dataChunk);
                    }
                }
            }

            // Tail mode is used only for keep-open sources with no end bound.
            if (isKeepAttached && toPosition == 0)
            {
                isRepeat = CheckFileChanged(sessionId, reader);
            }

            return isRepeat;
        }

        public string GetDeviceName(byte sessionId)
        {
            string result = null;
            if (portList.ContainsKey(sessionId))
            {
                result = ((SerialPort)portList[sessionId]).PortName;
            }

            return result;
        }

        /// <summary>
        /// Polls every 10 ms, forwarding chunks appended to the file, until cancelled. When the
        /// file length falls below the last read offset, it sets both the repeat result and the
        /// cancel flag. Connect's loop then restarts, and OpenFromFile clears the flag again.
        /// </summary>
        bool CheckFileChanged(byte sessionId, System.IO.BinaryReader reader)
        {
            bool isRepeat = false;

            while (!isReadCanceled)
            {
                bool isComplete = false;
                // Keeps reading until ReadDataChunk sets isComplete, then checks the length and
                // sleeps before polling again.
                while (!isComplete && !isReadCanceled)
                {
                    var dataChunk = DataChunk.ReadDataChunk(ref isComplete, reader);
                    pos = reader.BaseStream.Position;

                    if ((dataChunk != null) && (mDataReceived != null))
                    {
                        if (sessionId == 255)
                        {
                            mDataReceived(dataChunk.SessionId, dataChunk);
                        }
                        else
                        {
                            mDataReceived(sessionId, dataChunk);
                        }
                    }
                }

                if (reader.BaseStream.Length < pos)
                {
                    isRepeat = true;
                    isReadCanceled = true;
                }

                Thread.Sleep(10);
            }

            return isRepeat;
        }

        /// <summary>
        /// Returns an empty string only if no primary storage has ever been attached. After a
        /// detach the last header's comment is still returned.
        /// </summary>
        public string GetStorageComment()
        {
            if (mStorageHeader == null)
            {
                return "";
            }

            return mStorageHeader.Comment;
        }

        public string GetSecondaryStorageComment()
        {
            if (mStorageHeaderSecondary == null)
            {
                return "";
            }

            return mStorageHeaderSecondary.Comment;
        }

        /// <summary>
        /// Rewrites the whole header at offset 0 with the new comment, then returns to the end so
        /// that appends continue. It does nothing for a null comment or when no file is attached.
        /// </summary>
        public void SetStorageComment(string comment)
        {
            lock (writerLocker)
            {
                if (comment != null && sWriter != null)
                {
                    sWriter.Seek(0, System.IO.SeekOrigin.Begin);

                    mStorageHeader.Comment = comment;
                    sWriter.Write(mStorageHeader.GetBuffer(), 0, StorageHeader.STORAGE_HEADER_SIZE);
                    sWriter.Seek(0, System.IO.SeekOrigin.End);
                }
            }
        }

        public void SetSecondaryStorageComment(string comment)
        {
            lock (writerSecondaryLocker)
            {
                if (comment != null && sWriterSecondary != null)
                {
                    sWriterSecondary.Seek(0, System.IO.SeekOrigin.Begin);

                    mStorageHeaderSecondary.Comment = comment;
                    sWriterSecondary.Write(mStorageHeaderSecondary.GetBuffer(), 0, StorageHeader.STORAGE_HEADER_SIZE);
                    sWriterSecondary.Seek(0, System.IO.SeekOrigin.End);
                }
            }
        }

        /// <summary>
        /// Returns the current end of the primary file, which is also the Position stamped on the
        /// latest recorded chunk, or 0 when no storage is attached.
        /// </summary>
        public long GetStoragePosition()
        {
            if (sWriter != null && sWriter.BaseStream != null)
            {
                return sWriter.BaseStream.Position;
            }

            return 0;
        }

    }
}
