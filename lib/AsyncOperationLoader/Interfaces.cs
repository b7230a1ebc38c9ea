/*
 * Contracts for asynchronous asset loading: loaders report running state and progress, load
 * through success and failure callbacks, expose the asset and can unload.
 */
using System;

namespace AsyncOperationLoader
{
    public interface IAssetLoader<T> : IAssetLoader
    {
        void Load(Action<IAssetLoader<T>> onSuccess, Action<Exception> onFailed);
        T asset { get; }
    }

    public interface IAssetLoader : IAsyncOperation
    {
        float progress { get; }
        void Unload();
    }

    public interface IAsyncOperation
    {
        bool running { get; }
    }

    public interface IRefCountable
    {
        int ReferenceCount { get; set; }
        void Increment();
        void Decrement();
    }
}
