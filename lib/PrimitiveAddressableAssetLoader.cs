/*
 * Loads one asset through AddressableManager and shares a single handle across repeated Load
 * calls. A count of Loads not yet matched by an Unload keeps the handle until the count runs out.
 * Load takes one of three paths. If the handle is finished, it reports at once. If a load is in
 * flight, it subscribes to it. Otherwise it starts a new load, first initializing
 * AddressableManager if needed. LoadComplete checks the status and, when TAsset is a Component,
 * takes that component from the loaded GameObject. It then stores the asset and calls onSuccess,
 * or on failure either calls onFailed or only logs, depending on ErrorOnNotFound.
 */
using System;
using AddressableUtils;
using AddressableUtils.Preset;
using AsyncOperationLoader;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

public class PrimitiveAddressableAssetLoader<TAsset> : PrimitiveAssetLoader<TAsset> where TAsset : UnityEngine.Object
{
    /// <summary>
    /// The constructor is protected, so callers create loaders through this factory or through
    /// PrimitiveAssetLoader.Instantiate.
    /// </summary>
    public static PrimitiveAddressableAssetLoader<TAsset> Instantiate(string filePath,bool errorOnNotFound = true)
    {
        return new PrimitiveAddressableAssetLoader<TAsset>(filePath,errorOnNotFound);
    }

    protected PrimitiveAddressableAssetLoader(string filePath,bool errorOnNotFound) : base(filePath,errorOnNotFound)
    {
    }
    
    private IAddressableAssetHandle handle;
    /// <summary>
    /// Unload changes this count only while the handle is valid.
    /// </summary>
    private int referenceCount = 0;

    public override void Load(Action<IAssetLoader<TAsset>> onSuccess, Action<Exception> onFailed)
    {
        // Each Load is one reference, which one Unload gives back.
        referenceCount += 1;

        void LoadComplete(IAddressableAssetHandle operation)
        {
            var success = operation.Status == AsyncOperationStatus.Succeeded;
            if (success)
            {
                var loaded = operation.Asset;
                // A Component type is taken from the loaded GameObject.
                if (loaded is GameObject gameObject && loaded is not TAsset)
                {
                    loaded = gameObject.GetComponent<TAsset>();
                }
                if (loaded is TAsset loadedAsset)
                {
                    AsyncOperationLoaderDebug.Log("Success to load resource. type: " + typeof(TAsset).Name + " address: " + FilePath);
                    asset = loadedAsset;
                    onSuccess?.Invoke(this);
                    return;
                }
            }

            // Reached on a failed status or when the result is not TAsset, for example a
            // GameObject without that component. With ErrorOnNotFound false, neither callback
            // runs.
            if (ErrorOnNotFound)
            {
                onFailed?.Invoke(new Exception("Failed to load resource. error: " + operation.OperationException));
            }
            else
            {
                AsyncOperationLoaderDebug.Log("Failed to load resource. Cannot find path. path: " + FilePath);
            }
        }

        // A finished handle is handled synchronously, so a Load made after completion gets the
        // same asset or failure straight away.
        if (IsCompleted())
        {
            LoadComplete(handle);
            return;
        }

        // A load already in flight subscribes these callbacks to the shared handle.
        if (IsValid())
        {
            handle.Completed += LoadComplete;
            return;
        }

        void InitializeComplete()
        {
            // The address is lowercased before loading, so "UI/Button" is requested as
            // "ui/button".
            var filePath = FilePath.ToLower();
            // Component types are loaded as UnityEngine.Object, and LoadComplete takes the
            // component from the loaded GameObject.
            if (typeof(Component).IsAssignableFrom(typeof(TAsset)))
            {
                handle = AddressableManager.LoadAssetAsync<UnityEngine.Object>(filePath).ToTypeless();
            }
            else
            {
                handle = AddressableManager.LoadAssetAsync<TAsset>(filePath).ToTypeless();
            }
                    
            handle.Completed += LoadComplete;
        }
        
        if(AddressableManager.Initialized)
        {
            InitializeComplete();
        }
        else
        {
            // Until InitializeComplete runs, handle stays null, so running reports false and
            // progress reports 0.
            AddressableManager.InitializeAsync(InitializeComplete);
        }
    }

    private bool IsValid()
    {
        return handle != null && handle.IsValid();
    }

    private bool IsCompleted()
    {
        return handle != null && handle.IsValid() && handle.IsDone;
    }

    public override bool running => IsValid() && handle.IsDone is false;

    public override float progress => IsValid() is false ? 0 : handle.PercentComplete;

    public override void Unload()
    {
        if (IsValid())
        {
            // Two Loads followed by one Unload leave the count at 1 and keep the handle. The
            // second Unload brings it to 0 and releases it.
            referenceCount -= 1;
            // The handle is released only when the count reaches zero or below, so each Load
            // needs its own Unload.
            if (referenceCount <= 0)
            {
                asset = default(TAsset);
                AddressableManager.Release(handle);
                AsyncOperationLoaderDebug.Log("Success to unload resource. type: " + typeof(TAsset).Name + " address: " + FilePath);
            }
        }
    }
    
}
