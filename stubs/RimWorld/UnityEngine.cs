// Stand-in for RimWorld/Unity: the part of UnityEngine that RimCrow Companion and the example call.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Assert,
        Exception
    }

    public enum StackTraceLogType
    {
        ScriptOnly,
        Full
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceivedThreaded;

        private static readonly Dictionary<LogType, StackTraceLogType> stackTraceLogTypes = new Dictionary<LogType, StackTraceLogType>();

        public static string persistentDataPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "Ludeon Studios", "RimWorld by Ludeon Studios");

        /// <summary>
        /// A LogType that nothing has set starts at ScriptOnly, as in Unity (its player settings' default).
        /// </summary>
        public static StackTraceLogType GetStackTraceLogType(LogType logType)
        {
            lock (stackTraceLogTypes)
            {
                return stackTraceLogTypes.TryGetValue(logType, out StackTraceLogType stackTraceType) ? stackTraceType : StackTraceLogType.ScriptOnly;
            }
        }

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType)
        {
            lock (stackTraceLogTypes)
            {
                stackTraceLogTypes[logType] = stackTraceType;
            }
        }

        internal static void CallLogCallback(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Prints the message and hands it to the log callback with the calling stack in Unity's
        /// text form ("Type:Method (args)").
        /// </summary>
        public static void LogError(object message)
        {
            string condition = message?.ToString() ?? "Null";
            Console.WriteLine(condition);
            string stackTrace = string.Join("\n", new StackTrace().GetFrames().Select(frame => FormatFrame(frame.GetMethod()))) + "\n";
            Application.CallLogCallback(condition, stackTrace, LogType.Error);
        }

        private static string FormatFrame(MethodBase method)
        {
            if (method == null)
                return "(unknown method)";

            string args = "(" + string.Join(",", method.GetParameters().Select(p => p.ParameterType.Name)) + ")";
            // A patched method runs as a dynamic method that has no declaring type; its name carries
            // the original's type, as in "Verse.Log.Error_Patch1".
            if (method.DeclaringType == null)
            {
                int lastDot = method.Name.LastIndexOf('.');
                string owner = lastDot > 0 ? method.Name.Substring(0, lastDot) : method.Name;
                return "(wrapper dynamic-method) " + owner + ":" + method.Name + " " + args;
            }

            return method.DeclaringType.FullName + ":" + method.Name + " " + args;
        }
    }
}
