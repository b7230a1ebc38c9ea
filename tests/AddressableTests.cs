/*
 * Exercises the addressable layer on top of the stub ResourceManagement, where a load normally
 * finishes before its call returns. It covers handle ids and events, reference-counted release,
 * the tracking resource manager, starting on and switching catalogues, and the primitive asset
 * loader. xUnit builds a new instance for each test, so the constructor reads Shared.Entries and
 * then initializes AddressableManager before every test. Tests that need a load to stay pending
 * put PendingProvider and PendingLocator on the global Addressables state and take them off once
 * the load is done. The "content" collection keeps these tests from running in parallel with
 * ResourceLoaderTests, which shares that state and Console.Out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AddressableUtils;
using AddressableUtils.Preset;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using Xunit;

[Collection("content")]
public class AddressableTests
{
    /// <summary>
    /// Collects every exception passed to an onFailed callback; each test expects it to be empty or
    /// to hold exactly one failure.
    /// </summary>
    readonly List<Exception> failures = new List<Exception>();

    public AddressableTests()
    {
        _ = Shared.Entries;
        AddressableManager.InitializeAsync().Wait();
    }

    /// <summary>
    /// Built by hand so the by-location overloads can be tested: greeting.txt is loaded by
    /// BundledAssetProvider from the bundle that AssetBundleProvider opens at Content.Bundle. The
    /// provider ids are the full type names, which are what the stub providers return as
    /// ProviderId, so ResourceManager.Provide finds both.
    /// </summary>
    static IResourceLocation GreetingLocation() => new ResourceLocationBase("texts/greeting", "greeting.txt", typeof(BundledAssetProvider).FullName, typeof(TextAsset),
        new ResourceLocationBase(Content.Bundle, Content.Bundle, typeof(AssetBundleProvider).FullName, typeof(IAssetBundleResource)));

    /// <summary>
    /// Swaps Console.Out for a StringWriter so that warnings printed through the stub Debug and
    /// Logger can be matched as text; the finally block restores the real output even when the
    /// action throws.
    /// </summary>
    static string Warnings(Action action)
    {
        var output = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(output);
        }
        return writer.ToString();
    }

    [Fact]
    public async Task HandlesWrapAnOperationUnderAnId()
    {
        var factory = new AddressableAssetHandleFactory();
        var handle = factory.CreateHandle(Addressables.LoadAssetAsync<TextAsset>("texts/greeting"));
        // A fresh factory numbers its first handle 1; the load has already finished because the
        // stub bundle providers complete before they return.
        Assert.Equal(1, handle.Id);
        Assert.True(handle.IsDone);
        Assert.Equal(AsyncOperationStatus.Succeeded, handle.Status);
        Assert.Equal(1, handle.PercentComplete);
        Assert.Null(handle.OperationException);
        Assert.Equal("Bundle text", handle.Asset.text);
        // MoveNext returns false once the operation is done, so a coroutine waiting on the handle
        // stops at once.
        Assert.False(((IEnumerator)handle).MoveNext());
        Assert.Same(handle, await handle);

        IAddressableAssetHandle typeless = null;
        // Operation.Add runs a Completed handler immediately when the status is no longer None, so
        // typeless is set before the next line uses it.
        handle.CompletedTypeless += h => typeless = h;
        var typed = typeless.CastOf<TextAsset>();
        Assert.Equal(1, typed.Id);
        Assert.Same(handle.Asset, typed.Asset);
        Assert.Same(typeless, await typeless);
        var completed = 0;
        typeless.Completed += _ => completed++;
        handle.Completed += _ => completed++;
        // Both handlers are added after completion, so each runs once at the moment it is added,
        // giving 2.
        Assert.Equal(2, completed);

        var destroyed = new List<int>();
        Action<IAddressableAssetHandle<TextAsset>> removed = h => destroyed.Add(-1);
        handle.Destroyed += h => destroyed.Add(h.Id);
        handle.Destroyed += removed;
        // Operation.Remove matches by delegate key, so only the handler stored in removed is
        // detached and the -1 entry never appears.
        handle.Destroyed -= removed;
        typeless.Destroyed += h => destroyed.Add(h.Id);
        typed.Release();
        handle.Release();
        // The test expects the two remaining Destroyed handlers to run once each over both
        // releases, which gives [1, 1]. In the stub, Operation.Release runs Destroyed only when
        // the count reaches zero and ignores any release after that.
        Assert.Equal(new[] { 1, 1 }, destroyed);
        Assert.False(handle.IsValid() || typeless.IsValid());
        // The cast goes through the implicit conversion to the typeless overload of CreateHandle.
        // Id 2 shows that the same factory keeps counting after its first handle has been
        // released.
        Assert.Equal(2, factory.CreateHandle((AsyncOperationHandle)Addressables.LoadAssetAsync<TextAsset>("texts/greeting")).Id);
    }

    /// <summary>
    /// Provide hands back a task that stays pending until the test calls Source.SetResult, so
    /// Operation.Run takes its continuation path instead of finishing at once.
    /// </summary>
    class PendingProvider : IResourceProvider
    {
        public readonly TaskCompletionSource<object> Source = new TaskCompletionSource<object>();
        public string ProviderId => "pending";
        public Task<object> Provide(IResourceLocation location, object dependency) => Source.Task;
    }

    [Fact]
    public void RemovedCompletedHandlerDoesNotRun()
    {
        var provider = new PendingProvider();
        Addressables.ResourceManager.ResourceProviders.Add(provider);
        // The location's provider id "pending" matches PendingProvider, and it has no
        // dependencies, so nothing else is loaded first.
        var handle = new AddressableAssetHandleFactory().CreateHandle(Addressables.LoadAssetAsync<TextAsset>(new ResourceLocationBase("pending", "pending", "pending", typeof(TextAsset))));
        // MoveNext returning true shows that the operation has not finished yet.
        Assert.True(((IEnumerator)handle).MoveNext());
        var calls = new List<string>();
        Action<IAddressableAssetHandle<TextAsset>> removed = _ => calls.Add("removed");
        handle.Completed += _ => calls.Add("kept");
        handle.Completed += removed;
        handle.Completed -= removed;

        provider.Source.SetResult(new TextAsset(new byte[0]));
        // Taken off the shared provider list after completion so that later tests never resolve
        // against it.
        Addressables.ResourceManager.ResourceProviders.Remove(provider);
        Assert.Equal(new[] { "kept" }, calls);
        Assert.True(handle.IsDone);
    }

    class PendingLocator : IResourceLocator
    {
        /// <summary>
        /// Always fills locations but reports success only for the exact key "texts/pending". The
        /// comparison is case-sensitive, so "Texts/Pending" reaches this location only if the key
        /// arrives in lower case.
        /// </summary>
        public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
        {
            locations = new[] { new ResourceLocationBase("texts/pending", "pending", "pending", typeof(TextAsset)) };
            return "texts/pending".Equals(key);
        }
    }

    [Fact]
    public void EachLoadWhileLoadingCallsBackOnce()
    {
        var provider = new PendingProvider();
        var locator = new PendingLocator();
        Addressables.ResourceManager.ResourceProviders.Add(provider);
        Addressables.AddResourceLocator(locator);
        var loader = PrimitiveAssetLoader<TextAsset>.Instantiate("Texts/Pending");
        var calls = new List<string>();
        loader.Load(_ => calls.Add("first"), failures.Add);
        loader.Load(_ => calls.Add("second"), failures.Add);
        // Both loads are made while the provider is still pending: the loader stays running and
        // neither callback has run yet.
        Assert.True(loader.running);
        Assert.Empty(calls);

        provider.Source.SetResult(new TextAsset(new byte[0]));
        Addressables.RemoveResourceLocator(locator);
        Addressables.ResourceManager.ResourceProviders.Remove(provider);
        // Completing the single pending operation is expected to call back each waiting Load once,
        // in the order the loads were made.
        Assert.Equal(new[] { "first", "second" }, calls);
        Assert.Empty(failures);
        loader.Unload();
    }

    [Fact]
    public void ResourceManagerReleasesOnlyWhatItTracks()
    {
        // The manager is expected to release only handles created by its own factory, numbered 1,
        // 2, 3 in the order they are loaded.
        var manager = new AddressableAssetResourceManager(new AddressableAssetHandleFactory());
        var first = manager.LoadAssetAsync<TextAsset>("texts/greeting");
        var second = manager.LoadAssetAsync<TextAsset>(GreetingLocation());
        var destroyed = 0;
        first.Destroyed += _ => destroyed++;
        manager.Release(first);
        Assert.False(first.IsValid());
        // Releasing again only warns and names the handle's id; destroyed stays at 1, so the
        // operation is not released a second time.
        Assert.Contains("Release unregistered handle. 1", Warnings(() => manager.Release(first)));
        Assert.Equal(1, destroyed);

        var untracked = new AddressableAssetHandleFactory().CreateHandle(Addressables.LoadAssetAsync<TextAsset>("texts/greeting"));
        // A handle from another factory gets a warning and stays valid, as does the manager's own
        // second handle.
        Assert.Contains("Release unregistered handle.", Warnings(() => manager.Release(untracked)));
        Assert.True(untracked.IsValid() && second.IsValid());
        // Releasing null is expected to pass without throwing.
        manager.Release<TextAsset>(null);

        var third = manager.LoadAssetAsync<TextAsset>("texts/greeting");
        manager.ReleaseAll();
        Assert.False(second.IsValid() || third.IsValid());
        Assert.Contains("Release unregistered handle. 3", Warnings(() => manager.Release(third)));
    }

    [Fact]
    public async Task StartsOnTheEncryptedLocalCatalogue()
    {
        var initialized = false;
        // The constructor has already initialized the manager, and the callback is expected to run
        // on this second call as well.
        await AddressableManager.InitializeAsync(() => initialized = true);
        Assert.True(initialized && AddressableManager.Initialized);
        var buildInfo = AddressableManager.BuildInfo;
        Assert.Equal((Content.Version, "example", Content.Hash), (buildInfo.AssetVerson, buildInfo.Environment, buildInfo.AssetHash));
        // Built by string concatenation rather than Path.Combine, so the expected value ends in
        // "/Assets" with a forward slash on every platform.
        Assert.Equal(Application.persistentDataPath + "/Assets", buildInfo.RemoteUrl);
        Assert.Equal("Bundle text", (await Addressables.LoadAssetAsync<TextAsset>("texts/greeting").Task).text);
    }

    [Fact]
    public async Task SwitchesToADownloadedCatalogue()
    {
        // The bundle path sits under a folder named by the catalogue hash and is taken relative to
        // the download folder.
        const string hash = "9d8e7f60", bundle = "/" + hash + "/news.bundle";
        var downloaded = AddressableManager.BuildInfo.RemoteUrl;
        Content.WriteBundle(downloaded, bundle, ("news.txt", Encoding.UTF8.GetBytes("News text")));
        // The new catalogue lists every shared entry plus texts/news, so the old address still has
        // to resolve after the switch.
        Content.WriteCatalog(downloaded, hash, Shared.Entries.Append(Content.Entry("texts/news", bundle, "news.txt")).ToArray());

        await AddressableManager.UpdateRemoteCatalogAsync(hash);
        // The synchronous update with the same hash is expected to be harmless after the
        // asynchronous one.
        AddressableManager.UpdateRemoteCatalog(hash);
        Assert.Equal("News text", AddressableManager.LoadAssetAsync<TextAsset>("texts/news").Asset.text);
        Assert.Equal("Bundle text", AddressableManager.LoadAssetAsync<TextAsset>("texts/greeting").Asset.text);
        // The greeting bundle is expected not to be copied into the download folder, and the news
        // bundle not into streaming assets.
        Assert.False(File.Exists(downloaded + Content.Bundle));
        Assert.False(File.Exists(Application.streamingAssetsPath + bundle));
    }

    [Fact]
    public void ManagerLoadsAndReleases()
    {
        var byKey = AddressableManager.LoadAssetAsync<TextAsset>("texts/greeting");
        var byLocation = AddressableManager.LoadAssetAsync<TextAsset>(GreetingLocation());
        Assert.Equal("Bundle text", byKey.Asset.text);
        Assert.Equal("Bundle text", byLocation.Asset.text);
        AddressableManager.Release(byKey);
        // Release also accepts the typeless form of a handle.
        AddressableManager.Release(byLocation.ToTypeless());
        Assert.False(byKey.IsValid() || byLocation.IsValid());

        var other = AddressableManager.LoadAssetAsync<TextAsset>("texts/greeting");
        AddressableManager.ReleaseAll();
        Assert.False(other.IsValid());
    }

    [Fact]
    public void LoadsAnAssetByAddress()
    {
        var loader = PrimitiveAssetLoader<TextAsset>.Instantiate("Texts/Greeting");
        var loaded = 0;
        loader.Load(_ => loaded++, failures.Add);
        // "Texts/Greeting" is expected to load the same entry as "texts/greeting".
        Assert.Equal("Bundle text", loader.asset.text);
        Assert.False(loader.running);
        Assert.Equal(1, loader.progress);
        loader.Load(_ => loaded++, failures.Add);
        // A second Load on a loaded asset calls back again at once, giving 2.
        Assert.Equal(2, loaded);

        loader.Unload();
        // Each Load must be matched by an Unload: after one of the two unloads the asset is still
        // held, and the second one clears it and sets progress back to 0.
        Assert.Equal("Bundle text", loader.asset.text);
        loader.Unload();
        Assert.Null(loader.asset);
        Assert.Equal(0, loader.progress);

        var provider = new PendingProvider();
        var locator = new PendingLocator();
        var prefab = new GameObject();
        var marker = prefab.AddComponent<Marker>();
        // The source is completed before the provider is registered, so this load finishes inside
        // the Load call.
        provider.Source.SetResult(prefab);
        Addressables.ResourceManager.ResourceProviders.Add(provider);
        Addressables.AddResourceLocator(locator);
        var componentLoader = PrimitiveAssetLoader<Marker>.Instantiate("texts/pending");
        componentLoader.Load(_ => { }, failures.Add);
        Addressables.RemoveResourceLocator(locator);
        Addressables.ResourceManager.ResourceProviders.Remove(provider);
        // Asking for a component type is expected to give the Marker component found on the loaded
        // GameObject.
        Assert.Same(marker, componentLoader.asset);
        Assert.Empty(failures);
    }

    class Marker : Component
    {
    }

    [Fact]
    public void MissingAddressCallsOnFailedOrOnlyLogs()
    {
        // Passing no second argument makes a missing address reach onFailed, with the key in the
        // message.
        PrimitiveAssetLoader<TextAsset>.Instantiate("texts/none").Load(_ => throw new Exception("loaded"), failures.Add);
        Assert.Contains("No location for key texts/none", Assert.Single(failures).Message);

        var logger = new RecordingLogger();
        AsyncOperationLoaderDebug.Logger = logger;
        // With false the failure is expected only to be logged, so failures still holds the single
        // entry from the first load.
        PrimitiveAssetLoader<TextAsset>.Instantiate("texts/none", false).Load(_ => throw new Exception("loaded"), failures.Add);
        // Cleared right away so that later tests log through the default logger again.
        AsyncOperationLoaderDebug.Logger = null;
        Assert.Single(failures);
        Assert.Equal("Log AsyncOperationLoader: Failed to load resource. Cannot find path. path: texts/none", Assert.Single(logger.Lines));
    }
}
