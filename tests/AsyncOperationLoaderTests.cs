/*
 * Tests SynchronizingObject, which calls back once all of its children have completed, and the
 * Resources-based primitive loader driven directly, by coroutine, through a parent
 * SynchronizingObject, and by await. ResourceLoaderTests joins the "content" collection so it
 * never runs in parallel with AddressableTests. The stub Resources reads files below the working
 * directory, so "texts/greeting" here gives "Resource text", not the bundle's text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AsyncOperationLoader;
using UnityEngine;
using Xunit;

public class SynchronizingObjectTests
{
    [Fact]
    public void CallsBackOnceAfterTheLastChild()
    {
        var calls = 0;
        var parent = new SynchronizingObject(_ => calls++);
        var first = new SynchronizingObject(_ => { });
        var second = new SynchronizingObject(_ => { });
        // first is added twice and completed twice; the test checks only that the parent calls
        // back exactly once after all completions.
        parent.Add(first, second, first);
        parent.Start();
        Assert.True(parent.running && first.running && second.running);

        first.Complete();
        Assert.Equal(0, calls);
        second.Complete();
        first.Complete();
        Assert.Equal(1, calls);
        Assert.False(second.running);
    }

    [Fact]
    public void CallsBackAtStartWithoutChildren()
    {
        var calls = 0;
        // With no children the callback runs at Start; a second Start must not call it again, and
        // running stays true afterwards.
        var synchronizingObject = new SynchronizingObject(self => { calls++; self.Complete(); });
        synchronizingObject.Start();
        synchronizingObject.Start();
        Assert.Equal(1, calls);
        Assert.True(synchronizingObject.running);
    }
}

[Collection("content")]
public class ResourceLoaderTests
{
    readonly List<Exception> failures = new List<Exception>();

    public ResourceLoaderTests()
    {
        _ = Shared.Entries;
    }

    [Fact]
    public void LoadsFromResources()
    {
        var loader = PrimitiveResourceAssetLoader<TextAsset>.Instantiate("texts/greeting");
        Assert.Equal(0, loader.progress);
        IAssetLoader<TextAsset> loaded = null;
        loader.Load(l => loaded = l, failures.Add);
        // Load calls back with the loader itself.
        Assert.Same(loader, loaded);
        Assert.Equal("Resource text", loader.asset.text);
        Assert.False(loader.running);
        Assert.Equal(1, loader.progress);

        loader.Unload();
        Assert.Null(loader.asset);
        Assert.Equal(0, loader.progress);
        Assert.Empty(failures);
    }

    [Fact]
    public void MissingPathCallsOnFailed()
    {
        var loader = PrimitiveResourceAssetLoader<TextAsset>.Instantiate("texts/none");
        // A missing path reaches onFailed once, leaves asset null and stops the loader running.
        loader.Load(_ => throw new Exception("loaded"), failures.Add);
        Assert.Single(failures);
        Assert.Null(loader.asset);
        Assert.False(loader.running);
    }

    [Fact]
    public void DrivesALoaderFromACoroutineOrSynchronizingObject()
    {
        var loader = PrimitiveResourceAssetLoader<TextAsset>.Instantiate("texts/greeting");
        var steps = loader.LoadAsync<TextAsset, PrimitiveResourceAssetLoader<TextAsset>>(failures.Add);
        TextAsset last = null;
        // A failed load keeps yielding, so the steps are bounded.
        for (var step = 0; step < 10 && steps.MoveNext(); step++) last = steps.Current;
        // The last value yielded is the loaded asset.
        Assert.Equal("Resource text", last.text);

        var other = PrimitiveResourceAssetLoader<TextAsset>.Instantiate("texts/greeting");
        var completed = false;
        var parent = new SynchronizingObject(_ => completed = true);
        // The stub Resources finishes before it returns, so the parent completes inside Start.
        parent.Add(other.ToSynchronizingObject(failures.Add));
        parent.Start();
        Assert.True(completed);
        Assert.NotNull(other.asset);

        var loaders = new[] { other, null };
        // Unloads each loader and nulls its slot, skipping null entries; the array ends up all
        // null.
        AssetLoaderUtility.SafeUnload(loaders);
        Assert.Equal(new PrimitiveResourceAssetLoader<TextAsset>[2], loaders);
        Assert.Null(other.asset);
        AssetLoaderUtility.SafeUnload(ref loader);
        Assert.Null(loader);
        // A variable that is already null, and a null array, are expected to pass without
        // throwing.
        AssetLoaderUtility.SafeUnload(ref loader);
        AssetLoaderUtility.SafeUnload<PrimitiveAssetLoader<TextAsset>>(null);
        Assert.Empty(failures);
    }

    [Fact]
    public async Task AwaitsALoader()
    {
        var loader = PrimitiveResourceAssetLoader<TextAsset>.Instantiate("texts/greeting");
        Assert.Equal("Resource text", (await loader).text);

        var other = PrimitiveResourceAssetLoader<TextAsset>.Instantiate("texts/greeting");
        using var source = new CancellationTokenSource();
        // Awaiting with a token gives the loaded asset, and cancelling the token afterwards
        // unloads only this loader.
        Assert.Same(await other.GetAwaiter(source.Token), other.asset);
        source.Cancel();
        Assert.Null(other.asset);
        Assert.NotNull(loader.asset);

        var awaiter = PrimitiveResourceAssetLoader<TextAsset>.Instantiate("texts/none").GetAwaiter();
        var resumed = false;
        awaiter.OnCompleted(() => resumed = true);
        // The load has already failed, so OnCompleted runs its continuation at once.
        Assert.True(resumed);
        // GetResult throws for the failed load, with the path in the message.
        Assert.Contains("texts/none", Assert.Throws<Exception>(() => awaiter.GetResult()).Message);
    }
}
