using System.IO;
using System.Runtime.CompilerServices;

using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore
    {
    /// <summary>
    /// Drop-in replacement for System.Threading.Tasks.Task.Run that attaches a 
    /// continuation which calls TaltatiaTcpShared.Fail(...) on any faulted Task, so 
    /// exceptions are never silently lost when no consumer awaits the Task.
    /// </summary>
    public static class TaltatiaTask
        {
        /// <summary>
        /// Run an action on a thread pool thread with caller info captured 
        /// for the fail-fast log.
        /// </summary>
        public static Task Run(Action action,
            [CallerMemberName] string caller = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            {
            // The logger is attached to the task itself and that same task is returned. Callers
            // may still await it and observe the exception as usual.
            Task inner = Task.Run(action);
            attachExceptionLogger(inner, caller, file, line);
            return inner;
            }

        /// <summary>
        /// Run an async action on a thread pool thread with caller info 
        /// captured for the fail-fast log.
        /// </summary>
        public static Task Run(Func<Task> asyncAction,
            [CallerMemberName] string caller = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            {
            // Task.Run unwraps the returned Task, so faults thrown after the first await are also
            // caught by the logger.
            Task inner = Task.Run(asyncAction);
            attachExceptionLogger(inner, caller, file, line);
            return inner;
            }

        /// <summary>
        /// Run a value-returning function on a thread pool thread with caller 
        /// info captured for the fail-fast log.
        /// </summary>
        public static Task<TResult> Run<TResult>(Func<TResult> function,
            [CallerMemberName] string caller = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            {
            Task<TResult> inner = Task.Run(function);
            attachExceptionLogger(inner, caller, file, line);
            return inner;
            }

        /// <summary>
        /// Run an async value-returning function on a thread pool thread 
        /// with caller info captured for the fail-fast log.
        /// </summary>
        public static Task<TResult> Run<TResult>(Func<Task<TResult>> asyncFunction,
            [CallerMemberName] string caller = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            {
            Task<TResult> inner = Task.Run(asyncFunction);
            attachExceptionLogger(inner, caller, file, line);
            return inner;
            }
        
        /// <summary>
        /// The cancellable overload for TaltatiaTask.Run. Run 
        /// an action on a thread pool thread with caller info captured for 
        /// the fail-fast log.
        /// </summary>
        /// <param name="action">The work this task should perform.</param>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel the work if it has not yet started.</param>
        /// <returns>The started task.</returns>
        public static Task Run(Action action, CancellationToken cancellationToken,
            [CallerMemberName] string caller = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            {
            // A task cancelled before it starts ends Canceled, not Faulted, so OnlyOnFaulted does
            // not log it.
            Task inner = Task.Run(action, cancellationToken);
            attachExceptionLogger(inner, caller, file, line);
            return inner;
            }

        /// <summary>
        /// The cancellable overload for TaltatiaTask.Run. Run an async action on a thread pool thread with caller info captured for the fail-fast log.
        /// </summary>
        /// <param name="asyncAction">The work this task should perform.</param>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel the work if it has not yet started.</param>
        /// <returns>A task that represents a proxy for the task returned by asyncAction.</returns>
        public static Task Run(Func<Task> asyncAction, CancellationToken cancellationToken,
            [CallerMemberName] string caller = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            {
            Task inner = Task.Run(asyncAction, cancellationToken);
            attachExceptionLogger(inner, caller, file, line);
            return inner;
            }

        /// <summary>
        /// The cancellable overload for TaltatiaTask.Run. Run a value-returning function on a thread pool thread with caller info 
        /// captured for the fail-fast log.
        /// </summary>
        /// <param name="function">The work to execute asynchronously.</param>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel the work if it has not yet started.</param>
        /// <returns>A task that represents the work queued to execute on the thread pool.</returns>
        public static Task<TResult> Run<TResult>(Func<TResult> function, CancellationToken cancellationToken,
            [CallerMemberName] string caller = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            {
            Task<TResult> inner = Task.Run(function, cancellationToken);
            attachExceptionLogger(inner, caller, file, line);
            return inner;
            }

        /// <summary>
        /// The cancellable overload for TaltatiaTask.Run. Run an async value-returning function on a thread pool thread with caller info captured 
        /// for the fail-fast log.
        /// </summary>
        /// <param name="asyncFunction">The work to execute asynchronously</param>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel the work if it has not yet started.</param>
        /// <returns>A Task(TResult) that represents a proxy for the Task returned by function</returns>
        public static Task<TResult> Run<TResult>(Func<Task<TResult>> asyncFunction, CancellationToken cancellationToken,
            [CallerMemberName] string caller = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            {
            Task<TResult> inner = Task.Run(asyncFunction, cancellationToken);
            attachExceptionLogger(inner, caller, file, line);
            return inner;
            }

        /// <summary>
        /// Fire-and-forget a Task without awaiting it. Attaches an OnlyOnFaulted 
        /// continuation reusing the same logger and caller-info mechanism as Run 
        /// above, and returns the same task.
        /// </summary>
        public static Task ObserveErrors(this Task task,
            [CallerMemberName] string caller = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            {
            // The same task instance is returned, which allows chaining without changing what
            // callers await.
            attachExceptionLogger(task, caller, file, line);
            return task;
            }

        /// <summary>
        /// Attach an OnlyOnFaulted continuation that logs the task's exception 
        /// together with the caller info.
        /// </summary>
        static void attachExceptionLogger(Task task, string caller, string file, int line)
            {
            // State tuple forwarded into the static lambda so no closure is allocated.
            task.ContinueWith(static (faultedTask, state) =>
                {
                (string caller, string file, int line) info = ((string caller, string file, int line))state!;
                string filename = Path.GetFileName(info.file);
                // Reading faultedTask.Exception marks the exception as observed, so it is not
                // raised later as an unobserved task exception. Only the file name part of the
                // caller path is logged.
                TaltatiaTcpShared.Fail("TaltatiaTask.Run unhandled exception in {0} ({1}, {2}): {3}",
                    info.caller, filename, info.line, faultedTask.Exception);
                }, (caller, file, line), TaskContinuationOptions.OnlyOnFaulted);
            }
        }
    }
