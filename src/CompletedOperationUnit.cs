/*
 * Data holder for work to run after an operation completes. It holds the completed operation, the
 * command message to send, and a Func callback invoked with this unit. Timer settings go to
 * OperationUnitBase, and the shorter constructors default to no timer action, a zero duration and
 * no expiry action.
 */
namespace ZWave
{
    using System;
    using System.Xml.Serialization;
    using ZWave.Enums;

    public class CompletedOperationUnit : OperationUnitBase
    {
        /// <summary>
        /// Зарезервированный экземпляр, для доступа к внутренним свойствам метода OnCompleted
        /// </summary>
        public OperationBase CompletedOperation { get; set; }
        /// <summary>
        /// CommandMessage
        /// </summary>
        public CommandMessage CommandMessage { get; set; }

        /// <summary>
        /// Внедренный в класс метод, выполняемы после отработки обработчиком OperationBase.OnCompleted
        /// </summary>
        [XmlIgnore]
        public Action<CompletedOperationUnit> Func { get; set; }

        /// <summary>
        /// Public parameterless constructor for serializers such as XmlSerializer; it leaves every
        /// property unset.
        /// </summary>
        public CompletedOperationUnit() { }

        public CompletedOperationUnit(OperationBase completedOperation, Action<CompletedOperationUnit> func, CommandMessage commandMessage, TimerActions timerAction, TimeSpan timerDuration, Action timerExpiredAction)
            : base(timerAction, timerDuration, timerExpiredAction)
        {
            this.CompletedOperation = completedOperation;
            this.CommandMessage = commandMessage;
            this.Func = func;
        }
        public CompletedOperationUnit(OperationBase completedOperation, Action<CompletedOperationUnit> func, CommandMessage commandMessage, TimerActions timerAction)
            : this(completedOperation, func, commandMessage, timerAction, TimeSpan.Zero, null) { }
        public CompletedOperationUnit(OperationBase completedOperation, Action<CompletedOperationUnit> func, CommandMessage commandMessage)
            : this(completedOperation, func, commandMessage, TimerActions.None, TimeSpan.Zero, null) { }


        /// <summary>
        /// Shortest form: no callback and no timer, only the completed operation and the message.
        /// </summary>
        public CompletedOperationUnit(OperationBase completedOperation, CommandMessage commandMessage)
            : this(completedOperation, null, commandMessage) { }

    }
}
