/*
 * Loads encrypted content catalogs out of asset bundles and makes each one the active Addressables
 * resource locator. Each new locator replaces the one this manager registered before. A catalog is
 * loaded from a bundle location built from an asset hash and the build's version, then decrypted
 * and parsed from JSON. Any resource providers it names that are not yet registered are added.
 * TransformInternalId is installed as Addressables' internal id transform and prefixes bundle ids
 * with the streaming assets path for local content, or with the remote root otherwise. The local
 * catalog is kept so its internal ids can decide which bundles count as local.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.ResourceManagement.Util;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;

namespace AddressableUtils.Preset {
    public class AddressableAssetLocationManager {

        private const string LOCAL_CONTENT_CATALOG_LOCATION_NAME = "local_catalog";
        private const string REMOTE_CONTENT_CATALOG_LOCATION_NAME = "remote_catalog";
        private readonly BuildInfo buildInfo;
        private ContentCatalogData localCatalog = null;
        private IResourceLocator activeResourceLocator = null;

        /// <summary>
        /// Removing the previous locator before adding the new one keeps at most one locator from
        /// this manager registered, so loading a remote catalog replaces the local one for lookups.
        /// </summary>
        public IResourceLocator ActiveResourceLocator {
            get => activeResourceLocator; private set {
                if (activeResourceLocator != null)
                    Addressables.RemoveResourceLocator(activeResourceLocator);
                activeResourceLocator = value;
                Addressables.AddResourceLocator(activeResourceLocator);
            }
        }

        public AddressableAssetLocationManager(BuildInfo buildInfo) {
            this.buildInfo = buildInfo ?? throw new System.ArgumentNullException(nameof(buildInfo));
        }

        public async Task LoadLocalContentCatalogAsync() {
            var location = GetLocalContentCatalogLocation();
            // Only the local catalog is stored, because ContainsLocalCatalog checks bundle ids
            // against it; loading a remote catalog leaves this field unchanged.
            localCatalog = await LoadContentCatalogDataAsync(location, buildInfo.AssetHash);
        }

        public async Task LoadRemoteContentCatalogAsync(string assetHash) {
            var location = GetRemoteCatalogLocation(assetHash);
            await LoadContentCatalogDataAsync(location, assetHash);
        }

        private async Task<ContentCatalogData> LoadContentCatalogDataAsync(IResourceLocation location, string assetHash) {
            var catalog = await DownloadContentCatalogDataAsync(location, assetHash);
            //新規プロバイダー読み込み
            List<string> existProviderIds = Addressables.ResourceManager.ResourceProviders.Select(rp => rp.ProviderId).ToList();
            // Provider ids are compared with the list taken before the loop, and only unknown ids
            // get a new instance, so providers already in the ResourceManager are not added again.
            foreach (ObjectInitializationData providerData in catalog.ResourceProviderData) {
                if (!existProviderIds.Contains(providerData.Id)) {
                    IResourceProvider provider = providerData.CreateInstance<IResourceProvider>();
                    Addressables.ResourceManager.ResourceProviders.Add(provider);
                }
            }
            // Providers are registered before the locator goes live, so a load issued through the
            // new catalog can find its provider.
            ActiveResourceLocator = catalog.CreateLocator();
            return catalog;
        }

        private async Task<ContentCatalogData> DownloadContentCatalogDataAsync(IResourceLocation location, string assetHash) {
            var assetStorageHandle = Addressables.LoadAssetAsync<IAssetBundleResource>(location);
            try {
                await assetStorageHandle.Task;
                var assetStorage = assetStorageHandle.Result.GetAssetBundle();
                // The key is the UTF-8 bytes of the asset hash reversed: a hash "ab12" gives the
                // bytes of "21ba". The decrypted bytes are read as UTF-8 JSON into
                // ContentCatalogData.
                var catalog = JsonUtility.FromJson<ContentCatalogData>(
                    Encoding.UTF8.GetString(Cryptograph.Cryptograph.Decrypt(
                        assetStorage.LoadAsset<TextAsset>("catalog.bytes").bytes,
                        Encoding.UTF8.GetBytes(new string(assetHash.Reverse().ToArray())))
                    )
                );
                return catalog;
            } finally {
                // The bundle is released once the text has been parsed into a catalogue object,
                // because the catalogue no longer needs it, and also when loading or parsing fails.
                Addressables.Release(assetStorageHandle);
            }
        }

        private IResourceLocation GetLocalContentCatalogLocation() {
            // With asset hash "h1" and version "v2", the id is "/h1/v2.bundle" and the bundle name
            // is "h1_v2.bundle". TransformInternalId later prefixes the id with the streaming
            // assets path, because the primary key is local_catalog.
            string resolvedInternalId = Addressables.ResolveInternalId($"/{buildInfo.AssetHash}/{buildInfo.AssetVerson}.bundle");
            string providerIdFullName = typeof(AssetBundleProvider).FullName;
            Type dataType = typeof(IAssetBundleResource);
            IResourceLocation location = new ResourceLocationBase(LOCAL_CONTENT_CATALOG_LOCATION_NAME, resolvedInternalId, providerIdFullName, dataType) {
                Data = new AssetBundleRequestOptions {
                    BundleName = buildInfo.AssetHash + "_" + Path.GetFileName(resolvedInternalId),
                    Hash = buildInfo.AssetHash
                }
            };
            return location;
        }

        private IResourceLocation GetRemoteCatalogLocation(string assetHash) {
            // Uses the same layout as the local location, but the path and Hash use the given hash
            // while the bundle name begins with the build's own hash. The primary key
            // remote_catalog sends the id to the remote root unless the local catalog lists it.
            string resolvedInternalId = Addressables.ResolveInternalId($"/{assetHash}/{buildInfo.AssetVerson}.bundle");
            string providerIdFullName = typeof(AssetBundleProvider).FullName;
            Type dataType = typeof(IAssetBundleResource);
            IResourceLocation location = new ResourceLocationBase(REMOTE_CONTENT_CATALOG_LOCATION_NAME, resolvedInternalId, providerIdFullName, dataType) {
                Data = new AssetBundleRequestOptions {
                    BundleName = buildInfo.AssetHash + "_" + Path.GetFileName(resolvedInternalId),
                    Hash = assetHash
                }
            };
            return location;
        }

        public string TransformInternalId(IResourceLocation location) {
            // Ids not ending in .bundle pass through unchanged. The catalog locations built here
            // start with a slash, so the root is joined without adding a separator.
            if (!location.InternalId.EndsWith(".bundle"))
                return location.InternalId;
            string root = IsLocalContent(location) ? GetLocalRootUrl() : GetRemoteRootUrl();
            return root + location.InternalId;
        }

        private bool IsLocalContent(IResourceLocation location) {
            return IsLocalContentCatalogLocation(location) || ContainsLocalCatalog(location);
        }

        private bool IsLocalContentCatalogLocation(IResourceLocation location) {
            return location.PrimaryKey == LOCAL_CONTENT_CATALOG_LOCATION_NAME;
        }

        private bool ContainsLocalCatalog(IResourceLocation location) {
            // This stays false until the local catalog has loaded, because the null check yields
            // false rather than throwing.
            return localCatalog?.InternalIds.Contains(location.InternalId) == true;
        }

        private string GetLocalRootUrl() {
            return Application.streamingAssetsPath;
        }

        private string GetRemoteRootUrl() {
            return buildInfo.RemoteUrl;
        }
    }
}
