/*
 * Drives MasterAssetLoader over the tables that Shared writes. The tests cover one table, a
 * repeated Load, unload, a localized table, and failures for a missing or unreadable table. They
 * also cover grouped loads through MasterAssetLoaderUtility coroutines and a disposable wrapper
 * that must unload only once. Coroutines are stepped synchronously with Last instead of a player
 * loop. Every failure callback appends to failures, so a passing test ends with it empty.
 */
using System;
using System.Collections.Generic;
using AsyncOperationLoader;
using Xunit;

[Collection("content")]
public class MasterTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so this list starts empty each time.
    /// </summary>
    readonly List<Exception> failures = new List<Exception>();

    public MasterTests()
    {
        // Reading Entries runs Shared's static initializer, so the content exists before any
        // loader runs.
        _ = Shared.Entries;
    }

    /// <summary>
    /// MoveNext is called at most ten times and the last yielded value is kept. For example, a
    /// coroutine yielding null, null, loader returns the loader, and one that yields nothing
    /// returns default.
    /// </summary>
    static T Last<T>(IEnumerator<T> steps)
    {
        var last = default(T);
        // A failed load keeps yielding, so the steps are bounded.
        for (var step = 0; step < 10 && steps.MoveNext(); step++) last = steps.Current;
        return last;
    }

    [Fact]
    public void LoadsOneMasterTable()
    {
        var loader = MasterAssetLoader<ItemContainer>.Instantiate();
        IAssetLoader<ItemContainer> loaded = null;
        loader.Load(l => loaded = l, failures.Add);
        // The callback has already run when Load returns, so loading completes synchronously here.
        Assert.Same(loader, loaded);
        // Sword and 120 are the values Shared passes to Content.Write.
        Assert.Equal(("Sword", 120), (loader.asset.Name, loader.asset.Price));
        Assert.Same(loader.asset, loader.Container);
        Assert.False(loader.running);

        var answered = 0;
        // A second Load on a loaded loader still answers, exactly once.
        loader.Load(_ => answered++, failures.Add);
        Assert.Equal(1, answered);
        loader.Unload();
        Assert.Null(loader.asset);

        // This reads the entry Shared writes under localizemaster/ja, which holds Katana and 300.
        var localized = MasterAssetLoader<ItemContainer>.InstantiateLocalization("ja", "ItemContainer");
        localized.Load((IAssetLoader<ItemContainer> _) => { }, failures.Add);
        Assert.Equal(("Katana", 300), (localized.asset.Name, localized.asset.Price));
        localized.Dispose();
        Assert.Null(localized.Container);
        Assert.Empty(failures);
    }

    [Fact]
    public void MissingOrUnreadableMasterCallsOnFailed()
    {
        var missing = MasterAssetLoader<MissingContainer>.Instantiate();
        // onLoaded throws, so the test breaks if a missing table is ever reported as loaded.
        missing.Load((IAssetLoader<MissingContainer> _) => throw new Exception("loaded"), failures.Add);
        Assert.Contains("Failed to load master async", Assert.Single(failures).Message);
        Assert.Null(missing.asset);

        failures.Clear();
        // Shared gives this table ten bytes that are not a valid built master.
        var broken = MasterAssetLoader<BrokenContainer>.Instantiate();
        broken.Load((IAssetLoader<BrokenContainer> _) => throw new Exception("loaded"), failures.Add);
        Assert.Contains("Failed to load master async", Assert.Single(failures).Message);
        Assert.Null(broken.asset);
    }

    [Fact]
    public void LoadsMastersTogetherFromACoroutine()
    {
        var one = Last(MasterAssetLoaderUtility.InstantiateAndLoadAsync<ItemContainer>(failures.Add));
        Assert.Equal("Sword", one.asset.Name);
        // With seven type arguments the result is a tuple whose fields t1 to t7 each hold a
        // loader.
        var seven = Last(MasterAssetLoaderUtility.InstantiateAndLoadAsync<ItemContainer, ItemContainer, ItemContainer, ItemContainer, ItemContainer, ItemContainer, ItemContainer>(failures.Add));
        Assert.Equal("Sword", seven.t1.asset.Name);
        Assert.Equal(120, seven.t7.asset.Price);
        Assert.Empty(failures);
    }

    [Fact]
    public void DisposeUnloadsOnce()
    {
        var logger = new RecordingLogger();
        DIMasterDebug.Logger = logger;
        var loading = new MasterAssetLoaderUtility.DisposableInstantiateAndLoadAsync<ItemContainer>();
        var loader = Last(loading.LoadAsync(failures.Add));
        Assert.Equal("Sword", loader.asset.Name);
        loading.Dispose();
        loading.Dispose();
        // The logger is reset before the asserts, so a failing assert cannot leave the recorder
        // installed.
        DIMasterDebug.Logger = null;
        Assert.Null(loader.asset);
        // A single unload line proves the second Dispose did not unload again.
        Assert.Single(logger.Lines, line => line.Contains("unload"));
        Assert.Empty(failures);
    }
}
