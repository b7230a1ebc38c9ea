// Stand-in for Unity's Addressables ResourceManagement: only the members this library calls. Loads
// finish when their provider's task does, which for the providers here is before the call returns.
// It is not Unity; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace UnityEngine.ResourceManagement
{
    public class ResourceManager
    {
        public IList<IResourceProvider> ResourceProviders { get; } = new List<IResourceProvider>();

        /// <summary>
        /// Loads the location's first dependency, then hands both to the provider whose id it names.
        /// </summary>
        internal async Task<object> Provide(IResourceLocation location)
        {
            // Only the first dependency is loaded and passed on in this stub; Unity's
            // ResourceManager loads every dependency of a location before it calls the provider.
            var dependency = location.Dependencies.Count > 0 ? await Provide(location.Dependencies[0]) : null;
            var provider = ResourceProviders.FirstOrDefault(p => p.ProviderId == location.ProviderId)
                ?? throw new InvalidOperationException("No provider registered for " + location.ProviderId);
            return await provider.Provide(location, dependency);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    /// <summary>
    /// The one operation that all copies of its handles share.
    /// </summary>
    internal class Operation
    {
        public object Result;
        public AsyncOperationStatus Status;
        public Exception Exception;
        public int References = 1;
        public readonly TaskCompletionSource<object> Source = new TaskCompletionSource<object>();
        public readonly List<(Delegate Key, Action Run)> Completed = new List<(Delegate, Action)>();
        public readonly List<(Delegate Key, Action Run)> Destroyed = new List<(Delegate, Action)>();

        public static Operation Run<T>(Task<object> task, object key)
        {
            var operation = new Operation();
            void Finish(Task<object> done)
            {
                var result = done.IsCompletedSuccessfully ? done.Result : null;
                var failed = result is T ? null : done.Exception?.InnerException ?? new InvalidCastException($"{key} did not load as {typeof(T).Name}");
                operation.Finish(failed == null ? result : null, failed);
            }

            if (task.IsCompleted) Finish(task);
            else task.ContinueWith(Finish, TaskContinuationOptions.ExecuteSynchronously);
            return operation;
        }

        void Finish(object result, Exception exception)
        {
            Result = result;
            Exception = exception;
            Status = exception == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            Source.SetResult(result);
            foreach (var handler in Completed.ToArray()) handler.Run();
            Completed.Clear();
        }

        public void Add(List<(Delegate, Action)> handlers, Delegate key, Action run)
        {
            if (handlers == Completed && Status != AsyncOperationStatus.None) run();
            else handlers.Add((key, run));
        }

        public static void Remove(List<(Delegate Key, Action Run)> handlers, Delegate key)
        {
            var index = handlers.FindIndex(handler => handler.Key == key);
            if (index >= 0) handlers.RemoveAt(index);
        }

        public void Release()
        {
            if (References > 0 && --References == 0)
            {
                foreach (var handler in Destroyed.ToArray()) handler.Run();
            }
        }
    }

    public struct AsyncOperationHandle : IEnumerator
    {
        internal readonly Operation operation;

        internal AsyncOperationHandle(Operation operation)
        {
            this.operation = operation;
        }

        public object Result => operation.Result;
        public bool IsDone => operation.Status != AsyncOperationStatus.None;
        public AsyncOperationStatus Status => operation.Status;
        /// <summary>
        /// Only 0 or 1 in this stub; Unity reports in-between progress while an operation is still
        /// running.
        /// </summary>
        public float PercentComplete => IsDone ? 1 : 0;
        public Exception OperationException => operation.Exception;
        public Task<object> Task => operation.Source.Task;

        public event Action<AsyncOperationHandle> Completed
        {
            add { var handle = this; operation.Add(operation.Completed, value, () => value(handle)); }
            remove => Operation.Remove(operation.Completed, value);
        }

        public event Action<AsyncOperationHandle> Destroyed
        {
            add { var handle = this; operation.Add(operation.Destroyed, value, () => value(handle)); }
            remove => Operation.Remove(operation.Destroyed, value);
        }

        public bool IsValid() => operation != null && operation.References > 0;

        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(operation);

        object IEnumerator.Current => Result;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        readonly AsyncOperationHandle typeless;

        internal AsyncOperationHandle(Operation operation)
        {
            typeless = new AsyncOperationHandle(operation);
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => handle.typeless;

        public TObject Result => typeless.Result is TObject result ? result : default;
        public bool IsDone => typeless.IsDone;
        public AsyncOperationStatus Status => typeless.Status;
        public float PercentComplete => typeless.PercentComplete;
        public Exception OperationException => typeless.OperationException;
        public Task<TObject> Task => Cast(typeless.Task);

        static async Task<TObject> Cast(Task<object> task) => await task is TObject result ? result : default;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { var handle = this; typeless.operation.Add(typeless.operation.Completed, value, () => value(handle)); }
            remove => Operation.Remove(typeless.operation.Completed, value);
        }

        public event Action<AsyncOperationHandle> CompletedTypeless
        {
            add => typeless.Completed += value;
            remove => typeless.Completed -= value;
        }

        public event Action<AsyncOperationHandle> Destroyed
        {
            add => typeless.Destroyed += value;
            remove => typeless.Destroyed -= value;
        }

        public bool IsValid() => typeless.IsValid();

        object IEnumerator.Current => Result;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
        string ProviderId { get; }
        IList<IResourceLocation> Dependencies { get; }
    }

    public class ResourceLocationBase : IResourceLocation
    {
        /// <summary>
        /// The type argument t is ignored in this stub, unlike Unity, whose ResourceLocationBase
        /// keeps it as the location's ResourceType.
        /// </summary>
        public ResourceLocationBase(string name, string id, string providerId, Type t, params IResourceLocation[] dependencies)
        {
            PrimaryKey = name;
            InternalId = id;
            ProviderId = providerId;
            Dependencies = dependencies;
        }

        public string InternalId { get; }
        public string PrimaryKey { get; }
        public string ProviderId { get; }
        public IList<IResourceLocation> Dependencies { get; }
        public object Data { get; set; }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public interface IResourceProvider
    {
        string ProviderId { get; }
        Task<object> Provide(IResourceLocation location, object dependency);
    }

    public interface IAssetBundleResource
    {
        AssetBundle GetAssetBundle();
    }

    public class AssetBundleRequestOptions
    {
        public string BundleName { get; set; }
        public string Hash { get; set; }
    }

    /// <summary>
    /// Opens the bundle file at InternalIdTransformFunc(location) when that is set, else at its
    /// InternalId.
    /// </summary>
    public class AssetBundleProvider : IResourceProvider
    {
        public string ProviderId => GetType().FullName;

        public Task<object> Provide(IResourceLocation location, object dependency)
        {
            // The bundle file is read in full before Provide returns, so the returned task is
            // already complete; Unity's AssetBundleProvider loads the bundle asynchronously.
            var bundle = new AssetBundle(Addressables.InternalIdTransformFunc?.Invoke(location) ?? location.InternalId);
            return Task.FromResult<object>(new Resource(bundle));
        }

        class Resource : IAssetBundleResource
        {
            readonly AssetBundle bundle;
            public Resource(AssetBundle bundle) => this.bundle = bundle;
            public AssetBundle GetAssetBundle() => bundle;
        }
    }

    /// <summary>
    /// Loads the asset named by the location's InternalId from the bundle it depends on.
    /// </summary>
    public class BundledAssetProvider : IResourceProvider
    {
        public string ProviderId => GetType().FullName;

        public Task<object> Provide(IResourceLocation location, object dependency)
            => Task.FromResult<object>(((IAssetBundleResource)dependency).GetAssetBundle().LoadAsset<Object>(location.InternalId));
    }
}

namespace UnityEngine.ResourceManagement.Util
{
    [Serializable]
    public class ObjectInitializationData
    {
        public string Id;
        public string ObjectType;

        public T CreateInstance<T>() => (T)Activator.CreateInstance(System.Type.GetType(ObjectType, true));
    }
}
