/*
 * Holds the timer action, its duration and the callback for expiry shared by the operation unit
 * types. The shorter constructors default to a zero duration and a null callback.
 */
using System;
using ZWave.Enums;

namespace ZWave
{
    public class OperationUnitBase
    {
        public TimerActions TimerAction { get; set; }
        public TimeSpan TimerDuration { get; set; }
        public Action TimerExpiredAction { get; set; }

        public OperationUnitBase(TimerActions timerAction, TimeSpan timerDuration, Action timerExpiredAction)
        {
            this.TimerAction = timerAction;
            this.TimerDuration = timerDuration;
            this.TimerExpiredAction = timerExpiredAction;
        }

        public OperationUnitBase(TimerActions timerAction) : this(timerAction, TimeSpan.Zero, default(Action)) { }
        /// <summary>
        /// Uses TimerActions.None, TimeSpan.Zero and a null callback.
        /// </summary>
        public OperationUnitBase() : this(TimerActions.None, TimeSpan.Zero, default(Action)) { }
    }
}
