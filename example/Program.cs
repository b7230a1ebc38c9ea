using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using AddressableUtils.Preset;
using Google.FlatBuffers;
using MasterConverter;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.ResourceManagement.Util;

// Does the host's part: writes what a Unity build would ship, then loads it through the library.
var bundleText = args.Length > 0 ? args[0] : "Hello from a bundle";
var resourceText = args.Length > 1 ? args[1] : "Hello from Resources";
Content.Write(bundleText, resourceText, "Sword", 120);
Console.WriteLine("Content written to " + Environment.CurrentDirectory);

await AddressableManager.InitializeAsync();

var bundled = PrimitiveAssetLoader<TextAsset>.Instantiate("Texts/Greeting");
bundled.Load(loader => Console.WriteLine("Addressables text: " + loader.asset.text), e => Console.WriteLine(e.Message));

var resource = PrimitiveResourceAssetLoader<TextAsset>.Instantiate("texts/greeting");
resource.Load(loader => Console.WriteLine("Resources text: " + loader.asset.text), e => Console.WriteLine(e.Message));

// Stepped to its end as a coroutine runner would; the last element holds the loader.
var masters = MasterAssetLoaderUtility.InstantiateAndLoadAsync<ItemContainer>(e => Console.WriteLine(e.Message));
while (masters.MoveNext())
{
}
Console.WriteLine($"Master item: {masters.Current.asset.Name}, price {masters.Current.asset.Price}");

bundled.Unload();
resource.Unload();
masters.Current.Unload();

/// <summary>
/// Writes, below the working directory, what a Unity build ships: BuildInfo and a text in
/// Assets/Resources, a content bundle and the encrypted catalogue bundle in StreamingAssets.
/// </summary>
public static class Content
{
    public const string Hash = "5f2c8e1a";
    public const string Version = "1";
    public const string Bundle = "/" + Hash + "/content.bundle";

    /// <summary>
    /// Makes a fresh folder the working directory and writes the content there; extra assets go into
    /// the content bundle under their keys. Returns the catalogue's entries.
    /// </summary>
    public static ContentCatalogData.Entry[] Write(string bundleText, string resourceText, string itemName, int itemPrice, params (string key, string asset, byte[] bytes)[] extra)
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("unity-game-code-").FullName);
        WriteResource("BuildInfo.json", $"{{\"assetVersionText\":\"{Version}\",\"environmentText\":\"example\",\"assetHashInfos\":[{{\"platform\":\"{Application.platform}\",\"assetHashText\":\"{Hash}\"}}]}}");
        WriteResource("texts/greeting.txt", resourceText);

        var assets = extra.Prepend((key: "master/item", asset: "item.bytes", bytes: Master(ItemContainer.Build(itemName, itemPrice))))
            .Prepend((key: "texts/greeting", asset: "greeting.txt", bytes: Encoding.UTF8.GetBytes(bundleText))).ToArray();
        WriteBundle(Application.streamingAssetsPath, Bundle, assets.Select(a => (a.asset, a.bytes)).ToArray());
        var entries = assets.Select(a => Entry(a.key, Bundle, a.asset)).ToArray();
        WriteCatalog(Application.streamingAssetsPath, Hash, entries);
        return entries;
    }

    public static void WriteResource(string file, string text)
    {
        var path = Path.Combine("Assets", "Resources", file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// A bundle of the Unity stand-in: a zip archive whose entries are its assets.
    /// </summary>
    public static void WriteBundle(string root, string bundle, params (string name, byte[] bytes)[] assets)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(root + bundle));
        using var archive = new ZipArchive(File.Create(root + bundle), ZipArchiveMode.Create);
        foreach (var (name, bytes) in assets)
        {
            using var stream = archive.CreateEntry(name).Open();
            stream.Write(bytes);
        }
    }

    /// <summary>
    /// The catalogue bundle /{hash}/{version}.bundle, whose catalog.bytes the library decrypts with
    /// the reversed hash.
    /// </summary>
    public static void WriteCatalog(string root, string hash, params ContentCatalogData.Entry[] entries)
    {
        var catalog = new ContentCatalogData
        {
            ResourceProviderData = new List<ObjectInitializationData> { new() { Id = typeof(BundledAssetProvider).FullName, ObjectType = typeof(BundledAssetProvider).AssemblyQualifiedName } },
            InternalIds = entries.SelectMany(e => new[] { e.Bundle, e.Asset }).Distinct().ToList(),
            Entries = entries.ToList()
        };
        var bytes = Cryptograph.Cryptograph.Encrypt(JsonConvert.SerializeObject(catalog), new string(hash.Reverse().ToArray()));
        WriteBundle(root, $"/{hash}/{Version}.bundle", ("catalog.bytes", bytes));
    }

    public static ContentCatalogData.Entry Entry(string key, string bundle, string asset)
        => new ContentCatalogData.Entry { Key = key, Asset = asset, Provider = typeof(BundledAssetProvider).FullName, Bundle = bundle };

    /// <summary>
    /// Encrypts a master table under the key that MasterAddressableAssetLoader decrypts it with.
    /// </summary>
    public static byte[] Master(byte[] table) => Cryptograph.Cryptograph.Encrypt(table, new byte[] { 0 });
}

/// <summary>
/// A master table's container as a game's generated FlatBuffers code gives it: a name and a price.
/// </summary>
public class ItemContainer : IFlatbufferObject, IMasterContainer<ItemContainer>
{
    Table __p;

    public ByteBuffer ByteBuffer => __p.bb;

    public void __init(int _i, ByteBuffer _bb) => __p = new Table(_i, _bb);

    public ItemContainer GetRoot(ByteBuffer _bb)
    {
        var container = new ItemContainer();
        container.__init(_bb.GetInt(_bb.Position) + _bb.Position, _bb);
        return container;
    }

    public string Name { get { int o = __p.__offset(4); return o != 0 ? __p.__string(o + __p.bb_pos) : null; } }
    public int Price { get { int o = __p.__offset(6); return o != 0 ? __p.bb.GetInt(o + __p.bb_pos) : 0; } }

    public static byte[] Build(string name, int price)
    {
        var builder = new FlatBufferBuilder(64);
        var nameOffset = builder.CreateString(name);
        builder.StartTable(2);
        builder.AddOffset(0, nameOffset.Value, 0);
        builder.AddInt(1, price, 0);
        builder.Finish(builder.EndTable());
        return builder.SizedByteArray();
    }
}
