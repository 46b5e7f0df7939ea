/*
 * Builds a four-layer stack (transport, frame, session, application) and exposes capture-file
 * operations on top of it. Construction wires each layer to the one below, and the transport
 * layer's reset event is forwarded to listeners with the last valid storage header. Attaching or
 * detaching storage clears any header loaded from disk. A loaded header takes over comment reads
 * and writes until the next attach or detach. Captures can also be replayed byte for byte to a
 * serial port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.IO.Ports;

using Utils;

using ZWave.Enums;
using ZWave.Layers;
using ZWave.Layers.Session;
using ZWave.Layers.Transport;

namespace ZWave
{
    public class ZWaveManager
    {
        ITransportLayer TransportLayer;
        IFrameLayer FrameLayer;
        ISessionLayer SessionLayer;
        IApplicationLayer ApplicationLayer;

        /// <summary>
        /// Never null after construction, so it can be called without a check.
        /// </summary>
        FormattedStringDelegate logger;

        public event Action<StorageHeader> FileDataSourceReseted;

        public StorageHeader openedStorageHeader;

        string openedPath;

        string dumpPath;

        public ZWaveManager(IFrameLayer frameLayer, IApplicationLayer applicationLayer, FormattedStringDelegate logCallback)
        {
            logger = logCallback;
            // A missing callback becomes a no-op lambda taking the delegate's two arguments.
            if(logger==null)
            {
                logger = (e,x)=> { };
            }
            this.InitLayers(frameLayer, applicationLayer);
        }

        /// <summary>
        /// The order matters because each Init receives the layer below, which must already exist.
        /// The transport is built from the application layer's ApiType, then frame over transport,
        /// session over frame, and application over session and transport.
        /// </summary>
        private void InitLayers(IFrameLayer frameLayer, IApplicationLayer applicationLayer)
        {
            TransportLayer = new TransportLayer(applicationLayer.ApiType);
            TransportLayer.FileDataSourceReseted += TransportLayer_FileDataSourceReseted;


            FrameLayer = frameLayer;
            FrameLayer.Init(TransportLayer);


            SessionLayer = new SessionLayer();
            SessionLayer.Init(FrameLayer);

            ApplicationLayer = applicationLayer;
            ApplicationLayer.Init(SessionLayer, TransportLayer, false);
        }

        void TransportLayer_FileDataSourceReseted(StorageHeader header)
        {
            // A null or invalid header does not replace the one already held, so listeners may
            // receive an older header, or null if none was ever valid. A valid one is read from the
            // replayed capture, so comment writes then go to that file.
            if (header != null && header.IsValid)
            {
                openedStorageHeader = header;
                openedPath = dumpPath;
            }

            if (FileDataSourceReseted != null)
                FileDataSourceReseted(openedStorageHeader);
        }






        #region Api ........................................................................

        public IList<string> GetDeviceNames()
        {
            return TransportLayer.GetDeviceNames();
        }

        /// <summary>
        /// Connects the transport to a capture file kept open for reading, reporting progress
        /// through the callback's two long values.
        /// </summary>
        public CommunicationStatuses ConnectToDump(string fileName, Action<long,long> progressCallback)
        {
            dumpPath = fileName;

            return TransportLayer.Connect(0xff, new FileDataSource
            {
                SourceName = fileName,
                IsKeepOpened = true,
                ProgressCallback = progressCallback
            });
        }

        public void SetStoragePath(string path,bool isOverWrite)
        {
            // The header is dropped so that GetStorageComment and SetStorageComment fall back to
            // the transport's storage. Detach always runs, so an empty path simply detaches.
            openedStorageHeader = null;
            TransportLayer.DetachStorage();
            
            if (!String.IsNullOrEmpty(path))
            {
                TransportLayer.AttachStorage(path,isOverWrite);
            }
        }

        public void SetSecondaryStoragePath(string path, bool isOverWrite)
        {
            openedStorageHeader = null;
            TransportLayer.DetachSecondaryStorage();
            
            if (!String.IsNullOrEmpty(path))
            {
                TransportLayer.AttachSecondaryStorage(path, isOverWrite);
            }
        }

        
        /// <summary>
        /// Exceptions from opening the port or reading the file are logged, not thrown, and the
        /// port and the capture file are still disposed.
        /// </summary>
        public void WriteStorageTo(string path,string feedingPort,BaudRates baudRate)
        {            
            using (SerialPort feedingSerialPort = new SerialPort(feedingPort,(int)baudRate,Parity.None,8,StopBits.One))
            {
                try
                {
                    TransportLayer.ResetStatistics();
                    // Each write gives up after 1000 ms; the resulting timeout exception ends the
                    // replay through the catch below.
                    feedingSerialPort.WriteTimeout = 1000;
                    feedingSerialPort.Open();

                    using BinaryReader storageStream = new BinaryReader(new FileStream(path, FileMode.Open,FileAccess.Read, FileShare.ReadWrite, 100));
                    storageStream.BaseStream.Position = StorageHeader.STORAGE_HEADER_SIZE;

                    DataChunk dataChunk = null;

                    Boolean endOfFile = false;

                    long total = 0;
                    var start = Tools.CurrentDateTime;
                    while (!endOfFile)
                    {
                        // ReadDataChunk sets endOfFile through the ref argument, and that ends the
                        // loop. Null or empty chunks are skipped without being counted.
                        dataChunk = DataChunk.ReadDataChunk(ref endOfFile,storageStream);
                        if (dataChunk == null || dataChunk.DataBufferLength == 0)
                            continue;

                        total += dataChunk.DataBufferLength; 
                        feedingSerialPort.Write(dataChunk.DataBuffer, 0, dataChunk.DataBufferLength);
                        
                    }
                    var now = Tools.CurrentDateTime;

                    // The rate is bytes × 1000 / elapsed ms. For example, 5000 bytes in 2500 ms
                    // gives 2000 b/sec.
                    Tools._writeDebugDiagnosticMessage(String.Format("sent {0} bytes in {1} ms ({2} b/sec)",total,now.Subtract(start).TotalMilliseconds, total*1000/now.Subtract(start).TotalMilliseconds),true,true); 

                    Thread.Sleep(1000);

                    // Reports TotalBytesRecieved after the one-second pause above, over the send
                    // timing.
                    Tools._writeDebugDiagnosticMessage(String.Format("recieved {0} bytes in {1} ms ({2} b/sec)", TransportLayer.TotalBytesRecieved, now.Subtract(start).TotalMilliseconds, TransportLayer.TotalBytesRecieved * 1000 / now.Subtract(start).TotalMilliseconds),true,true); 
                    
                    feedingSerialPort.Close();

                }
                catch (Exception ex)
                {
                    Tools._writeDebugDiagnosticExceptionMessage(ex.Message);
                }
            }

        }

        /// <summary>
        /// Overwrites only the first STORAGE_HEADER_SIZE bytes at offset 0 and leaves the rest of
        /// the file as it is. The file must exist (FileMode.Open) and openedStorageHeader must be
        /// set. Close flushes the buffered bytes.
        /// </summary>
        public void SaveStorageHeader(string filePath)
        {
            BufferedStream dataRecordStream =  new BufferedStream(new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, StorageHeader.STORAGE_HEADER_SIZE), StorageHeader.STORAGE_HEADER_SIZE);
            dataRecordStream.Seek(0, SeekOrigin.Begin);
            dataRecordStream.Write(openedStorageHeader.GetBuffer(), 0, StorageHeader.STORAGE_HEADER_SIZE);
            dataRecordStream.Close();
        }
        



        public bool LoadStorageHeader(string filePath)
        {
            bool result = false;

            // The path is kept even if reading fails, because SetStorageComment later rewrites the
            // header into this file.
            openedPath = filePath;
            // The stream is opened outside the try, so a missing file throws to the caller instead
            // of returning false.
            BinaryReader storageStream = new BinaryReader(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, StorageHeader.STORAGE_HEADER_SIZE));
            storageStream.BaseStream.Position = 0;
            try
            {
                openedStorageHeader = new StorageHeader(storageStream.ReadBytes(StorageHeader.STORAGE_HEADER_SIZE));
                // Returns true only for a valid header. An invalid one is still kept in
                // openedStorageHeader.
                result = openedStorageHeader.IsValid;
               
            }
            catch (Exception ex)
            {
                Tools._writeDebugDiagnosticExceptionMessage(ex.Message);
            }
            finally
            {
                storageStream.Close();
            }
            return result;
        }

        #endregion Api


        #region Test........................................................................


        public bool WaitOperationsCompleted(int timeoutMs)
        {

            AutoResetEvent autoEvent = new AutoResetEvent(false);
            // The event is handed to the session layer. WaitOne returns false if it is not
            // signalled within timeoutMs.
            this.SessionLayer.WaitOperationsCompleted(autoEvent);
            var result =  autoEvent.WaitOne(timeoutMs);


            Tools._writeDebugDiagnosticMessage("Operations Completed:" + result, true, true);

            return result;
        }

        public string GetStorageComment()
        {
            // A header loaded from a file takes precedence over the transport's attached storage.
            if (this.openedStorageHeader != null)
                return this.openedStorageHeader.Comment;
            else
                return this.TransportLayer.GetStorageComment();
        }

        public void SetStorageComment(string comment)
        {
            // With a loaded header, the comment is changed in memory and the whole header is
            // written back to openedPath.
            if (this.openedStorageHeader != null)
            {
                this.openedStorageHeader.Comment = comment;
                this.SaveStorageHeader(openedPath);
            }
            else
            {
                this.TransportLayer.SetStorageComment(comment); 
                
            }
        }

        #endregion Test
    }
}
