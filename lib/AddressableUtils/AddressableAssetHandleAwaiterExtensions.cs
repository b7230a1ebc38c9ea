/*
 * Lets code await an Addressables handle through GetAwaiter extension methods for both the
 * typeless and the typed handle. Each awaiter reports completion only when the handle is valid and
 * done. Otherwise it registers the await continuation on the handle's Completed event. The await
 * expression yields the handle itself, not the loaded asset.
 */
using System.Runtime.CompilerServices;

namespace AddressableUtils
{
    public static class AddressableAssetHandleAwaiterExtensions
    {
        public static AddressableAssetHandleAwaiter GetAwaiter(this IAddressableAssetHandle handle)
        {
            return new AddressableAssetHandleAwaiter(handle);
        }
        public static AddressableAssetHandleAwaiter<TObject> GetAwaiter<TObject>(this IAddressableAssetHandle<TObject> handle)
        {
            return new AddressableAssetHandleAwaiter<TObject>(handle);
        }
    }
    public class AddressableAssetHandleAwaiter : INotifyCompletion
    {
        private readonly IAddressableAssetHandle handle;

        /// <summary>
        /// An invalid handle counts as not completed, so awaiting it goes through OnCompleted
        /// instead of finishing at once.
        /// </summary>
        public bool IsCompleted => handle.IsValid() && handle.IsDone;

        public void OnCompleted(System.Action continuation)
        {
            // The handle passed to the event is ignored; the continuation resumes the awaiting
            // method, which then calls GetResult.
            handle.Completed += _ => continuation();
        }

        /// <summary>
        /// The caller reads Asset, Status or OperationException from the returned handle after the
        /// await.
        /// </summary>
        public IAddressableAssetHandle GetResult() => handle;

        public AddressableAssetHandleAwaiter(IAddressableAssetHandle handle)
        {
            this.handle = handle ?? throw new System.ArgumentNullException(nameof(handle));
        }
    }
    public class AddressableAssetHandleAwaiter<TObject> : INotifyCompletion
    {
        private readonly IAddressableAssetHandle<TObject> handle;

        public bool IsCompleted => handle.IsValid() && handle.IsDone;

        public void OnCompleted(System.Action continuation)
        {
            handle.Completed += _ => continuation();
        }

        public IAddressableAssetHandle<TObject> GetResult() => handle;

        public AddressableAssetHandleAwaiter(IAddressableAssetHandle<TObject> handle)
        {
            this.handle = handle ?? throw new System.ArgumentNullException(nameof(handle));
        }
    }
}
