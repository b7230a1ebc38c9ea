/*
 * Makes an IAssetLoader awaitable. The GetAwaiter extensions wrap the loader in a struct awaiter
 * that starts the load when the await machinery registers its continuation. The awaiter then
 * returns the asset or rethrows the load failure. Cancelling the token unloads the loader and
 * suppresses the continuation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace AsyncOperationLoader
{
    // AsyncVersion
    public readonly struct AsyncAssetLoader<T> : IAwaiter<T>
    {
        readonly IAssetLoader<T> m_assetLoader;
        readonly CancellationToken m_ct;
        /// <summary>
        /// Held in a StrongBox so the struct copy whose failure callback sets it and the awaiter
        /// that later calls GetResult share one reference.
        /// </summary>
        readonly StrongBox<Exception> m_exception;

        public AsyncAssetLoader(IAssetLoader<T> assetLoader, CancellationToken ct)
        {
            m_assetLoader = assetLoader;
            m_ct = ct;
            m_exception = new StrongBox<Exception>();
            m_ct.Register(() => assetLoader.Unload());
        }

        public AsyncAssetLoader<T> GetAwaiter()
        {
            return this;
        }

        /// <summary>
        /// Reports complete when the asset is already non-default or the token is cancelled, and in
        /// that case await skips OnCompleted, so no load starts.
        /// </summary>
        public bool IsCompleted => !EqualityComparer<T>.Default.Equals(m_assetLoader.asset, default) || m_ct.IsCancellationRequested;

        /// <summary>
        /// Throws the exception of a failed load, so the awaiting code gets it.
        /// </summary>
        public T GetResult() => m_exception.Value == null ? m_assetLoader.asset : throw m_exception.Value;

        void IAwaiter.GetResult() => GetResult();

        public void OnCompleted(Action continuation)
        {
            // Copied to locals because lambdas in a struct method cannot capture this.
            var ct = m_ct;
            var exception = m_exception;
            m_assetLoader.Load(_ =>
            {
                if (!ct.IsCancellationRequested)
                {
                    continuation();
                }
            }, e =>
            {
                exception.Value = e;
                if (!ct.IsCancellationRequested)
                {
                    continuation();
                }
            });
        }

        public void UnsafeOnCompleted(Action continuation) => OnCompleted(continuation);
    }

    public static class AsyncAssetLoaderExtension
    {
        public static AsyncAssetLoader<T> GetAwaiter<T>(this IAssetLoader<T> assetLoader, CancellationToken ct) => new AsyncAssetLoader<T>(assetLoader, ct);

        public static AsyncAssetLoader<T> GetAwaiter<T>(this IAssetLoader<T> assetLoader) => new AsyncAssetLoader<T>(assetLoader, CancellationToken.None);
    }
}
