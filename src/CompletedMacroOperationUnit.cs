/*
 * Counterpart of CompletedOperationUnit for starting a whole operation after another one
 * completes. It holds the completed operation, the operation to run, and a Func callback invoked
 * with this unit. The constructor chain passes timer settings to OperationUnitBase and defaults
 * them to no action, zero duration and no expiry action.
 */
namespace ZWave
{
    using System;
    using System.Xml.Serialization;
    using ZWave.Enums;

    public class CompletedMacroOperationUnit : OperationUnitBase
    {
        /// <summary>
        /// Зарезервированный экземпляр, для доступа к внутренним свойствам метода OnCompleted
        /// </summary>
        public OperationBase CompletedOperation { get; set; }
        
        /// <summary>
        /// The operation to run once CompletedOperation is done.
        /// </summary>
        public OperationBase Operation { get; set; }

        /// <summary>
        /// Внедренный в класс метод, выполняемы после отработки обработчиком OperationBase.OnCompleted
        /// </summary>
        [XmlIgnore]
        public Action<CompletedMacroOperationUnit> Func { get; set; }

        /// <summary>
        /// Public parameterless constructor for serializers such as XmlSerializer; it leaves every
        /// property unset.
        /// </summary>
        public CompletedMacroOperationUnit() { }

        public CompletedMacroOperationUnit(OperationBase completedOperation, Action<CompletedMacroOperationUnit> func, OperationBase operation, TimerActions timerAction, TimeSpan timerDuration, Action timerExpiredAction)
            : base(timerAction, timerDuration, timerExpiredAction)
        {
            this.CompletedOperation = completedOperation;
            this.Operation = operation;
            this.Func = func;
        }
        public CompletedMacroOperationUnit(OperationBase completedOperation, Action<CompletedMacroOperationUnit> func, OperationBase operation, TimerActions timerAction)
            : this(completedOperation, func, operation, timerAction, TimeSpan.Zero, null) { }
        public CompletedMacroOperationUnit(OperationBase completedOperation, Action<CompletedMacroOperationUnit> func, OperationBase operation)
            : this(completedOperation, func, operation, TimerActions.None, TimeSpan.Zero, null) { }
        /// <summary>
        /// Shortest form: no callback and no timer, only the completed operation and the follow-up
        /// operation.
        /// </summary>
        public CompletedMacroOperationUnit(OperationBase completedOperation, OperationBase operation)
            : this(completedOperation, null, operation) { }

    }
}
