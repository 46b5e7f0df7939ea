/*
 * Contract for raw byte traffic keyed by session id. It connects to an IDataSource, which returns
 * a CommunicationStatuses value, writes byte buffers, and raises DataReceived with the session id
 * and a DataChunk. It also manages a primary and a secondary storage, each with its own attach,
 * detach and comment calls. It reports the storage position and a running received-byte count, and
 * raises FileDataSourceReseted with a StorageHeader.
 */
using System.Collections.Generic;

using ZWave.Enums;

namespace ZWave.Layers
{
    public interface ITransportLayer
    {               
        ZWave.Enums.CommunicationStatuses Connect(byte sessionId, IDataSource dataSource);

        event System.Action<StorageHeader> FileDataSourceReseted;

        int Write(byte sessionId, byte[] buffer);

        int Write(byte sessionId, byte[] buffer, bool throwExceptionIfClosed);

        IList<string> GetDeviceNames();

        event System.Action<byte, DataChunk> DataReceived;

        void DetachStorage();

        void DetachSecondaryStorage();

        void AttachStorage(string workingStoragePath, bool isOverWrite);

        string GetStorageComment();

        string GetSecondaryStorageComment();

        void SetStorageComment(string comment);

        void SetSecondaryStorageComment(string comment);

        void AttachSecondaryStorage(string path, bool isOverWrite);

        void ResetStatistics();

        long TotalBytesRecieved { get; }

        string GetDeviceName(byte sessionId);

        string ToString(byte sessionId);

        long GetStoragePosition();
    }
}
