/*
 * Awaiter contracts fitting the pattern used by await, with and without a result.
 */
using System.Runtime.CompilerServices;

namespace AsyncOperationLoader
{
    public interface IAwaiter : ICriticalNotifyCompletion
    {
        bool IsCompleted { get; }
        void GetResult();
    }

    public interface IAwaiter<out T> : IAwaiter
    {
        new T GetResult();
    }
}
