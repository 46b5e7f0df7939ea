/*
 * Describes one step of a macro: the CommandHandler that matches replies, the OperationBase to run
 * and an optional callback, plus the timer settings inherited from OperationUnitBase. Shorter
 * constructors chain to the full one, defaulting to TimerActions.None, a zero duration and no
 * expiry action. The parameterless constructor lets XmlSerializer create instances.
 */
using System;
using System.Xml.Serialization;
using ZWave.Enums;

namespace ZWave
{
    public class MacroOperationUnit : OperationUnitBase
    {
        public CommandHandler CommandHandler { get; set; }
        public OperationBase Operation { get; set; }

        /// <summary>
        /// XmlSerializer cannot serialize delegates, so Func is skipped and is null after
        /// deserialization.
        /// </summary>
        [XmlIgnore]
        public Action<MacroOperationUnit> Func { get; set; }

        public MacroOperationUnit() { }

        public MacroOperationUnit(CommandHandler commandHandler, Action<MacroOperationUnit> func, OperationBase operation, TimerActions timerAction, TimeSpan timerDuration, Action timerExpiredAction)
            : base(timerAction, timerDuration, timerExpiredAction)
        {
            this.CommandHandler = commandHandler;
            this.Operation = operation;
            this.Func = func;
        }

        public MacroOperationUnit(CommandHandler commandHandler, Action<MacroOperationUnit> func, OperationBase operation, TimerActions timerAction)
            : this(commandHandler, func, operation, timerAction, TimeSpan.Zero, default(Action)) { }

        public MacroOperationUnit(CommandHandler commandHandler, Action<MacroOperationUnit> func, OperationBase operation)
            : this(commandHandler, func, operation, TimerActions.None, TimeSpan.Zero, default(Action)) { }

        /// <summary>
        /// No callback is set, so Func stays null.
        /// </summary>
        public MacroOperationUnit(CommandHandler commandHandler, OperationBase operation)
            : this(commandHandler, default(Action<MacroOperationUnit>), operation) { }
    }
}
