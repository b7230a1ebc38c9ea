/*
 * Loads an asset asynchronously from Resources by path, stores it and reports through callbacks.
 * While request is non-null, a load is treated as running. Unlike the Addressable loader, it keeps
 * no reference count and no shared request. Each Load starts a new request, and Unload only clears
 * references.
 */
using System;
using AsyncOperationLoader;
using UnityEngine;
using Object = UnityEngine.Object;

public class PrimitiveResourceAssetLoader<TAsset> : PrimitiveAssetLoader<TAsset> where TAsset : UnityEngine.Object
{
    public static PrimitiveResourceAssetLoader<TAsset> Instantiate(string path,bool errorOnNotFound = true)
    {
        return new PrimitiveResourceAssetLoader<TAsset>(path,errorOnNotFound);
    }

    protected PrimitiveResourceAssetLoader(string filePath,bool errorOnNotFound) : base(filePath,errorOnNotFound)
    {
    }

    private ResourceRequest request;

    public override void Load(Action<IAssetLoader<TAsset>> onSuccess, Action<Exception> onFailed)
    {
        // Each call starts a fresh request and overwrites the field. An earlier request still
        // completes and runs its own callback.
        request = Resources.LoadAsync<TAsset>(FilePath);
        request.completed += (operation) =>
        {
            // A null asset or a different type counts as failure. The request is read from this
            // completion's operation, because a later Load replaces the field.
            var loaded = (operation as ResourceRequest)?.asset;
            var success = loaded is TAsset;
            if (success)
            {
                AsyncOperationLoaderDebug.Log("Success to load resource. type: " + typeof(TAsset).Name + " path: " + FilePath);
                asset = (TAsset)loaded;
                onSuccess?.Invoke(this);
                // Clearing request is what makes running report false.
                request = null;
            }
            else
            {
                request = null;
                // Failure always reaches onFailed here, since ErrorOnNotFound is never consulted
                // in this loader.
                onFailed?.Invoke(new Exception("Failed to load async resource. path: " + FilePath));
            }

        };
    }
    
    public override bool running => request != null;

    /// <summary>
    /// Progress is only 0 or 1, because the request's own progress is never read. Unity's == also
    /// treats a destroyed asset as null, which gives 0.
    /// </summary>
    public override float progress => asset == null ? 0 : 1;

    /// <summary>
    /// Only the request and asset references are cleared, and nothing is handed back to Resources.
    /// </summary>
    public override void Unload()
    {
        AsyncOperationLoaderDebug.Log("Success to unload resource. type: " + typeof(TAsset).Name + " path: " + FilePath);
        request = null;
        asset = default;
        Destroy();
    }
}
