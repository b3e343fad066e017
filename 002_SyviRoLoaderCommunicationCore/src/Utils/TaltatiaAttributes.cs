using System;

namespace SyviRo.Loader.CommunicationCore.Utils
{
    /// <summary>
    /// Atribut pro třídy, které mají být immutable.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TaltatiaImmutableAttribute : Attribute
    {
    }

    /// <summary>
    /// Atribut pro statické fields, jejichž hodnota se po inicializaci nemění.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class TaltatiaStaticConstantOKAttribute : Attribute
    {
    }

    /// <summary>
    /// A marker with no behaviour of its own. The reason argument is accepted but not stored.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class TaltatiaStaticRewriteAttribute : Attribute
    {
        public TaltatiaStaticRewriteAttribute()
        {
        }

        public TaltatiaStaticRewriteAttribute(string reason)
        {
        }
    }

    internal static class TaltatiaSyncTaskBridge
    {
        /// <summary>
        /// Blocks the caller until the operation finishes. The operation starts on the default
        /// thread-pool scheduler with the caller's scheduler hidden, and GetResult rethrows the
        /// original exception rather than an AggregateException.
        /// </summary>
        public static TResult Run<TResult>(Func<System.Threading.Tasks.Task<TResult>> asyncOperation)
        {
            if (asyncOperation == null)
            {
                throw new ArgumentNullException(nameof(asyncOperation));
            }

            return System.Threading.Tasks.Task.Factory.StartNew(
                state => ((Func<System.Threading.Tasks.Task<TResult>>)state!)(),
                asyncOperation,
                System.Threading.CancellationToken.None,
                System.Threading.Tasks.TaskCreationOptions.DenyChildAttach | System.Threading.Tasks.TaskCreationOptions.HideScheduler,
                System.Threading.Tasks.TaskScheduler.Default)
                .Unwrap()
                .GetAwaiter()
                .GetResult();
        }
    }

    /// <summary>
    /// Atribut pro konstruktory a metody, jejichž volání z jiného threadu není problém.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
    public class TaltatiaThreadOKAttribute : Attribute
    {
    }
}
