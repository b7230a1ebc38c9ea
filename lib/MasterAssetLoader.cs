/*
 * Loads a master container of type T from an Addressables text asset, decrypts its bytes and reads
 * them as a FlatBuffers root, then reports through success or failure callbacks. The non-generic
 * base exposes the result as IMasterContainer and holds a reference count. Load answers at once
 * from the cached asset, joins a load already in flight, or initializes Addressables and starts a
 * new load. The handle is released once parsing ends, so only the parsed container stays held
 * until Unload.
 */
using AsyncOperationLoader;
using Google.FlatBuffers;
using MasterConverter;
using System;
using AddressableUtils;
using AddressableUtils.Preset;

public abstract class MasterAssetLoader : SelectableAssetLoader<MasterAssetLoader>, IAssetLoader<IMasterContainer>, IRefCountable
{
    public abstract IMasterContainer Container { get; }

    public abstract void Load(Action<IAssetLoader<IMasterContainer>> onSuccess, Action<Exception> onFailed);

    public abstract void Dispose();

    IMasterContainer IAssetLoader<IMasterContainer>.asset => Container;

    int IRefCountable.ReferenceCount { get; set;}
    /// <summary>
    /// Increment and Decrement only change the count and release nothing when it reaches zero.
    /// </summary>
    void IRefCountable.Increment() => ++((IRefCountable)this).ReferenceCount;
    void IRefCountable.Decrement() => --((IRefCountable)this).ReferenceCount;
}

public abstract class MasterAssetLoader<T> : MasterAssetLoader, IAssetLoader<T> where T : class, IMasterContainer<T>, new()
{
    public abstract void Load(Action<IAssetLoader<T>> onSuccess, Action<Exception> onFailed);
    
    public override IMasterContainer Container => asset;

    public abstract T asset { get; }

    public static MasterAssetLoader<T> Instantiate() => new MasterAddressableAssetLoader<T>();
    /// <summary>
    /// The localized variant loads from a path built from the language and container name instead
    /// of the path derived from T.
    /// </summary>
    public static MasterAssetLoader<T> InstantiateLocalization(string language, string masterContainerName) => new MasterAddressableAssetLoader<T>(language, masterContainerName);
}

public class MasterAddressableAssetLoader<T> : MasterAssetLoader<T> where T : class, IMasterContainer<T>, new()
{
    static readonly string Identifier = typeof(T).Name;
    /// <summary>
    /// Example: for T named ItemContainer, "Container" is removed and the result lowercased, giving
    /// "master/item".
    /// </summary>
    static readonly string ResourcePath = ("master/" + Identifier.Replace("Container", string.Empty)).ToLower();

    IAddressableAssetHandle<UnityEngine.TextAsset> m_handle;
    T m_asset;

    string m_localizationResourcePath = string.Empty;

    public MasterAddressableAssetLoader() { }
    public MasterAddressableAssetLoader(string language, string masterContainerName)
        => m_localizationResourcePath = ("localizemaster/" + language + "/MasterLocalization" + masterContainerName.Replace("Container", string.Empty)).ToLower();

    public override void Load(Action<IAssetLoader<IMasterContainer>> onSuccess, Action<Exception> onFailed)
    {
        // The cast succeeds because the loader passed back is this instance, which implements
        // IAssetLoader<IMasterContainer> through the base class.
        Action<IAssetLoader<T>> loadSucceeded = assetLoader => onSuccess(assetLoader as IAssetLoader<IMasterContainer>);
        Load(loadSucceeded, onFailed);
    }

    public override void Load(Action<IAssetLoader<T>> onSuccess, Action<Exception> onFailed)
    {
        // Once parsing has succeeded, repeat calls reuse the asset without touching Addressables.
        if (m_asset != null)
        {
            onSuccess?.Invoke(this);
            return;
        }

        // While a handle is in flight, the call subscribes to its completion instead of starting a
        // second load.
        if (running)
        {
            m_handle.Completed += (handle) => {
                if (m_asset != null)
                {
                    onSuccess?.Invoke(this);
                    return;
                }

                var asset = handle.Asset;
                var loadSucceeded = false;
                try
                {
                    var key = new byte[] { 0 /* key placeholder */ };
                    var decryptedBytes = Cryptograph.Cryptograph.Decrypt(asset.bytes, key);
                    // The key bytes are cleared right after decryption so they do not linger in
                    // memory.
                    key.AsSpan().Fill(0);

                    ByteBuffer byteBuffer = new(decryptedBytes);
                    IMasterContainer<T> bundleContainer = new T();
                    m_asset = bundleContainer.GetRoot(byteBuffer);

                    // Success requires a FlatBuffers object backed by a buffer. Any other result
                    // leads to onFailed.
                    loadSucceeded = m_asset is IFlatbufferObject flatbuffersObject && flatbuffersObject.ByteBuffer != null;
                }
                catch(Exception e)
                {
                    DIMasterDebug.LogException(e);
                    // The finally block still runs after this return, so the handle is released
                    // and onFailed is called with a generic exception rather than e.
                    return;
                }
                finally
                {
                    AddressableManager.Release(m_handle);
                    m_handle = null;

                    if (loadSucceeded)
                    {
                        DIMasterDebug.Log($"[{nameof(MasterAddressableAssetLoader<T>)}]Success to load master. path: {Identifier}");
                        onSuccess?.Invoke(this);
                    }
                    else       onFailed?.Invoke(new Exception($"Failed to load master async. path: {Identifier}"));
                }
            };
            return;
        }

        // The handle is assigned only inside this callback, so running stays false until
        // initialization finishes.
        AddressableManager.InitializeAsync(() =>
        {
            m_handle = AddressableManager.LoadAssetAsync<UnityEngine.TextAsset>(string.IsNullOrEmpty(m_localizationResourcePath) ? ResourcePath : m_localizationResourcePath);
            m_handle.Completed += (handle) => {
                // A subscriber may find the asset already parsed by an earlier one and only
                // reports success.
                if (m_asset != null)
                {
                    onSuccess?.Invoke(this);
                    return;
                }

                var asset = handle.Asset;
                var loadSucceeded = false;
                try
                {
                    var key = new byte[] { 0 /* key placeholder */ };
                    var decryptedBytes = Cryptograph.Cryptograph.Decrypt(asset.bytes, key);
                    key.AsSpan().Fill(0);

                    ByteBuffer byteBuffer = new(decryptedBytes);
                    IMasterContainer<T> bundleContainer = new T();
                    m_asset = bundleContainer.GetRoot(byteBuffer);

                    loadSucceeded = m_asset is IFlatbufferObject flatbuffersObject && flatbuffersObject.ByteBuffer != null;
                }
                catch (Exception e)
                {
                    DIMasterDebug.LogException(e);
                    return;
                }
                finally
                {
                    AddressableManager.Release(m_handle);
                    m_handle = null;

                    if (loadSucceeded)
                    {
                        DIMasterDebug.Log($"[{nameof(MasterAddressableAssetLoader<T>)}]Success to load master. path: {Identifier}");
                        onSuccess?.Invoke(this);
                    }
                    else onFailed?.Invoke(new Exception($"Failed to load master async. path: {Identifier}"));
                }
            };
        });
    }

    /// <summary>
    /// This is true only between assigning the handle and its completion, and it sends concurrent
    /// Load calls to the join branch.
    /// </summary>
    public override bool running => IsValid() && !m_handle.IsDone;

    public override float progress => IsValid() ? m_handle.PercentComplete : 0f;

    public override T asset => m_asset;

    bool IsValid() => m_handle != null && m_handle.IsValid();

    public override void Unload()
    {
        if (IsValid())
        {
            AddressableManager.Release(m_handle);
            m_handle = null;
        }

        // Clearing the asset makes the next Load start a fresh load.
        m_asset = null;

        DIMasterDebug.Log($"Success to unload master. path: {Identifier}");
    }

    public override void Dispose() => Unload();
}
