/*
 * One record of a capture file: the bytes of one read or write on a session. A record is a
 * 14-byte head (session id, direction, time stamp in 8 bytes, data length in 4) followed by the
 * data.
 */
using System;
using System.IO;

namespace ZWave.Layers
{
    public class DataChunk
    {
        public const int HEADER_SIZE = 14;

        public byte SessionId { get; private set; }

        public bool IsOutcome { get; private set; }

        public DateTime TimeStamp { get; private set; }

        public byte[] DataBuffer { get; private set; }

        public int DataBufferLength
        {
            get { return this.DataBuffer.Length; }
        }

        /// <summary>
        /// Write position of the capture when the chunk was recorded; set by the transport layer.
        /// </summary>
        public long Position { get; set; }

        public DataChunk(byte[] data, byte sessionId, bool isOutcome)
            : this(data, sessionId, isOutcome, DateTime.Now)
        {
        }

        DataChunk(byte[] data, byte sessionId, bool isOutcome, DateTime timeStamp)
        {
            this.DataBuffer = data;
            this.SessionId = sessionId;
            this.IsOutcome = isOutcome;
            this.TimeStamp = timeStamp;
        }

        public byte[] ToByteArray()
        {
            var stream = new MemoryStream(HEADER_SIZE + this.DataBufferLength);
            var writer = new BinaryWriter(stream);
            writer.Write(this.SessionId);
            writer.Write(this.IsOutcome);
            writer.Write(this.TimeStamp.ToBinary());
            writer.Write(this.DataBufferLength);
            writer.Write(this.DataBuffer);
            return stream.ToArray();
        }

        /// <summary>
        /// Returns the next whole record. Where less than a whole record is left, the reader stays
        /// where that record starts, isComplete is set and null is returned, so a later call reads
        /// the record once it has been written out.
        /// </summary>
        public static DataChunk ReadDataChunk(ref bool isComplete, BinaryReader reader)
        {
            long start = reader.BaseStream.Position;
            long length = reader.BaseStream.Length;
            if (length - start >= HEADER_SIZE)
            {
                byte sessionId = reader.ReadByte();
                bool isOutcome = reader.ReadBoolean();
                DateTime timeStamp = DateTime.FromBinary(reader.ReadInt64());
                int dataLength = reader.ReadInt32();
                if (length - reader.BaseStream.Position >= dataLength)
                {
                    return new DataChunk(reader.ReadBytes(dataLength), sessionId, isOutcome, timeStamp);
                }
                reader.BaseStream.Position = start;
            }
            isComplete = true;
            return null;
        }
    }
}
