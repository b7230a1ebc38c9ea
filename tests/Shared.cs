/*
 * Writes the shared test content once and defines what the tests share. That is the non-parallel
 * content collection, the Entries from Content.Write, two containers used for failing loads, and a
 * logger that records each call as text.
 */
using System;
using System.Collections.Generic;
using Google.FlatBuffers;
using MasterConverter;
using UnityEngine;
using UnityEngine.AddressableAssets.ResourceLocators;
using Xunit;

/// <summary>
/// Tests that use the working directory, AddressableManager's statics or a logger run here, one at
/// a time, on one content folder.
/// </summary>
[CollectionDefinition("content", DisableParallelization = true)]
public class ContentCollection
{
}

public static class Shared
{
    /// <summary>
    /// Content.Write receives the bundle text, the resource text and the default item Sword at 120.
    /// It also receives extra entries as (key, file name, bytes) tuples: a localized master built
    /// from Katana and 300, and ten bytes under master/broken. A static readonly field is
    /// initialized once per process.
    /// </summary>
    public static readonly ContentCatalogData.Entry[] Entries = Content.Write("Bundle text", "Resource text", "Sword", 120,
        ("localizemaster/ja/masterlocalizationitem", "item_ja.bytes", Content.Master(ItemContainer.Build("Katana", 300))),
        ("master/broken", "broken.bytes", new byte[10]));
}

public class BrokenContainer : IMasterContainer<BrokenContainer>
{
    /// <summary>
    /// GetRoot never reads the buffer and returns the instance itself.
    /// </summary>
    public BrokenContainer GetRoot(ByteBuffer byteBuffer) => this;
}

public class MissingContainer : IMasterContainer<MissingContainer>
{
    /// <summary>
    /// MasterTests uses this type for the load that has no table to find.
    /// </summary>
    public MissingContainer GetRoot(ByteBuffer byteBuffer) => this;
}

/// <summary>
/// Turns each call into the text "type tag: message" and ignores the context, so tests can compare
/// plain strings.
/// </summary>
public class RecordingLogger : ILogger
{
    public readonly List<string> Lines = new List<string>();

    /// <summary>
    /// type is an object, so a LogType prints as its name, and a null tag prints as nothing.
    /// </summary>
    void Add(object type, string tag, object message) => Lines.Add($"{type} {tag}: {message}");
    public void Log(string tag, object message) => Add(LogType.Log, tag, message);
    public void Log(string tag, object message, UnityEngine.Object context) => Add(LogType.Log, tag, message);
    public void Log(LogType logType, string tag, object message) => Add(logType, tag, message);
    public void Log(LogType logType, string tag, object message, UnityEngine.Object context) => Add(logType, tag, message);
    public void LogError(string tag, object message) => Add(LogType.Error, tag, message);
    public void LogError(string tag, object message, UnityEngine.Object context) => Add(LogType.Error, tag, message);
    /// <summary>
    /// Only the exception's Message is kept, under LogType.Exception with no tag.
    /// </summary>
    public void LogException(Exception exception) => Add(LogType.Exception, null, exception.Message);
    public void LogWarning(string tag, object message) => Add(LogType.Warning, tag, message);
    public void LogWarning(string tag, object message, UnityEngine.Object context) => Add(LogType.Warning, tag, message);
}
