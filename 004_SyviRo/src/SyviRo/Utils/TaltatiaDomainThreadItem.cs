using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SyviRo.Utils
{
    /// <summary>
    /// Položka provideru TaltatiaDomainThread reprezentující jednu registraci do wait handlů nebo do timeru.
    /// </summary>
    public sealed class TaltatiaDomainThreadItem : IDisposable
    {
        /// <summary>
        /// Akce na událost.
        /// </summary>
        public Action<WaitHandle, int, object> Action { get => action; }

        /// <summary>
        /// Wait handle.
        /// </summary>
        public WaitHandle WaitHandle { get => waitHandle; }

        /// <summary>
        /// Handle registrace do timeru.
        /// </summary>
        public int TimerHandle { get => timerHandle; }

        /// <summary>
        /// Parametr.
        /// </summary>
        public object ObjectArg { get => objectArg; }

        /// <summary>
        /// Interval pro timer v sekundách.
        /// </summary>
        public int TimerInterval { get => timerInterval; }

        /// <summary>
        /// Counter na timer.
        /// </summary>
        public int TimerCounter { get => timerCounter; }

        /// <summary>
        /// Action uložená v registraci.
        /// </summary>
        private Action<WaitHandle, int, object> action = null;

        /// <summary>
        /// Wait handle registrace.
        /// </summary>
        private readonly WaitHandle waitHandle = null;

        /// <summary>
        /// Hodnota registrace do timeru.
        /// </summary>
        private readonly int timerHandle = -1;

        /// <summary>
        /// Referovaný objekt.
        /// </summary>
        private object objectArg = null;

        /// <summary>
        /// Interval pro timeout u registrace.
        /// </summary>
        private readonly int timerInterval = 0;

        /// <summary>
        /// Counter hodnota pro timeout
        /// </summary>
        private int timerCounter = 0;

        /// <summary>
        /// Konstruktor pro wait handle.
        /// </summary>
        /// <param name="action"></param>
        /// <param name="waitHandle"></param>
        /// <param name="objectArg"></param>
        public TaltatiaDomainThreadItem(Action<WaitHandle, int, object> action, WaitHandle waitHandle, object objectArg)
        {
            this.action = action;
            this.waitHandle = waitHandle;
            timerHandle = -1;
            this.objectArg = objectArg;
        }

        /// <summary>
        /// Konstruktor pro timer.
        /// </summary>
        /// <param name="action"></param>
        /// <param name="objectArg"></param>
        /// <param name="timerInterval"></param>
        /// <param name="timerHandle"></param>
        public TaltatiaDomainThreadItem(Action<WaitHandle, int, object> action, object objectArg, int timerInterval, int timerHandle)
        {
            this.action = action;
            this.waitHandle = null;
            // timerHandle is first set to -1 as the default and then overwritten with the real id;
            // wait-handle items keep -1.
            this.timerHandle = -1;
            this.objectArg = objectArg;
            this.timerInterval = timerInterval;
            this.timerHandle = timerHandle;
        }

        private WeakReference<ITaltatiaDomainThreadTimerConsumer> timerConsumer = null;

        /// <summary>
        /// Konstruktor pro ITaltatiaDomainThreadTimerConsumer timer.
        /// </summary>
        /// <param name="timerConsumer"></param>
        /// <param name="timerInterval"></param>
        /// <param name="timerHandle"></param>
        public TaltatiaDomainThreadItem(ITaltatiaDomainThreadTimerConsumer timerConsumer, int timerInterval, int timerHandle)
        {
            // The consumer is held weakly, so a registration does not keep it alive; after it is
            // collected, the next tick unregisters the item.
            this.timerConsumer = new WeakReference<ITaltatiaDomainThreadTimerConsumer>(timerConsumer);
            this.action = timerConsumerTick;
            this.waitHandle = null;
            this.timerHandle = -1;
            this.objectArg = null;
            this.timerInterval = timerInterval;
            this.timerHandle = timerHandle;
        }

        private void timerConsumerTick(WaitHandle waitHandle, int timerHandle, object arg)
        {
            // If the consumer is gone or returns false, the item clears itself and unregisters,
            // which is reentrant from the timer loop; the loop is iterating a copy, so removing
            // from the dictionary is allowed.
            ITaltatiaDomainThreadTimerConsumer c = timerConsumer?.GetTarget();
            bool res = c?.DomainThreadTimerTick() ?? false;
            if (!res)
            {
                timerConsumer = null;
                this.action = null;
                TaltatiaDomainThread.Instance.UnRegister(this.timerHandle);
            }
        }

        /// <summary>
        /// Vyvolá akci registrace.
        /// </summary>
        public void Invoke()
        {
            if (Action != null)
                Action(WaitHandle, TimerHandle, ObjectArg);
        }

        /// <summary>
        /// Logika timeru.
        /// </summary>
        public void Timer()
        {
            // Wait-handle items have an interval of 0 and are never fired by the timer.
            if (TimerInterval > 0)
            {
                timerCounter++;
                if (TimerCounter >= TimerInterval)
                {
                    timerCounter = 0;
                    Invoke();
                }
            }
        }

        /// <summary>
        /// Uvolňuje položku.
        /// </summary>
        public void Dispose()
        {
            timerConsumer = null;
            action = null;
            objectArg = null;
        }
    }
}
