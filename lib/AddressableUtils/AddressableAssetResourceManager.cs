/*
 * Loads Addressables assets and keeps each handle it creates in a dictionary keyed by handle Id,
 * so handles can be released one at a time or all together. Both LoadAssetAsync overloads start
 * the load through Addressables, wrap the raw operation with the injected factory, and register
 * the typeless view. Release acts only on handles still in the dictionary. ReleaseAll releases
 * every tracked handle and then empties the dictionary.
 */
using System.Collections.Generic;
using UnityEngine;
namespace AddressableUtils
{

    public class AddressableAssetResourceManager
    {
        protected readonly IAddressableAssetHandleFactory handleFactory;
        protected readonly Dictionary<int, IAddressableAssetHandle> handles = new();
        public AddressableAssetResourceManager(IAddressableAssetHandleFactory handleFactory)
        {
            this.handleFactory = handleFactory ?? throw new System.ArgumentNullException(nameof(handleFactory));
        }

        public IAddressableAssetHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            return TrackHandle(UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<TObject>(key));
        }

        public IAddressableAssetHandle<TObject> LoadAssetAsync<TObject>(UnityEngine.ResourceManagement.ResourceLocations.IResourceLocation location)
        {
            return TrackHandle(UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<TObject>(location));
        }

        IAddressableAssetHandle<TObject> TrackHandle<TObject>(UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<TObject> internalHandle)
        {
            var handle = handleFactory.CreateHandle(internalHandle);
            // Dictionary.Add throws on a duplicate key, so Ids from the factory must be unique
            // among the handles tracked here.
            handles.Add(handle.Id, handle.ToTypeless());
            return handle;
        }

        public void Release(IAddressableAssetHandle handle)
        {
            if (handle == null) return;
            if (handles.ContainsKey(handle.Id))
            {
                // The entry is removed before release, so releasing the same handle again takes
                // the warning branch instead of releasing twice.
                handles.Remove(handle.Id);
                handle.Release();
            }
            else
            {
                Debug.LogWarning("Release unregistered handle. " + handle.Id);
            }
        }
        public void Release<TObject>(IAddressableAssetHandle<TObject> handle)
        {
            if (handle == null) return;
            // This converts to the typeless view so that lookup by Id and release share one path.
            Release(handle.ToTypeless());
        }

        public void ReleaseAll()
        {
            foreach (var item in handles)
            {
                item.Value.Release();
            }
            // Clear runs after the loop because changing a Dictionary while enumerating it throws.
            handles.Clear();
        }
    }
}
