/*
 * A static entry point that initializes Addressables once, installs the location manager's id
 * transform and loads the build's local catalog. Callers can then swap in a remote catalog by
 * asset hash. Asset loads and releases are passed to one lazily created
 * AddressableAssetResourceManager. BuildInfo comes from a Resources asset named BuildInfo; if none
 * is found, the location manager constructor throws ArgumentNullException.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.ResourceManagement.Util;

namespace AddressableUtils.Preset {
    public static class AddressableManager {

        public static bool Initialized { get; private set; }
        private static BuildInfo buildInfo;

        public static BuildInfo BuildInfo {
            get => buildInfo ?? (buildInfo = Resources.Load<BuildInfo>("BuildInfo"));
        }

        public static async Task InitializeAsync(Action onInitialized) {
            await InitializeAsync();
            onInitialized?.Invoke();
        }

        public static async Task InitializeAsync() {
            // The first call's task is cached, so concurrent and later callers await the same run.
            // If that run fails, every later await rethrows the same failure rather than retrying.
            initializeTask = initializeTask ?? InitializeAsyncInternal();
            await initializeTask;
        }

        private static AddressableAssetLocationManager locationManager;
        private static AddressableAssetLocationManager GetLocationManager() {
            if (locationManager == null)
                locationManager = new AddressableAssetLocationManager(BuildInfo);
            return locationManager;
        }

        private static Task initializeTask;
        private static async Task InitializeAsyncInternal() {
            if (Initialized) return;
            Debug.Log("[AddressableManager]InitializeAsync Run");
            await Addressables.InitializeAsync().Task;
            Addressables.ResourceManager.ResourceProviders.Add(new AssetBundleProvider());
            // The transform must be in place before the local catalog loads, because the catalog's
            // own bundle id is a relative path that only points to a file once the streaming
            // assets root is prepended.
            Addressables.InternalIdTransformFunc = GetLocationManager().TransformInternalId;
            await GetLocationManager().LoadLocalContentCatalogAsync();
            // Set only after the local catalog has loaded, so Initialized stays false if any
            // earlier step throws.
            Initialized = true;
            Debug.Log("[AddressableManager]InitializeAsync Finish");
        }

        /// <summary>
        /// Fire-and-forget form: the caller cannot await it or catch its exceptions, which
        /// UpdateRemoteCatalogAsync allows.
        /// </summary>
        public static async void UpdateRemoteCatalog(string assetHash) {
            await UpdateRemoteCatalogAsync(assetHash);
        }

        public static async Task UpdateRemoteCatalogAsync(string assetHash) {
            // Initialization comes first, so the transform and the local catalog exist before the
            // remote locator replaces the local one.
            await InitializeAsync();
            Debug.Log("[AddressableManager]UpdateRemoteCatalogAsync Run");
            await GetLocationManager().LoadRemoteContentCatalogAsync(assetHash);
            Debug.Log("[AddressableManager]UpdateRemoteCatalogAsync Finish");
        }

        private static AddressableAssetResourceManager resourceManager;
        private static AddressableAssetResourceManager GetResourceManager() {
            if (resourceManager == null)
                resourceManager = new AddressableAssetResourceManager(new AddressableAssetHandleFactory());
            return resourceManager;
        }

        public static IAddressableAssetHandle<TObject> LoadAssetAsync<TObject>(object key) {
            return GetResourceManager().LoadAssetAsync<TObject>(key);
        }

        public static IAddressableAssetHandle<TObject> LoadAssetAsync<TObject>(IResourceLocation location) {
            return GetResourceManager().LoadAssetAsync<TObject>(location);
        }

        public static void Release(IAddressableAssetHandle handle) {
            GetResourceManager().Release(handle);
        }

        public static void Release<TObject>(IAddressableAssetHandle<TObject> handle) {
            GetResourceManager().Release(handle);
        }

        public static void ReleaseAll() {
            GetResourceManager().ReleaseAll();
        }
    }
}
