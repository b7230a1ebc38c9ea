using System;
using System.Collections.Generic;
using System.Threading;

namespace AsyncOperationLoader
{
    // AsyncVersion
    public readonly struct AsyncAssetLoader<T> : IAwaiter<T>
    {
        readonly IAssetLoader<T> m_assetLoader;
        readonly CancellationToken m_ct;

        /// <summary>
        /// Registers an unload on the token, so cancelling the token unloads the loader even when
        /// the awaiter is never awaited.
        /// </summary>
        public AsyncAssetLoader(IAssetLoader<T> assetLoader, CancellationToken ct)
        {
            m_assetLoader = assetLoader;
            m_ct = ct;
            m_ct.Register(() => assetLoader.Unload());
        }

        public AsyncAssetLoader<T> GetAwaiter()
        {
            return this;
        }

        /// <summary>
        /// A default asset (null for references) counts as not loaded, so awaiting a loader whose
        /// asset is default always calls Load again.
        /// </summary>
        public bool IsCompleted => !EqualityComparer<T>.Default.Equals(m_assetLoader.asset, default) || m_ct.IsCancellationRequested;

        public T GetResult() => m_assetLoader.asset;

        void IAwaiter.GetResult() => GetResult();

        /// <summary>
        /// When the token is cancelled the continuation is never invoked, so an await that has
        /// already suspended stays pending.
        /// </summary>
        public void OnCompleted(Action continuation)
        {
            var ct = m_ct;
            m_assetLoader.Load(_ =>
            {
                if (!ct.IsCancellationRequested)
                {
                    continuation();
                }
            }, e => throw e);
        }

        public void UnsafeOnCompleted(Action continuation) => OnCompleted(continuation);
    }

    public static class AsyncAssetLoaderExtension
    {
        public static AsyncAssetLoader<T> GetAwaiter<T>(this IAssetLoader<T> assetLoader, CancellationToken ct) => new AsyncAssetLoader<T>(assetLoader, ct);

        public static AsyncAssetLoader<T> GetAwaiter<T>(this IAssetLoader<T> assetLoader) => new AsyncAssetLoader<T>(assetLoader, CancellationToken.None);
    }
}
