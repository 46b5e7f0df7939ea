/*
 * Base type for outgoing protocol commands as seen by the session layer. Subclasses supply header
 * and payload bytes by overriding the virtual builders. SessionLayer reads
 * IsSequenceNumberRequired and IsCustomSequenceNumber to decide whether to stamp SequenceNumber
 * before writing.
 */
using System;

namespace ZWave
{
    public class CommandMessage
    {
        /// <summary>
        /// Счетчик сообшений
        /// </summary>
        public Byte SequenceNumber { get; set; }

        /// <summary>
        /// Флаг использования кастомного счетчика сообщений
        /// </summary>
        public Boolean IsCustomSequenceNumber { get; set; }

        /// <summary>
        /// Объект, фиксирующий таймаут для сообщения
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute]
        public OperationTimeout Timeout { get; set; }

        /// <summary>
        /// Rebuilt on every read through GetHeader; the base version gives an empty array.
        /// </summary>
        public Byte[] Header { get { return GetHeader(); } }
        protected virtual Byte[] GetHeader()
        {
            return new Byte[0];
        }

        /// <summary>
        /// Rebuilt on every read through GetPayloadData; the base version gives null, not an empty
        /// array.
        /// </summary>
        public Byte[] PayloadData { get { return GetPayloadData(); } }

        /// <summary>
        /// Defaults to true, so every message gets a sequence number from SessionLayer unless a
        /// subclass or caller turns it off.
        /// </summary>
        private Boolean mIsSequenceNumberRequired = true;
        public Boolean IsSequenceNumberRequired
        {
            get
            {
                return mIsSequenceNumberRequired;
            }
            set
            {
                mIsSequenceNumberRequired = value;
            }
        }


        protected virtual void ValidateInputParameters() { }
        protected virtual Byte[] GetPayloadData()
        {
            return null;
        }
    }
}
