/*
 * Defines the handle contract for one Addressables load, in a typeless and a typed form. Each form
 * exposes Id, status, progress, error and lifecycle events. Each is also an IEnumerator, so it can
 * be yielded in a coroutine. CastOf and ToTypeless convert between the two forms.
 */
using System;
using System.Collections;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace AddressableUtils
{
    public interface IAddressableAssetHandle : IEnumerator
    {
        /// <summary>
        /// The resource manager uses Id as its dictionary key.
        /// </summary>
        int Id { get; }
        object Asset { get; }
        bool IsDone { get; }
        AsyncOperationStatus Status { get; }
        float PercentComplete { get; }
        Exception OperationException { get; }

        event Action<IAddressableAssetHandle> Completed;
        event Action<IAddressableAssetHandle> Destroyed;

        bool IsValid();

        IAddressableAssetHandle<TObject> CastOf<TObject>();

        void Release();
    }

    public interface IAddressableAssetHandle<TObject> : IEnumerator
    {
        int Id { get; }
        TObject Asset { get; }
        bool IsDone { get; }
        AsyncOperationStatus Status { get; }
        float PercentComplete { get; }
        Exception OperationException { get; }
        /// <summary>
        /// This raises the typeless view, so subscribers that do not know TObject can still observe
        /// completion.
        /// </summary>
        event Action<IAddressableAssetHandle> CompletedTypeless;
        event Action<IAddressableAssetHandle<TObject>> Completed;
        event Action<IAddressableAssetHandle<TObject>> Destroyed;

        bool IsValid();
        IAddressableAssetHandle ToTypeless();

        void Release();
    }
}
