// Stand-in for RimWorld/Unity: the game's log, start-up hooks and save-data folder.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Verse
{
    public static class Log
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Message(string text)
        {
            Console.WriteLine(text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string text)
        {
            Console.WriteLine(text);
        }

        /// <summary>
        /// As in the game, an error also goes to Unity's log, whose callback sees Verse.Log on the stack.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string text)
        {
            Debug.LogError(text);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public static class LongEventHandler
    {
        /// <summary>
        /// The stand-in host runs no long event, so the action runs at once.
        /// </summary>
        public static void ExecuteWhenFinished(Action action)
        {
            action();
        }
    }

    public static class GenFilePaths
    {
        public static string SaveDataFolderPath
        {
            get
            {
                foreach (string arg in Environment.GetCommandLineArgs())
                {
                    if (arg.StartsWith("-savedatafolder=", StringComparison.OrdinalIgnoreCase))
                        return Path.GetFullPath(arg.Substring("-savedatafolder=".Length));
                }
                return Application.persistentDataPath;
            }
        }
    }
}
