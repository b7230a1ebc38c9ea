// Stand-in for Unity's Addressables: only the members this library calls. The catalogue is the
// stand-in's own plain JSON. It is not Unity; see README.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.ResourceManagement.Util;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly List<IResourceLocator> locators = new List<IResourceLocator>();

        public static ResourceManager ResourceManager { get; } = new ResourceManager();
        public static Func<IResourceLocation, string> InternalIdTransformFunc { get; set; }

        public static AsyncOperationHandle InitializeAsync() => new AsyncOperationHandle(Operation.Run<object>(Task.FromResult(new object()), "Initialize"));

        /// <summary>
        /// Returns the id as it is: the stand-in has no runtime properties to expand.
        /// </summary>
        public static string ResolveInternalId(string id) => id;

        public static void AddResourceLocator(IResourceLocator locator) => locators.Add(locator);
        public static void RemoveResourceLocator(IResourceLocator locator) => locators.Remove(locator);

        /// <summary>
        /// Asks the added locators in turn and loads the first location found.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            foreach (var locator in locators)
            {
                if (locator.Locate(key, typeof(T), out var locations)) return LoadAssetAsync<T>(locations[0]);
            }
            return new AsyncOperationHandle<T>(Operation.Run<T>(Task.FromException<object>(new KeyNotFoundException("No location for key " + key)), key));
        }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(IResourceLocation location)
            => new AsyncOperationHandle<T>(Operation.Run<T>(ResourceManager.Provide(location), location.PrimaryKey));

        /// <summary>
        /// At the last release the operation turns invalid and Destroyed fires.
        /// </summary>
        public static void Release(AsyncOperationHandle handle) => handle.operation.Release();
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }

    /// <summary>
    /// The providers to register, the ids of its bundles and assets, and entries that map a key to
    /// an asset name, its provider and its bundle.
    /// </summary>
    [Serializable]
    public class ContentCatalogData
    {
        public List<ObjectInitializationData> ResourceProviderData;
        public List<string> InternalIds;
        public List<Entry> Entries;

        [Serializable]
        public class Entry
        {
            public string Key;
            public string Asset;
            public string Provider;
            public string Bundle;
        }

        public IResourceLocator CreateLocator() => new Locator(Entries.ToDictionary(entry => entry.Key, entry => (IResourceLocation)new ResourceLocationBase(
            entry.Key, entry.Asset, entry.Provider, typeof(Object),
            new ResourceLocationBase(entry.Bundle, entry.Bundle, typeof(AssetBundleProvider).FullName, typeof(IAssetBundleResource)))));

        class Locator : IResourceLocator
        {
            readonly Dictionary<string, IResourceLocation> locations;
            public Locator(Dictionary<string, IResourceLocation> locations) => this.locations = locations;

            public bool Locate(object key, Type type, out IList<IResourceLocation> found)
            {
                found = key is string name && locations.TryGetValue(name, out var location) ? new[] { location } : null;
                return found != null;
            }
        }
    }
}
