/*
 * Forms the base for primitive loaders. The typed class holds the loaded asset, the path, and
 * whether a missing asset counts as an error, and leaves Load to subclasses. Its static
 * Instantiate always builds an Addressables-backed loader.
 */
using System;
using AsyncOperationLoader;
using UnityEngine;

public abstract class PrimitiveAssetLoader : SelectableAssetLoader<PrimitiveAssetLoader>
{
    protected PrimitiveAssetLoader()
    {
    }
}

public abstract class PrimitiveAssetLoader<TAsset> : PrimitiveAssetLoader, IAssetLoader<TAsset> where TAsset : UnityEngine.Object
{
    public TAsset asset { get; protected set; } = default(TAsset);
    
    protected bool ErrorOnNotFound { get; set; }
    
    public string FilePath { get; protected set; }

    protected PrimitiveAssetLoader(string filePath, bool errorOnNotFound)
    {
        FilePath = filePath;
        ErrorOnNotFound = errorOnNotFound;
    }

    public abstract void Load(Action<IAssetLoader<TAsset>> onSuccess, Action<Exception> onFailed);

    /// <summary>
    /// Resource-backed loaders have to come from PrimitiveResourceAssetLoader.Instantiate instead.
    /// </summary>
    public static PrimitiveAssetLoader<TAsset> Instantiate(string path,bool errorOnNotFound = true)
    {
        return PrimitiveAddressableAssetLoader<TAsset>.Instantiate(path, errorOnNotFound);
    }
    
    /// <summary>
    /// Only the asset reference is cleared.
    /// </summary>
    protected void Destroy()
    {
        asset = default(TAsset);
    }
}
