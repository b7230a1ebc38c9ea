/*
 * Installs a RecordingLogger as the static Logger of AsyncOperationLoaderDebug and DIMasterDebug,
 * then calls every overload once. Each message must arrive in call order with its log type and its
 * class's tag. Setting both loggers back to null must make them fall back to Debug.unityLogger.
 */
using System;
using UnityEngine;
using Xunit;

/// <summary>
/// Logger is static and MasterTests replaces it too, so both classes run in the non-parallel
/// content collection.
/// </summary>
[Collection("content")]
public class LoggingTests
{
    [Fact]
    public void SendsEveryMessageWithItsTagThroughLogger()
    {
        var logger = new RecordingLogger();
        AsyncOperationLoaderDebug.Logger = logger;
        DIMasterDebug.Logger = logger;
        // The context is only passed through, and RecordingLogger drops it, so calls with and
        // without it give the same line.
        var context = new TextAsset(new byte[0]);
        AsyncOperationLoaderDebug.Log("a");
        AsyncOperationLoaderDebug.Log("b", context);
        // An explicit LogType replaces the default, so "c" is recorded as Assert rather than Log.
        AsyncOperationLoaderDebug.Log(LogType.Assert, "c");
        AsyncOperationLoaderDebug.Log(LogType.Warning, "d", context);
        AsyncOperationLoaderDebug.LogError("e");
        AsyncOperationLoaderDebug.LogError("f", context);
        AsyncOperationLoaderDebug.LogWarning("g");
        AsyncOperationLoaderDebug.LogWarning("h", context);
        // Exceptions carry no tag, and the null tag interpolates as empty, which gives "Exception
        // : i".
        AsyncOperationLoaderDebug.LogException(new Exception("i"));
        DIMasterDebug.Log("j");
        DIMasterDebug.Log("k", context);
        DIMasterDebug.Log(LogType.Error, "l");
        DIMasterDebug.Log(LogType.Log, "m", context);
        DIMasterDebug.LogError("n");
        DIMasterDebug.LogError("o", context);
        DIMasterDebug.LogWarning("p");
        DIMasterDebug.LogWarning("q", context);
        DIMasterDebug.LogException(new Exception("r"));
        Assert.Equal(new[]
        {
            "Log AsyncOperationLoader: a", "Log AsyncOperationLoader: b", "Assert AsyncOperationLoader: c", "Warning AsyncOperationLoader: d",
            "Error AsyncOperationLoader: e", "Error AsyncOperationLoader: f", "Warning AsyncOperationLoader: g", "Warning AsyncOperationLoader: h",
            "Exception : i", "Log DIMaster: j", "Log DIMaster: k", "Error DIMaster: l", "Log DIMaster: m", "Error DIMaster: n", "Error DIMaster: o",
            "Warning DIMaster: p", "Warning DIMaster: q", "Exception : r"
        }, logger.Lines);

        // Null restores the default, which the next asserts check, and it keeps the recorder from
        // reaching later tests.
        AsyncOperationLoaderDebug.Logger = null;
        DIMasterDebug.Logger = null;
        Assert.Same(Debug.unityLogger, AsyncOperationLoaderDebug.Logger);
        Assert.Same(Debug.unityLogger, DIMasterDebug.Logger);
    }
}
