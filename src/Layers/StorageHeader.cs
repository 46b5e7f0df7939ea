/*
 * The fixed-size header at the start of a capture file: a signature, the application layer's
 * ApiType, the comment and the port name of each recorded session. The records follow it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZWave.Layers
{
    public class StorageHeader
    {
        /// <summary>
        /// Fixed size: GetBuffer writes into a non-expandable MemoryStream over this many bytes, so
        /// content that does not fit makes the write throw.
        /// </summary>
        public const int STORAGE_HEADER_SIZE = 2048;

        /// <summary>
        /// Longest comment kept; it leaves room in the header for the sessions.
        /// </summary>
        public const int MAX_COMMENT_LENGTH = 500;

        /// <summary>
        /// The first four bytes of every header; the buffer constructor rejects a buffer that does
        /// not start with them.
        /// </summary>
        static readonly byte[] SIGNATURE = { (byte)'Z', (byte)'W', (byte)'C', (byte)'P' };

        string mComment = "";

        public byte ApiType { get; set; }

        public string Comment
        {
            get { return mComment; }
            set
            {
                // Null becomes an empty comment, and a 620-character comment keeps its first 500;
                // loading from a buffer also goes through this setter.
                mComment = value ?? "";
                if (mComment.Length > MAX_COMMENT_LENGTH)
                {
                    mComment = mComment.Substring(0, MAX_COMMENT_LENGTH);
                }
            }
        }

        public Dictionary<byte, string> Sessions { get; private set; }

        public bool IsValid { get; private set; }

        public StorageHeader()
        {
            this.Sessions = new Dictionary<byte, string>();
            // A header built from nothing is valid; only the buffer constructor can mark a header
            // invalid.
            this.IsValid = true;
        }

        public StorageHeader(byte[] buffer)
            : this()
        {
            // A buffer that is null, shorter than 2048 bytes or lacks the signature leaves ApiType
            // 0, an empty comment and no sessions.
            this.IsValid = buffer != null && buffer.Length >= STORAGE_HEADER_SIZE && buffer.Take(SIGNATURE.Length).SequenceEqual(SIGNATURE);
            if (this.IsValid)
            {
                // Reading starts right after the signature and stops at the end of the header.
                var reader = new BinaryReader(new MemoryStream(buffer, SIGNATURE.Length, STORAGE_HEADER_SIZE - SIGNATURE.Length));
                this.ApiType = reader.ReadByte();
                this.Comment = reader.ReadString();
                int count = reader.ReadByte();
                for (int i = 0; i < count; i++)
                {
                    // A session id that appears twice keeps the later name.
                    this.Sessions[reader.ReadByte()] = reader.ReadString();
                }
            }
        }

        public byte[] GetBuffer()
        {
            var buffer = new byte[STORAGE_HEADER_SIZE];
            var writer = new BinaryWriter(new MemoryStream(buffer));
            writer.Write(SIGNATURE);
            writer.Write(this.ApiType);
            writer.Write(this.Comment);
            // The session count is stored in a single byte.
            writer.Write((byte)this.Sessions.Count);
            foreach (var session in this.Sessions)
            {
                writer.Write(session.Key);
                writer.Write(session.Value);
            }
            // The whole 2048 bytes are returned, zero-filled after the written content.
            return buffer;
        }
    }
}
