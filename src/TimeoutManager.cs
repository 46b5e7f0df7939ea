/*
 * Keeps a list of OperationTimeout entries and ages them with a fixed 200 ms tick from a
 * thread-pool timer. Go must be called before anything expires. SetUpTimer adds an entry and
 * ClearTimer removes it by Id. On expiry the entry's OnExpired runs, the entry is removed, and
 * ExpiredTimeout is raised, all on the timer thread and inside the lock.
 */
namespace ZWave
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// CommandMessage timeout manager
    /// </summary>
    public class TimeoutManager
    {
        /// <summary>
        /// Every tick adds exactly this amount to Elapsed, so time is counted in ticks, not
        /// measured.
        /// </summary>
        private const Int32 TICK_PERIOD_MS = 200;

        private Timer timer; 
        List<OperationTimeout> Timeouts;

        public event Action ExpiredTimeout;

        public TimeoutManager()
        {
            this.Timeouts = new List<OperationTimeout>();
        }

        Object locker = new Object();

        /// <summary>
        /// [routine] обработчик срабатывания виртуального таймера
        /// </summary>
        /// <param name="data">пользовательские данные</param>
        private void ExpiredTimer(Object data)
        {
            lock (locker)
            {
                for (Int32 i = this.Timeouts.Count - 1; i >= 0; i--)
                {
                    this.Timeouts[i].Elapsed += new TimeSpan(0, 0, 0, 0, TimeoutManager.TICK_PERIOD_MS);

                    if (this.Timeouts[i].Elapsed > this.Timeouts[i].Timeout)
                    {
                        Utils.Tools._writeDebugDiagnosticMessage("");
                        this.Timeouts[i].OnExpired();
                        this.Timeouts.RemoveAt(i);

                        if (ExpiredTimeout != null)
                        {
                            ExpiredTimeout();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Запуск таймера
        /// </summary>
        public void Go()
        {
            // First tick after 200 ms, then every 200 ms.
            this.timer = new Timer(this.ExpiredTimer, null, TimeoutManager.TICK_PERIOD_MS, TimeoutManager.TICK_PERIOD_MS);
        }

        /// <summary>
        /// Removes every entry whose Id matches; an unknown id changes nothing.
        /// </summary>
        internal void ClearTimer(Guid timeoutId)
        {
            lock (locker)
            {
                for (Int32 i = this.Timeouts.Count - 1; i >= 0; i--)
                {
                    if (this.Timeouts[i].Id == timeoutId)
                    {
                        this.Timeouts.RemoveAt(i);
                    }
                }
            }
        }

        internal void SetUpTimer(OperationTimeout operationTimeout)
        {
            lock (locker)
            {
                this.Timeouts.Add(operationTimeout);
            }
        }


    }

}
