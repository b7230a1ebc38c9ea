/*
 * A non-generic base class and an abstract generic loader base whose subclasses supply running,
 * progress and Unload.
 */
using UnityEngine;

namespace AsyncOperationLoader
{
    public class SelectableAssetLoader
    {
    }

    public abstract class SelectableAssetLoader<T> : SelectableAssetLoader, IAssetLoader
    {
        public abstract bool running { get; }

        public abstract float progress { get; }
        public abstract void Unload();
    }
}
