/*
 * Creates wrappers for typed and untyped handles and stamps each one with the next value of a
 * single counter. The Ids of one factory therefore run 1, 2, 3 across both kinds.
 */
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.AddressableAssets;

namespace AddressableUtils {
    public class AddressableAssetHandleFactory: IAddressableAssetHandleFactory {
        private int counter;
        public IAddressableAssetHandle CreateHandle(AsyncOperationHandle internalHandle) {
            return new AddressableAssetHandle(GetNextId(), internalHandle);
        }

        public IAddressableAssetHandle<TObject> CreateHandle<TObject>(AsyncOperationHandle<TObject> internalHandle) {
            return new AddressableAssetHandle<TObject>(GetNextId(), internalHandle);
        }

        private int GetNextId() {
            return ++counter;
        }
    }
}
