/*
 * Sends loader log messages through a replaceable ILogger, falling back to Unity's default logger
 * whenever none is set. Every method except LogException attaches TAG to the message, so output
 * from the loaders shares one tag.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public class AsyncOperationLoaderDebug
{
    /// <summary>
    /// nameof yields only the simple name, so the tag is the text "AsyncOperationLoader".
    /// </summary>
    public const string TAG = nameof(AsyncOperationLoader);

    private static ILogger logger;

    public static ILogger Logger
    {
        get
        {
            // The fallback is checked on every read, so assigning null restores Unity's default
            // logger.
            return logger ?? Debug.unityLogger;
        }
        set
        {
            logger = value;
        }
    }

    public static void Log(object message)
    { 
        Logger.Log(TAG, message);
    }

    public static void Log(object message, Object context)
    {
        Logger.Log(TAG, message, context);
    }

    public static void Log(LogType logType, object message)
    {
        Logger.Log(logType, TAG, message);
    }

    public static void Log(LogType logType, object message, Object context)
    {
        Logger.Log(logType, TAG, message, context);
    }
    public static void LogError(object message)
    { 
        Logger.LogError(TAG, message);
    }

    public static void LogError(object message, Object context)
    {
        Logger.LogError(TAG, message, context);
    }
	
    /// <summary>
    /// Unlike the other methods, this passes no TAG.
    /// </summary>
    public static void LogException(Exception exception)
    { 
        Logger.LogException(exception);
    }
    
    public static void LogWarning(object message)
    { 
        Logger.LogWarning(TAG, message);
    }

    public static void LogWarning(object message, Object context)
    {
        Logger.LogWarning(TAG, message, context);
    }
}
