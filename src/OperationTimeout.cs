/*
 * One timeout tracked by TimeoutManager for a command message. Timeout is the limit, and Elapsed
 * is advanced by the manager's ticks. OnExpired runs once Elapsed exceeds the limit, and Id lets
 * ClearTimer find the entry again.
 */
namespace ZWave
{
    using System;
    using System.Xml.Serialization;

    public class OperationTimeout
    {
        /// <summary>
        /// Set only by the three-argument constructor, with a new Guid each time; the parameterless
        /// constructor assigns none.
        /// </summary>
        [XmlIgnore]
        public Guid Id { get; private set; }

        /// <summary>
        /// Функционал таймаута для команд
        /// </summary>
        public CommandMessage CommandMessage { get; set; }

        /// <summary>
        /// заданный таймер
        /// </summary>
        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// текущее значение таймера
        /// </summary>
        public TimeSpan Elapsed { get; set; }

        /// <summary>
        /// действие на случай выпадения таймаута
        /// </summary>
         [XmlIgnore]
        public Action OnExpired { get; set; }

        /// <summary>
        /// Public parameterless constructor for serializers such as XmlSerializer; it assigns no Id
        /// and no expiry action.
        /// </summary>
        public OperationTimeout() { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="commandMessage">Объект для которого будет организован таймаут</param>
        /// <param name="timeout">Таймер</param>
        /// <param name="onExpired">Действие на случай выпадения таймаута</param>
        public OperationTimeout(CommandMessage commandMessage, TimeSpan timeout, Action onExpired)
        {
            this.CommandMessage = commandMessage;
            this.Timeout = timeout;
            // Starts at zero so the full Timeout span must pass in ticks before expiry.
            this.Elapsed = TimeSpan.Zero;
            this.OnExpired = onExpired;
            this.Id = Guid.NewGuid();
        }
    }

}
