/*
 * Base for data frames: it holds the flags, counters and timestamp shared by every frame and a
 * payload built up incrementally. Subclasses supply the header and the serialized buffer.
 * AddPayload appends bytes to a growing list. Payload hands out an array snapshot that is rebuilt
 * only after the list has changed.
 */
using System.Collections.Generic;
using System;

namespace ZWave.Layers.Frame
{
    public abstract class CustomDataFrame : IDataFrame
    {
        public abstract byte[] Header { get; }
        public abstract byte[] GetFrameBuffer();

        public byte ApiType { get; set; }

        public long SessionLayerCounter { get; set; }
        public long FrameLayerCounter { get; set; }

        public byte SessionId { get; set; }

        public bool IsHandled { get; set; }

        public bool IsOutcome { get; set; }
        public bool IsInvalid { get; set; }
        public bool IsAck { get; set; }
        public byte AckValue { get; set; }

        public DateTime SystemTimeStamp { get; set; }

        /// <summary>
        /// Holds all payload bytes in the order they were added. The Payload getter copies this
        /// list into mPayload.
        /// </summary>
        List<byte> mPayloadList = new List<byte>();
        /// <summary>
        /// Set by each AddPayload call and cleared when Payload rebuilds its array. Reads with no
        /// addition in between therefore return the same array instance.
        /// </summary>
        private volatile bool mIsNewPayload = true;
        byte[] mPayload;

        public byte[] Payload
        {
            get
            {
                if (this.mIsNewPayload)
                {
                    this.mIsNewPayload = false;
                    this.mPayload = this.mPayloadList.ToArray();
                }

                return this.mPayload;
            }
        }

        /// <summary>
        /// The count is cast to byte, so the value wraps past 255: a 300-byte payload reports 44.
        /// </summary>
        public byte PayloadLength { get { return (byte)this.mPayloadList.Count; } }

        public void AddPayload(byte[] payload)
        {
            this.mPayloadList.AddRange(payload);

            this.mIsNewPayload = true;
        }

        public void AddPayload(byte payload)
        {
            this.mPayloadList.Add(payload);

            this.mIsNewPayload = true;
        }
    }
}
