/*
 * Routes the library's log output through one swappable ILogger and tags every message with a
 * fixed tag so the messages can be filtered.
 */
using System;
using UnityEngine;

public class DIMasterDebug
{
    public const string TAG = "DIMaster";

    static ILogger logger;
    public static ILogger Logger
    {
        // If no logger is assigned, or null is assigned, this falls back to Unity's default
        // logger, so callers never get a null logger.
        get => logger ?? Debug.unityLogger;
        set => logger = value;
    }

    public static void Log(object message) => Logger.Log(TAG, message);
    public static void Log(object message, UnityEngine.Object context) => Logger.Log(TAG, message, context);
    public static void Log(LogType logType, object message) => Logger.Log(logType, TAG, message);
    public static void Log(LogType logType, object message, UnityEngine.Object context) => Logger.Log(logType, TAG, message, context);
    public static void LogError(object message) => Logger.LogError(TAG, message);
    public static void LogError(object message, UnityEngine.Object context) => Logger.LogError(TAG, message, context);
    /// <summary>
    /// The exception is logged without the tag, because ILogger.LogException takes no tag argument.
    /// </summary>
    public static void LogException(Exception exception) => Logger.LogException(exception);
    public static void LogWarning(object message) => Logger.LogWarning(TAG, message);
    public static void LogWarning(object message, UnityEngine.Object context) => Logger.LogWarning(TAG, message, context);
}
