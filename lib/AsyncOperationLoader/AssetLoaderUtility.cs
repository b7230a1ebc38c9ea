/*
 * Connects asset loaders to SynchronizingObject trees and to coroutine-style enumerators, and
 * unloads loaders while clearing the references to them. A loader wrapped by ToSynchronizingObject
 * starts loading only when the SynchronizingObject starts and runs its callback. A successful load
 * then marks that object complete, and LoadAsync polls its running flag to see this.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AsyncOperationLoader
{
    public static class AssetLoaderUtility
    {
        public static SynchronizingObject ToSynchronizingObject<T>(this IAssetLoader<T> assetLoader)
        {
            return assetLoader.ToSynchronizingObject(Debug.LogError);
        }

        public static SynchronizingObject ToSynchronizingObject<T>(this IAssetLoader<T> assetLoader, Action<Exception> onFailed)
        {
            return new SynchronizingObject(synchronizingObject =>
            {
                // The instance passed to the success callback is ignored, so callers read the
                // asset from the loader itself.
                assetLoader.Load(_ =>
                {
                    synchronizingObject.Complete();
                }, onFailed);
            });
        }

        public static void SafeUnload<T>(ref T assetLoader) where T : IAssetLoader
        {
            if (assetLoader != null)
            {
                assetLoader.Unload();
                // Because the loader is passed by ref, this clears the caller's variable or array
                // slot, so a second SafeUnload on it skips Unload.
                assetLoader = default;
            }
        }

        public static void SafeUnload<T>(T[] assetLoaders) where T : IAssetLoader
        {
            if (assetLoaders != null)
            {
                for (var i = 0; i < assetLoaders.Length; i++)
                {
                    SafeUnload(ref assetLoaders[i]);
                }
            }
        }

        public static IEnumerator<T> LoadAsync<T, TLoader>(this TLoader loader, Action<Exception> onFailed) where T : UnityEngine.Object where TLoader : IAssetLoader<T>
        {
            var synchronizingObject = loader.ToSynchronizingObject(onFailed);
            synchronizingObject.Start();
            // Yields default once per step while the load runs, then yields the loaded asset as
            // the final element.
            while (synchronizingObject.running)
            {
                yield return default;
            }

            yield return loader.asset;
        }
    }
}
