/*
 * Turns raw Addressables operation handles into this library's typeless or typed handle
 * interfaces.
 */
using UnityEngine.ResourceManagement.AsyncOperations;

namespace AddressableUtils
{
    public interface IAddressableAssetHandleFactory
    {
        IAddressableAssetHandle CreateHandle(AsyncOperationHandle internalHandle);
        IAddressableAssetHandle<TObject> CreateHandle<TObject>(AsyncOperationHandle<TObject> internalHandle);
    }
}
