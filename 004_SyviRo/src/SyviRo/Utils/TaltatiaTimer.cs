/*
 * Runs a callback repeatedly on a dedicated background thread, and wraps delegates so that the
 * objects behind them are held only weakly. Start creates a TaltatiaThread that runs threadLoop.
 * Each pass waits either for a due time or for a signal on one of two handles, and a timeout is
 * what triggers the callback. Stop, TryStop and Reset set the per-timer handle to cut a wait
 * short, and StopAll sets a handle shared across the TaltatiaAppDomain. A generation counter lets
 * the thread of an earlier Start notice that it has been replaced and exit. The weak-event classes
 * call methods through reflection, and only while their target object is still alive.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading;
using System.Reflection;
using System.Collections.Concurrent;
using SyviRo.Utils.Logging;
using SyviRo.Loader.CommunicationCore;

namespace SyviRo.Utils;

public sealed class TaltatiaTimer : IDisposable {
    private TaltatiaThread? myThread;
    /// <summary>
    /// Setting this handle ends the current wait early. The loop resets it before every wait.
    /// </summary>
    private EventWaitHandle? timerWaitHandle = new ManualResetEvent(false);
    private readonly string threadName;
    private Action<object?> callback;
    private object? state;
    private bool isFirst;
    private int firstTime;
    private int nextTime;

    private bool running;
    /// <summary>
    /// Start increments this and the new thread saves the value in the thread-static
    /// loopGeneration. After a Stop followed by a Start, the old thread sees that the two values
    /// differ and exits, instead of running alongside the new thread.
    /// </summary>
    private volatile int generation;
    [ThreadStatic] private static int loopGeneration;

    /// <summary>
    /// One handle per TaltatiaAppDomain, created on first use under a fixed key, so every timer in the
    /// domain waits on the same object.
    /// </summary>
    private static EventWaitHandle stopAll {
        get {
            var domain = TaltatiaAppDomain.CurrentDomain;
            var _stopAll = domain.GetDataObject<EventWaitHandle>("TaltatiaTimer.stopAll",
                () => new ManualResetEvent(false));
            return _stopAll;
        }
    }

    public TaltatiaThread? Thread => myThread;
    public string ThreadName => threadName;
    public Action<object?> CallBack => callback;
    public object? State => state;
    /// <summary>
    /// This is true until the first wait has consumed DueTime.
    /// </summary>
    public bool IsFirstRun => !running || isFirst;

    public int DueTime {
        get { return firstTime; }
    }

    public int Period {
        get { return nextTime; }
    }

    public bool IsRunning => running;
    public EventWaitHandle? TimerWaitHandle => timerWaitHandle;

    public TaltatiaTimer(Action<object?> callback, int period)
        : this(callback, period, period) {
    }

    public TaltatiaTimer(string threadName, Action<object?> callback, int period)
        : this(threadName, callback, null, period, period) {
    }

    public TaltatiaTimer(Action<object?> callback, int dueTime, int period)
        : this(callback, null, dueTime, period) {
    }

    public TaltatiaTimer(Action<object?> callback, object? state, int dueTime, int period)
        : this("TaltatiaTimer", callback, state, dueTime, period) {
    }

    public TaltatiaTimer(string threadName, Action<object?> callback, object? state, int dueTime, int period, bool start = true) {
        this.threadName = threadName;
        this.callback = callback;
        this.state = state;
        this.firstTime = dueTime;
        this.nextTime = period;
        if (start) Start();
    }

    public void Start() {
        Start(threadName);
    }

    public void Start(string? threadName) {
        // Stop does not wait for the thread to end, so a quick Start after it creates a second
        // thread while the first is still winding down.
        if (running) throw new InvalidOperationException();
        running = true;
        isFirst = true;
        // For example, after a Start, a Stop and another Start, generation is 2 and the first
        // thread still holds 1.
        int gen = ++generation;
        myThread = new TaltatiaThread(() => { loopGeneration = gen; threadLoop(); }, threadName, false)
        {
            IsBackground = true
        };
        myThread.Start();
    }

    public void Stop() {
        if (running == false) throw new InvalidOperationException();
        running = false;
        timerWaitHandle?.Set();
    }
    /// <summary>
    /// Unlike Stop, this does not throw on a timer that is not running, so Dispose can call it.
    /// </summary>
    public void TryStop() {
        running = false;
        timerWaitHandle?.Set();
    }

    /// <summary>
    /// The wake skips the callback. Because isFirst stays false, the next pass waits a full period
    /// from now.
    /// </summary>
    public void ResetWithSamePeriod() {
        if (running == false) throw new InvalidOperationException();
        // Cancel the current sleep by setting the signal.
        timerWaitHandle?.Set();
    }

    public void Reset(int period) {
        if (running == false) throw new InvalidOperationException();
        nextTime = period;
        // Cancel the current sleep by setting the signal.
        timerWaitHandle?.Set();
    }

    /// <summary>
    /// Unlike the other Reset methods, this does not require the timer to be running. Setting
    /// isFirst makes the next wait use dueTime.
    /// </summary>
    public void Reset(int dueTime, int period) {
        firstTime = dueTime;
        nextTime = period;
        isFirst = true;
        timerWaitHandle?.Set();
    }

    [SecurityCritical]
    private void threadLoop() {
        try {
            while (running && loopGeneration == generation) {
                int dueTime;

                // For example, dueTime 0 with period 1000 waits 1000 ms first, and dueTime 500
                // with period 0 waits 500 ms, fires once, then exits at the else branch.
                if (isFirst) {
                    dueTime = firstTime;
                    if (dueTime <= 0) dueTime = nextTime;
                    isFirst = false;
                } else {
                    dueTime = nextTime;
                    if (dueTime <= 0) {
                        running = false;
                        break;	// exit loop
                    }
                }

                // This is false only when both dueTime and period are 0 or less. The callback then
                // runs at once with no wait, and the next pass exits.
                if (dueTime > 0) {
                    // Any signal set before this point is discarded, so only signals that arrive
                    // during this wait cut it short.
                    timerWaitHandle?.Reset();
                    int triggerIndex;
                    // Index 0 is stopAll. It is a manual-reset event that the code here never
                    // resets, so after StopAll every later wait of every timer returns 0 at once.
                    triggerIndex = WaitHandle.WaitAny([stopAll, timerWaitHandle!], dueTime);

                    if (triggerIndex == 0)  // stopAll
                        running = false;
                    // Any signal skips the callback. Only a timeout runs it.
                    if (triggerIndex != WaitHandle.WaitTimeout)
                        continue;   // skip callback
                }

                // A superseded thread must not run the callback even after a timeout.
                if (loopGeneration != generation) break;
                callback(state);
            }

            // The reference is cleared only while this thread is current, so the thread of a newer
            // Start is not dropped.
            if (loopGeneration == generation) myThread = null;
        } catch (ThreadAbortException) {
            //nothing to do
        } catch (Exception exc) {
            // An exception thrown by the callback ends the loop for good. It is logged and flushed
            // here and is not rethrown.
            LogManager.Log(this, LogMessageLevel.Fatal, LogMessageType.Exception, "TaltatiaTimer.threadLoop unhandled exception {0}", exc.ToString());
            LogManager.Flush();
        }
    }

    public static void StopAll() {
        stopAll.Set();
    }


    public void Dispose() {
        TryStop();
        myThread = null;
        callback = null!;
        state = null;
        timerWaitHandle?.Dispose();
        timerWaitHandle = null;
    }
}



/// <summary>
/// Handlers whose target is null, as with static methods, count as always alive.
/// </summary>
public sealed class TaltatiaWeakEvent<TDelegate> where TDelegate : Delegate {

	private readonly List<taltatiaWeakDelegate> _handlers = new List<taltatiaWeakDelegate>();

	public void Add(TDelegate handler) {
		_handlers.Add(new taltatiaWeakDelegate(handler));
	}

	/// <summary>
	/// Searching from the end removes only the most recently added matching entry, so a handler
	/// that was added twice needs two calls to Remove.
	/// </summary>
	public void Remove(TDelegate handler) {
		for(var i = _handlers.Count - 1; i >= 0; i--) {
			if(_handlers[i].Matches(handler)) {
				_handlers.RemoveAt(i);
				return;
			}
		}
	}

	/// <summary>
	/// Walking backward means RemoveAt never shifts entries that have not been visited yet. The
	/// args are passed to MethodInfo.Invoke, so they must fit the parameters of the handler.
	/// </summary>
	public void Invoke(params object?[] args) {
		for(var i = _handlers.Count - 1; i >= 0; i--) {
			var handler = _handlers[i];
			if(handler.IsAlive) {
				handler.Invoke(args);
			} else {
				_handlers.RemoveAt(i);
			}
		}
	}

	private sealed class taltatiaWeakDelegate {
		private readonly WeakReference? _target;
		private readonly MethodInfo _method;

		public taltatiaWeakDelegate(Delegate handler) {
			_target = handler.Target != null ? new WeakReference(handler.Target) : null;
			_method = handler.Method;
		}

		public bool IsAlive => _target == null || _target.IsAlive;

		public bool Matches(Delegate handler) {
			if(_method != handler.Method) {
				return false;
			}

			var target = ((WeakReference?)_target)?.Target;
			return target == handler.Target;
		}

		public void Invoke(object?[] args) {
			var target = ((WeakReference?)_target)?.Target;
			// The local keeps the target strongly referenced for the duration of the call. A
			// collected instance target is skipped, not invoked with null.
			if(_target == null || target != null) {
				_method.Invoke(target, args);
			}
		}
	}
}

// Typed version that matches the standard EventHandler<TEventArgs> signature
public sealed class TaltatiaWeakEventHandler<TEventArgs> where TEventArgs : EventArgs {

	/// <summary>
	/// The target is weakly held, as in taltatiaWeakDelegate. Sender and args are packed into the
	/// two-element array that EventHandler expects.
	/// </summary>
	private readonly WeakReference? _target;
	private readonly MethodInfo _method;

	public TaltatiaWeakEventHandler(EventHandler<TEventArgs> handler) {
		_target = handler.Target != null ? new WeakReference(handler.Target) : null;
		_method = handler.Method;
	}

	public bool IsAlive => _target == null || _target.IsAlive;

	public bool Matches(EventHandler<TEventArgs> handler) {
		if(_method != handler.Method) {
			return false;
		}

		var target = ((WeakReference?)_target)?.Target;
		return target == handler.Target;
	}

	public void Invoke(object? sender, TEventArgs args) {
		var target = ((WeakReference?)_target)?.Target;
		if(_target == null || target != null) {
			_method.Invoke(target, new object?[] { sender, args });
		}
	}
}
