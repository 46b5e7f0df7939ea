/*
 * Describes one step of an operation: the CommandHandler that matches replies, the CommandMessage
 * to send and an optional callback receiving this unit, plus inherited timer settings. Shorter
 * constructors chain to the full one with TimerActions.None, a zero duration and no expiry action.
 * The parameterless constructor lets XmlSerializer create instances.
 */
using System;
using System.Xml.Serialization;
using ZWave.Enums;

namespace ZWave
{
    public class OperationUnit : OperationUnitBase
    {
        public CommandHandler CommandHandler { get; set; }
        public CommandMessage CommandMessage { get; set; }

        /// <summary>
        /// XmlSerializer cannot serialize delegates, so Func is skipped and is null after
        /// deserialization.
        /// </summary>
        [XmlIgnore]
        public Action<OperationUnit> Func { get; set; }

        public OperationUnit() { }

        public OperationUnit(CommandHandler commandHandler, Action<OperationUnit> func, CommandMessage commandMessage, TimerActions timerAction, TimeSpan timerDuration, Action timerExpiredAction)
            : base(timerAction, timerDuration, timerExpiredAction)
        {
            this.Func = func;
            this.CommandHandler = commandHandler;
            this.CommandMessage = commandMessage;
        }

        public OperationUnit(CommandHandler commandHandler, Action<OperationUnit> func, CommandMessage commandMessage, TimerActions timerAction)
            : this(commandHandler, func, commandMessage, timerAction, TimeSpan.Zero, default(Action)) { }

        public OperationUnit(CommandHandler commandHandler, Action<OperationUnit> func, CommandMessage commandMessage)
            : this(commandHandler, func, commandMessage, TimerActions.None, TimeSpan.Zero, default(Action)) { }

        /// <summary>
        /// No callback is set, so Func stays null.
        /// </summary>
        public OperationUnit(CommandHandler commandHandler, CommandMessage commandMessage)
            : this(commandHandler, default(Action<OperationUnit>), commandMessage) { }
    }
}
