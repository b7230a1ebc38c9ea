// Stand-in for Unity's UnityEngine: only the members this library calls, working on files below the
// working directory. It is not Unity; see README.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public class Object
    {
    }

    public class Component : Object
    {
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
    }

    public class TextAsset : Object
    {
        public TextAsset(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public byte[] bytes { get; }
        public string text => Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// A bundle is a zip archive whose entries are its assets by name; each asset is a TextAsset.
    /// </summary>
    public class AssetBundle : Object
    {
        readonly Dictionary<string, byte[]> assets = new Dictionary<string, byte[]>();

        internal AssetBundle(string path)
        {
            using (var archive = ZipFile.OpenRead(path))
            {
                foreach (var entry in archive.Entries)
                {
                    using (var stream = entry.Open())
                    using (var memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        assets[entry.FullName] = memory.ToArray();
                    }
                }
            }
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            // Every entry comes back as a TextAsset, so any other T gives null in this stub;
            // Unity's LoadAsset returns the stored asset whenever it is of type T.
            return assets.TryGetValue(name, out var bytes) ? new TextAsset(bytes) as T : null;
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public interface ILogger
    {
        void Log(string tag, object message);
        void Log(string tag, object message, Object context);
        void Log(LogType logType, string tag, object message);
        void Log(LogType logType, string tag, object message, Object context);
        void LogError(string tag, object message);
        void LogError(string tag, object message, Object context);
        void LogException(Exception exception);
        void LogWarning(string tag, object message);
        void LogWarning(string tag, object message, Object context);
    }

    /// <summary>
    /// The default logger: writes "tag: message" lines to the console.
    /// </summary>
    public class Logger : ILogger
    {
        public void Log(string tag, object message) => Log(LogType.Log, tag, message);
        /// <summary>
        /// The context argument is dropped here and in every other overload that takes one; Unity's
        /// Logger passes it on to its log handler.
        /// </summary>
        public void Log(string tag, object message, Object context) => Log(LogType.Log, tag, message);
        public void Log(LogType logType, string tag, object message) => Console.WriteLine(logType == LogType.Log ? $"{tag}: {message}" : $"{logType} {tag}: {message}");
        public void Log(LogType logType, string tag, object message, Object context) => Log(logType, tag, message);
        public void LogError(string tag, object message) => Log(LogType.Error, tag, message);
        public void LogError(string tag, object message, Object context) => Log(LogType.Error, tag, message);
        public void LogException(Exception exception) => Console.WriteLine(exception);
        public void LogWarning(string tag, object message) => Log(LogType.Warning, tag, message);
        public void LogWarning(string tag, object message, Object context) => Log(LogType.Warning, tag, message);
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new Logger();

        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    /// <summary>
    /// Loads finish before the call returns, so a handler added to completed runs at once.
    /// </summary>
    public class AsyncOperation
    {
        public event Action<AsyncOperation> completed
        {
            add => value(this);
            // Removing does nothing in this stub because no handler is ever kept; Unity's event
            // removes the handler.
            remove { }
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal ResourceRequest(Object asset)
        {
            this.asset = asset;
        }

        public Object asset { get; }
    }

    /// <summary>
    /// Reads Assets/Resources/&lt;path&gt;.&lt;any extension&gt; below the working directory: a TextAsset is
    /// the file's bytes, any other type the file's JSON; a missing file gives null.
    /// </summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            var folder = Path.Combine(Environment.CurrentDirectory, "Assets", "Resources", Path.GetDirectoryName(path));
            var file = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(path) + ".*").FirstOrDefault() : null;
            if (file == null)
            {
                return null;
            }

            return typeof(T).IsAssignableFrom(typeof(TextAsset)) ? new TextAsset(File.ReadAllBytes(file)) as T : JsonUtility.FromJson<T>(File.ReadAllText(file));
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest(Load<T>(path));
    }

    public enum RuntimePlatform
    {
        OSXPlayer,
        WindowsPlayer,
        LinuxPlayer
    }

    public static class Application
    {
        public static string streamingAssetsPath => Path.Combine(Environment.CurrentDirectory, "Assets", "StreamingAssets");
        public static string persistentDataPath => Path.Combine(Environment.CurrentDirectory, "PersistentData");

        /// <summary>
        /// Only three players are told apart, and any system other than Windows or macOS reports
        /// LinuxPlayer; Unity's RuntimePlatform also has values for editors, mobile and console
        /// platforms.
        /// </summary>
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
    }

    /// <summary>
    /// Unity's field rules: public fields and [SerializeField] private ones; a TextAsset field is read
    /// from a JSON string holding its text.
    /// </summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            Converters = { new TextAssetConverter() }
        };

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);

        class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType) => objectType
                .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(field => field.IsPublic || field.IsDefined(typeof(SerializeField)))
                .ToList<MemberInfo>();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Writable = true;
                return property;
            }
        }

        class TextAssetConverter : JsonConverter<TextAsset>
        {
            public override TextAsset ReadJson(JsonReader reader, Type objectType, TextAsset existingValue, bool hasExistingValue, JsonSerializer serializer)
                => reader.Value is string text ? new TextAsset(Encoding.UTF8.GetBytes(text)) : null;

            public override void WriteJson(JsonWriter writer, TextAsset value, JsonSerializer serializer) => throw new NotSupportedException();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CreateAssetMenu : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }
}
