/*
 * Mirrors RimWorld and Unity log output into a JSON Lines file called RimCrow_Realtime.log under
 * the save-data folder, and adds what it can learn about which mods and files are involved.
 * Harmony prefixes on Log.Error, Log.Warning and Log.Message, plus a threaded Unity log callback,
 * all feed CaptureObservedLog and then ProcessLog. ProcessLog splits any stack out of the text,
 * runs deep mod detection only on the main thread once long events have finished, and hands the
 * result to WriteLogWithContext. That method merges repeats by a normalized fingerprint and writes
 * under fileLock, at most once per second per fingerprint. Extra patches on def loading, patch
 * application and list validation record XML source data for other analyzers.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using UnityEngine;
using Verse;

namespace RimCrowCompanion
{
    public class RimCrowCompanionMod : Mod
    {
        // ==========================================
        // ⚙️ ① 设置变量定义
        // ==========================================
        private static RimCrowCompanionSettings settings;
        /// <summary>
        /// Taken from the mod's content pack name, or a fixed title when that is null, so the
        /// settings tab shows the mod's own name.
        /// </summary>
        private readonly string settingsCategoryName;
        /// <summary>
        /// Root folder for all output files. The constructor resolves it, and
        /// GetRuntimeDataRootPath resolves it again lazily if it is still blank when a caller asks.
        /// </summary>
        private static string dataRootPath;
        private static string logFilePath;
        private static string prevLogFilePath;
        /// <summary>
        /// Thread id recorded in the constructor. CanRunDeepAnalysis compares against it so
        /// reflection over game state runs only on that thread.
        /// </summary>
        private static int mainThreadId;
        /// <summary>
        /// Volatile because the Unity log callback can read it from other threads while a scheduled
        /// action sets it on the main thread.
        /// </summary>
        private static volatile bool deepAnalysisReady;
        /// <summary>
        /// Guards logCache and every append to the log file. The Unity callback and the game's own
        /// logging can reach them from different threads.
        /// </summary>
        private static readonly object fileLock = new object();

        // ==========================================
        // ⚡ ② 缓存与日志系统
        // ==========================================
        private static readonly MethodInfo GetStackTraceLogTypeMethod =
            typeof(UnityEngine.Application).GetMethod("GetStackTraceLogType", BindingFlags.Public | BindingFlags.Static);
        /// <summary>
        /// Looked up by name and invoked by reflection. When the lookup fails, the callers fall
        /// back to running their work immediately.
        /// </summary>
        private static readonly MethodInfo ExecuteWhenFinishedMethod =
            AccessTools.Method(typeof(LongEventHandler), "ExecuteWhenFinished", new Type[] { typeof(Action) });
        /// <summary>
        /// Reflection handle for the game's save-data folder property. It is the first source
        /// ResolveRuntimeDataRootPath tries.
        /// </summary>
        private static readonly PropertyInfo SaveDataFolderPathProperty =
            AccessTools.Property(typeof(GenFilePaths), "SaveDataFolderPath");
        /// <summary>
        /// Second source for the save-data root, called with an empty subfolder name.
        /// </summary>
        private static readonly MethodInfo FolderUnderSaveDataMethod =
            AccessTools.Method(typeof(GenFilePaths), "FolderUnderSaveData", new Type[] { typeof(string) });
        private static DateTime lastWriteTime = DateTime.MinValue;
        /// <summary>
        /// Matches a bracketed dotted identifier such as [author.modname], needing at least one
        /// dot. Group 1 holds the identifier without brackets.
        /// </summary>
        private static readonly Regex PackageIdRegex = new Regex(@"\[([a-zA-Z0-9\-_]+(?:\.[a-zA-Z0-9\-_]+)+)\]", RegexOptions.Compiled);
        /// <summary>
        /// Captures the word after "assembly name:" in any letter case. ProcessLog then matches it
        /// against the assemblies loaded by running mods.
        /// </summary>
        private static readonly Regex AssemblyNameRegex = new Regex(@"assembly name:\s*([a-zA-Z0-9\-_]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // 🚀 使用日志指纹缓存合并重复日志，降低 IO 开销
        private static Dictionary<string, LogCacheEntry> logCache = new Dictionary<string, LogCacheEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Once the cache holds more than this many fingerprints and a new one arrives, pending
        /// counts are flushed and the whole cache is cleared, not trimmed.
        /// </summary>
        private static readonly int MAX_CACHE_SIZE = 100;
        /// <summary>
        /// Normalization step 1: a hex literal such as 0x1F becomes &lt;HEX&gt;, so differing
        /// memory addresses share one fingerprint.
        /// </summary>
        private static readonly Regex HexAddressRegex = new Regex(@"0x[0-9a-fA-F]+", RegexOptions.Compiled);
        /// <summary>
        /// Normalization step 2: a token with an underscore that ends in digits keeps its prefix up
        /// to and including the underscore. Pawn_123 becomes Pawn_&lt;ID&gt;.
        /// </summary>
        private static readonly Regex RuntimeInstanceTokenRegex = new Regex(@"\b([A-Za-z][A-Za-z0-9]*_)[A-Za-z0-9]*\d+\b", RegexOptions.Compiled);
        /// <summary>
        /// Normalization step 3: any remaining run of digits becomes &lt;NUM&gt;. It runs after the
        /// hex and ID steps so that their digits are already gone.
        /// </summary>
        private static readonly Regex NumberRegex = new Regex(@"\d+", RegexOptions.Compiled);
        private static readonly Regex MultiWhitespaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// One row of the dedupe cache. It holds the first message seen for a fingerprint plus the
        /// context merged from later repeats. PendingCount counts repeats not yet written, and
        /// LastFlushTime starts the one-second window for the next aggregated write.
        /// </summary>
        private class LogCacheEntry
        {
            public string Fingerprint;
            public string Level;
            public string Message;
            public string Stack;
            public string InferredType;
            public HashSet<string> Mods;
            public List<string> Files;
            public int PendingCount;
            public DateTime LastFlushTime;
            public bool HasReliableStack;
        }

        // ==========================================
        // 🚀 初始化入口
        // ==========================================
        public RimCrowCompanionMod(ModContentPack content) : base(content)
        {
            // Held in a static field so the static Harmony callbacks can read it through the
            // Settings property.
            settings = GetSettings<RimCrowCompanionSettings>();
            settingsCategoryName = content?.Name ?? "RimCrow Companion";
            mainThreadId = Environment.CurrentManagedThreadId;
            deepAnalysisReady = false;

            // The paths must be set before InitializeLogFiles and before any ProcessLog call.
            // ShouldAdjustUnityStackTraceSettings just below can already write a line.
            dataRootPath = ResolveRuntimeDataRootPath();
            logFilePath = Path.Combine(dataRootPath, "RimCrow_Realtime.log");
            prevLogFilePath = Path.Combine(dataRootPath, "RimCrow_Realtime-prev.log");
            // Any problem here is only held at this point. It is reported after the hooks are
            // installed, once logging is fully wired.
            string logInitWarning = InitializeLogFiles();
            TryScheduleDeepAnalysisReady();

            // Raises the Unity stack trace level for errors and exceptions, so the threaded
            // callback receives script frames. This is skipped when another diagnostics mod is
            // detected.
            if (ShouldAdjustUnityStackTraceSettings())
            {
                EnsureStackTraceLogTypeAtLeastScriptOnly(LogType.Error);
                EnsureStackTraceLogTypeAtLeastScriptOnly(LogType.Exception);
            }

            // On exit, repeat counts still waiting inside their one-second window are written out.
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

            try
            {
                var harmony = new Harmony("com.rimcrow.companion.core");

                // Observer prefixes run last among prefixes and always return true, so the game's
                // own logging still happens.
                HarmonyMethod errPatch = CreateObserverHarmonyMethod(nameof(LogErrorPrefix));
                HarmonyMethod warnPatch = CreateObserverHarmonyMethod(nameof(LogWarningPrefix));
                HarmonyMethod msgPatch = CreateObserverHarmonyMethod(nameof(LogMessagePrefix));

                harmony.Patch(AccessTools.Method(typeof(Log), "Error", new[] { typeof(string) }), prefix: errPatch);
                harmony.Patch(AccessTools.Method(typeof(Log), "Warning", new[] { typeof(string) }), prefix: warnPatch);
                harmony.Patch(AccessTools.Method(typeof(Log), "Message", new[] { typeof(string) }), prefix: msgPatch);

                MethodInfo defFromNode = AccessTools.Method(typeof(DirectXmlLoader), "DefFromNode");

                // Looked up by name, since the type may not exist in every game build. Its method
                // is patched only when it is found.
                var newLoaderType = AccessTools.TypeByName("Verse.DirectXmlToObjectNew");

                MethodInfo defFromNodeNew = newLoaderType != null
                    ? AccessTools.Method(newLoaderType, "DefFromNodeNew")
                    : null;
                // The prefix pushes source context and the finalizer pops it. The pair is applied
                // together to both def loaders so each push has a matching pop.
                HarmonyMethod trackPrefix = new HarmonyMethod(typeof(RimCrowCompanionMod), nameof(Prefix_DefFromNode));
                HarmonyMethod trackFinalizer = new HarmonyMethod(typeof(RimCrowCompanionMod), nameof(Finalizer_DefFromNode));

                MethodInfo applyPatches = AccessTools.Method(typeof(LoadedModManager), "ApplyPatches");

                MethodInfo validateListNode = AccessTools.Method(typeof(DirectXmlToObject), "ValidateListNode");

                // Each optional patch is applied only when its target was found, so a missing game
                // method skips that one hook instead of failing the rest.
                if (defFromNode != null)
                    harmony.Patch(defFromNode, prefix: trackPrefix, finalizer: trackFinalizer);

                if (defFromNodeNew != null)
                    harmony.Patch(defFromNodeNew, prefix: trackPrefix, finalizer: trackFinalizer);

                if (applyPatches != null)
                    harmony.Patch(applyPatches, prefix: CreateObserverHarmonyMethod(nameof(Prefix_ApplyPatches)));

                if (validateListNode != null)
                {
                    harmony.Patch(
                        validateListNode,
                        postfix: new HarmonyMethod(typeof(RimCrowCompanionMod), nameof(Postfix_ValidateListNode))
                    );
                }

                ProcessLog("INFO", "[RimCrow Companion] 深度智能诊断 Hook 注入成功！", "", false);
                if (!string.IsNullOrEmpty(logInitWarning))
                    ProcessLog("WARNING", "[RimCrow Companion] 日志初始化时发生异常，已使用降级策略: " + logInitWarning, "", false);
            }
            catch (Exception e)
            {
                ProcessLog("ERROR", "[RimCrow Companion] 深度 Hook 失败: " + e.Message, e.StackTrace, false);
            }

            // Subscribed outside the try block, so engine errors are still captured even when one
            // of the Harmony patches throws.
            Application.logMessageReceivedThreaded += OnUnityLogMessage;
        }

        /// <summary>
        /// Lazily recovers the settings from the loaded mod when the static field is null, and
        /// otherwise falls back to defaults. The result is cached, so later reads reuse the same
        /// instance.
        /// </summary>
        internal static RimCrowCompanionSettings Settings
        {
            get
            {
                RimCrowCompanionSettings currentSettings = settings
                    ?? LoadedModManager.GetMod<RimCrowCompanionMod>()?.GetSettings<RimCrowCompanionSettings>()
                    ?? new RimCrowCompanionSettings();
                settings = currentSettings;
                return currentSettings;
            }
        }

        /// <summary>
        /// Keeps a stored level within the 0 to 2 slider range. A value of -3 becomes Info, 1 is
        /// cast directly, and 7 becomes Error.
        /// </summary>
        internal static RimCrowLogOutputLevel ClampLogOutputLevel(int value)
        {
            return value <= 0
                ? RimCrowLogOutputLevel.Info
                : value >= 2
                    ? RimCrowLogOutputLevel.Error
                    : (RimCrowLogOutputLevel)value;
        }

        /// <summary>
        /// Compares against the user's minimum. With "warning and above" chosen, an INFO line
        /// scores lower and is dropped before any work is done.
        /// </summary>
        private static bool ShouldWriteLevel(string level)
        {
            int severity = GetLevelSeverity(level);
            int minimum = (int)Settings.minimumLogOutputLevel;
            return severity >= minimum;
        }

        /// <summary>
        /// Case-insensitive, and any unrecognized level string counts as Info.
        /// </summary>
        private static int GetLevelSeverity(string level)
        {
            if (string.Equals(level, "ERROR", StringComparison.OrdinalIgnoreCase))
                return (int)RimCrowLogOutputLevel.Error;
            if (string.Equals(level, "WARNING", StringComparison.OrdinalIgnoreCase))
                return (int)RimCrowLogOutputLevel.Warning;
            return (int)RimCrowLogOutputLevel.Info;
        }

        private static string GetLogLevelLabel(RimCrowLogOutputLevel level)
        {
            switch (level)
            {
                case RimCrowLogOutputLevel.Error:
                    return "仅错误";
                case RimCrowLogOutputLevel.Warning:
                    return "警告及以上";
                default:
                    return "信息及以上";
            }
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listingStandard = new Listing_Standard();
            listingStandard.Begin(inRect);

            // Each checkbox writes straight into a settings field by ref. The game persists these
            // values through its normal mod settings save.
            listingStandard.CheckboxLabeled("启用高成本 Assembly 扫描", ref Settings.enableAssemblyScan, "会额外遍历已加载程序集并尝试发现反射/IL 层面的潜在错误。启动期更慢，也更容易产生日志噪声。");
            listingStandard.CheckboxLabeled("诊断日志独立窗口", ref Settings.DiagnosticLogWindowEnabled, "开启后，游戏内弹窗会自动切换到实时日志界面，并支持按等级过滤。");
            listingStandard.CheckboxLabeled("自动暂停游戏", ref Settings.DiagnosticLogWindowAutoPause, "所有传入的游戏内 UI 都会暂停游戏。这不同于游戏自带的报错/警告警报暂停。");
            listingStandard.GapLine();

            listingStandard.Label("最低日志输出等级: " + GetLogLevelLabel(Settings.minimumLogOutputLevel));
            // The slider returns a float, so it is rounded to the nearest whole level and clamped
            // before being stored back as the enum.
            float sliderValue = listingStandard.Slider((float)Settings.minimumLogOutputLevel, 0f, 2f);
            Settings.minimumLogOutputLevel = ClampLogOutputLevel(Mathf.RoundToInt(sliderValue));
            listingStandard.Label("信息及以上 = 记录 INFO / WARNING / ERROR");
            listingStandard.Label("警告及以上 = 仅记录 WARNING / ERROR");
            listingStandard.Label("仅错误 = 仅记录 ERROR");

            listingStandard.End();
        }

        public override string SettingsCategory()
        {
            return settingsCategoryName;
        }

        private static HarmonyMethod CreateObserverHarmonyMethod(string methodName)
        {
            return new HarmonyMethod(typeof(RimCrowCompanionMod), methodName)
            {
                priority = Priority.Last
            };
        }

        /// <summary>
        /// Turns deep analysis on only after the game's current long events have finished. Until
        /// then, ProcessLog avoids touching mod lists and stack analysis. If the hook is missing or
        /// the invoke throws, deep analysis is enabled at once.
        /// </summary>
        private static void TryScheduleDeepAnalysisReady()
        {
            if (ExecuteWhenFinishedMethod == null)
            {
                deepAnalysisReady = true;
                return;
            }

            try
            {
                ExecuteWhenFinishedMethod.Invoke(null, new object[] { new Action(() => deepAnalysisReady = true) });
            }
            catch
            {
                deepAnalysisReady = true;
            }
        }

        /// <summary>
        /// Queues the action to run after the current long events finish. A null action does
        /// nothing, and without the hook, or if invoking it fails, the action runs synchronously.
        /// </summary>
        internal static void ExecuteAfterLongEvents(Action action)
        {
            if (action == null)
                return;

            if (ExecuteWhenFinishedMethod == null)
            {
                action();
                return;
            }

            try
            {
                ExecuteWhenFinishedMethod.Invoke(null, new object[] { action });
            }
            catch
            {
                action();
            }
        }

        /// <summary>
        /// Both conditions are required: startup must be far enough along, and the caller must be
        /// the thread that constructed the mod.
        /// </summary>
        internal static bool CanRunDeepAnalysis()
        {
            return deepAnalysisReady && Environment.CurrentManagedThreadId == mainThreadId;
        }

        /// <summary>
        /// The common entry point for all observed logs. A failure inside the analysis pipeline is
        /// redirected to TryWriteObserverFailure, so it never propagates into the game's Log call
        /// that triggered it.
        /// </summary>
        private static void CaptureObservedLog(string level, string text, string providedStack = null, bool forceShallow = false)
        {
            if (!ShouldWriteLevel(level))
                return;

            try
            {
                ProcessLog(level, text, providedStack, forceShallow);
            }
            catch (Exception observerEx)
            {
                TryWriteObserverFailure(level, text, providedStack, observerEx);
            }
        }

        private static string GetRuntimeDataRootPath()
        {
            if (string.IsNullOrWhiteSpace(dataRootPath))
                dataRootPath = ResolveRuntimeDataRootPath();

            return dataRootPath;
        }

        /// <summary>
        /// A blank file name returns the root folder itself. Otherwise the name is joined onto the
        /// root.
        /// </summary>
        internal static string GetDataDirectoryFilePath(string fileName)
        {
            return string.IsNullOrWhiteSpace(fileName)
                ? GetRuntimeDataRootPath()
                : Path.Combine(GetRuntimeDataRootPath(), fileName);
        }

        /// <summary>
        /// Tries the sources in a fixed order: the game's save-data property or method, then the
        /// command line, then Unity's persistent data path. The chosen value is made absolute when
        /// possible.
        /// </summary>
        private static string ResolveRuntimeDataRootPath()
        {
            string resolvedDataRoot =
                TryGetSaveDataRootFromVerse()
                ?? TryGetSaveDataRootFromCommandLine()
                ?? Application.persistentDataPath;

            return NormalizePath(resolvedDataRoot) ?? Application.persistentDataPath;
        }

        /// <summary>
        /// Each reflection attempt has its own catch, so a failure in the property lookup still
        /// lets the method lookup run. Null means neither produced a non-blank path.
        /// </summary>
        private static string TryGetSaveDataRootFromVerse()
        {
            try
            {
                if (SaveDataFolderPathProperty != null)
                {
                    string fromProperty = SaveDataFolderPathProperty.GetValue(null, null) as string;
                    if (!string.IsNullOrWhiteSpace(fromProperty))
                        return fromProperty;
                }
            }
            catch
            {
            }

            try
            {
                if (FolderUnderSaveDataMethod != null)
                {
                    string fromFunction = FolderUnderSaveDataMethod.Invoke(null, new object[] { string.Empty }) as string;
                    if (!string.IsNullOrWhiteSpace(fromFunction))
                        return fromFunction;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Accepts "-savedatafolder=Saves", "-savedatafolder:Saves", or the flag followed by a
        /// separate argument "Saves", matching the flag in any letter case.
        /// </summary>
        private static string TryGetSaveDataRootFromCommandLine()
        {
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length; i++)
                {
                    string arg = args[i];
                    if (string.IsNullOrWhiteSpace(arg))
                        continue;

                    if (!arg.StartsWith("-savedatafolder", StringComparison.OrdinalIgnoreCase))
                        continue;

                    string candidate = null;
                    if (arg.Length > "-savedatafolder".Length)
                    {
                        // A character other than = or : after the flag, as in "-savedatafolderX",
                        // leaves candidate null, so the next argument is tried instead.
                        char separator = arg["-savedatafolder".Length];
                        if (separator == '=' || separator == ':')
                            candidate = arg.Substring("-savedatafolder".Length + 1);
                    }

                    if (string.IsNullOrWhiteSpace(candidate) && i + 1 < args.Length)
                    {
                        string nextArg = args[i + 1];
                        // A following argument that begins with a dash is treated as another flag,
                        // not as the folder value.
                        if (!string.IsNullOrWhiteSpace(nextArg) && !nextArg.StartsWith("-", StringComparison.Ordinal))
                            candidate = nextArg;
                    }

                    candidate = NormalizePath(candidate);
                    if (!string.IsNullOrWhiteSpace(candidate))
                        return candidate;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Strips surrounding whitespace and quotes first, so a quoted command-line value like
        /// "\"Saves\"" resolves. If GetFullPath throws, the trimmed relative text is returned as
        /// is.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            string normalized = path.Trim().Trim('"');
            if (normalized.Length == 0)
                return null;

            try
            {
                return Path.GetFullPath(normalized);
            }
            catch
            {
                return normalized;
            }
        }

        /// <summary>
        /// Writes the original log together with a description of the exception that broke the
        /// pipeline. It calls WriteLogWithContext directly so the failing analysis is not
        /// re-entered. The stack counts as reliable only when the caller supplied one, and every
        /// error here is swallowed.
        /// </summary>
        private static void TryWriteObserverFailure(string level, string text, string providedStack, Exception ex)
        {
            try
            {
                StringBuilder stackBuilder = new StringBuilder();
                if (!string.IsNullOrWhiteSpace(providedStack))
                    stackBuilder.Append(providedStack.Trim());
                if (stackBuilder.Length > 0)
                    stackBuilder.Append("\n\n");

                stackBuilder.Append("[RimCrow Companion] Diagnostic pipeline failure: ");
                stackBuilder.Append(ex.GetType().FullName);
                stackBuilder.Append(": ");
                stackBuilder.Append(ex.Message);

                if (!string.IsNullOrWhiteSpace(ex.StackTrace))
                {
                    stackBuilder.Append("\n");
                    stackBuilder.Append(ex.StackTrace.Trim());
                }

                WriteLogWithContext(level, text ?? string.Empty, stackBuilder.ToString(), !string.IsNullOrWhiteSpace(providedStack), new HashSet<string>(StringComparer.Ordinal), new List<string>(), "ObserverFailure");
            }
            catch
            {
            }
        }

        /// <summary>
        /// When a known diagnostics mod is present, this returns false and leaves Unity's global
        /// stack trace settings alone.
        /// </summary>
        private static bool ShouldAdjustUnityStackTraceSettings()
        {
            if (ModCompatibilityDetector.HasKnownDiagnosticsMod())
            {
                ProcessLog("INFO", "[RimCrow Companion] 检测到其他诊断模组，跳过全局 StackTrace 设置以减少冲突。", "", false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Leaves Full untouched. Any other level, or a level that cannot be read, is set to
        /// ScriptOnly.
        /// </summary>
        private static void EnsureStackTraceLogTypeAtLeastScriptOnly(LogType logType)
        {
            try
            {
                StackTraceLogType? currentLevel = TryGetStackTraceLogType(logType);
                if (currentLevel.HasValue && currentLevel.Value == StackTraceLogType.Full)
                    return;

                Application.SetStackTraceLogType(logType, StackTraceLogType.ScriptOnly);
            }
            catch (Exception ex)
            {
                ProcessLog("WARNING", string.Format("[RimCrow Companion] 设置 {0} 的 StackTraceLogType 失败: {1}", logType, ex.Message), ex.StackTrace, false);
            }
        }

        /// <summary>
        /// Null means the getter is unavailable or failed, which the caller treats as "unknown, so
        /// set ScriptOnly".
        /// </summary>
        private static StackTraceLogType? TryGetStackTraceLogType(LogType logType)
        {
            if (GetStackTraceLogTypeMethod == null)
                return null;

            try
            {
                object result = GetStackTraceLogTypeMethod.Invoke(null, new object[] { logType });
                return result is StackTraceLogType traceType ? traceType : (StackTraceLogType?)null;
            }
            catch
            {
                return null;
            }
        }

        // ==========================================
        // ⭐️ ③ Harmony 铺开
        // ==========================================
        public static void Prefix_DefFromNode(XmlNode node, LoadableXmlAsset loadingAsset)
        {
            // Push runs before the null check, so every call is paired with the Pop in the
            // finalizer even when the asset or node is null.
            XmlSourceTracker.Push(loadingAsset, node);
            if (loadingAsset == null || node == null) return;

            // Uses the defName child element and falls back to the Name attribute, so abstract
            // parent defs that only carry Name are recorded as well.
            string defName = node["defName"]?.InnerText?.Trim();
            string parentName = node.Attributes?["ParentName"]?.Value?.Trim();
            if (string.IsNullOrEmpty(defName))
                defName = node.Attributes?["Name"]?.Value?.Trim();

            if (!string.IsNullOrEmpty(defName))
                DefSourceMap.Add(defName, loadingAsset, parentName);
        }
        /// <summary>
        /// Runs whether or not the loader threw, keeping the tracker stack balanced. Returning the
        /// same exception leaves propagation unchanged.
        /// </summary>
        public static Exception Finalizer_DefFromNode(Exception __exception)
        {
            XmlSourceTracker.Pop();
            return __exception;
        }

        /// <summary>
        /// Runs before the game applies XML patches, so patch sources are collected from the
        /// running mods first.
        /// </summary>
        public static void Prefix_ApplyPatches()
        {
            PatchSourceMap.CollectFromRunningMods();
        }

        /// <summary>
        /// Acts only on entries the game accepted. For KeyValuePair items, the key and value child
        /// elements are each recorded when their type is a Def. For a plain Def list, the entry's
        /// inner text is recorded against the list root.
        /// </summary>
        public static void Postfix_ValidateListNode(ref bool __result, XmlNode listEntryNode, XmlNode listRootNode, Type listItemType)
        {
            if (!__result || listEntryNode == null || listRootNode == null || listItemType == null) return;

            if (listItemType.IsGenericType && listItemType.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
            {
                Type[] genericArgs = listItemType.GetGenericArguments();
                Type keyType = genericArgs[0];
                Type valueType = genericArgs[1];

                if (GenTypes.IsDef(keyType))
                {
                    string keyText = listEntryNode["key"]?.InnerText;
                    if (!string.IsNullOrEmpty(keyText)) XmlBuckets.Add(keyText, listRootNode);
                }
                if (GenTypes.IsDef(valueType))
                {
                    string valueText = listEntryNode["value"]?.InnerText;
                    if (!string.IsNullOrEmpty(valueText)) XmlBuckets.Add(valueText, listRootNode);
                }
            }
            else if (GenTypes.IsDef(listItemType))
            {
                string defText = listEntryNode.InnerText;
                if (!string.IsNullOrEmpty(defText)) XmlBuckets.Add(defText, listRootNode);
            }
        }

        public static bool LogErrorPrefix(string text)
        {
            CaptureObservedLog("ERROR", text);
            return true;
        }
        public static bool LogWarningPrefix(string text)
        {
            CaptureObservedLog("WARNING", text);
            return true;
        }
        public static bool LogMessagePrefix(string text)
        {
            CaptureObservedLog("INFO", text);
            return true;
        }

        /// <summary>
        /// Unity can raise this on any thread. Entries are therefore forced shallow, and only
        /// error-like types are kept. Warnings and plain logs from Unity are ignored.
        /// </summary>
        private static void OnUnityLogMessage(string condition, string stackTrace, LogType type)
        {
            // 跳过经由 Verse.Log 转发的日志（已由 Harmony 前缀捕获），仅以浅层模式记录引擎错误与异常。
            if (stackTrace != null && stackTrace.Contains("Verse.Log:"))
                return;

            switch (type)
            {
                case LogType.Exception:
                case LogType.Error:
                case LogType.Assert:
                {
                    CaptureObservedLog("ERROR", condition, stackTrace, forceShallow: true);
                    break;
                }
            }
        }

        // ==========================================
        // ⭐️ ④ 深度情报融合与 [ModId] 核心补齐逻辑
        // ==========================================
        private static void ProcessLog(string level, string text, string providedStack = null, bool forceShallow = false)
        {
            // The level filter runs first, so a dropped level costs no parsing or analysis.
            if (!ShouldWriteLevel(level))
                return;

            if (text == null) text = "";
            string stack = providedStack ?? "";
            bool hasStack = !string.IsNullOrEmpty(stack);
            bool deepAnalysisAllowed = !forceShallow && CanRunDeepAnalysis();

            // Markers that start the stack-like part of a message. The earliest one found splits
            // the text. For example, "Exception ticking X\n  at Foo()" becomes the text "Exception
            // ticking X" and the stack "at Foo()".
            var patterns = new string[] { "\n[Ref ", "\n  at ", "\n(wrapper ", "\nPrefixes:", "\nTranspilers:", "\nstatic ", "\n---" };
            int minIdx = -1;
            foreach (var p in patterns)
            {
                int idx = text.IndexOf(p);
                if (idx != -1 && (minIdx == -1 || idx < minIdx))
                {
                    minIdx = idx;
                }
            }

            if (minIdx != -1)
            {
                string extracted = text.Substring(minIdx + 1).Trim();
                text = text.Substring(0, minIdx).Trim();
                // A stack extracted from the text goes before any stack passed in by the caller.
                stack = string.IsNullOrEmpty(stack) ? extracted : extracted + "\n" + stack;
                hasStack = !string.IsNullOrEmpty(stack);
            }

            // 若仍无堆栈，为 ERROR/WARNING 级别自动采集当前检测堆栈（跳过分析层帧）
            if (!hasStack && (level == "ERROR" || level == "WARNING"))
            {
                // Skips the two innermost frames, which belong to the logging path itself.
                // hasStack stays false, so this captured stack is neither analyzed for mods nor
                // marked reliable.
                stack = new System.Diagnostics.StackTrace(2, true).ToString();
            }

            var mods = new HashSet<string>();
            var files = new List<string>();
            string inferredType = "";

            // Stack analysis runs only for a stack that came from the text or the caller, and only
            // when deep analysis is allowed.
            if (deepAnalysisAllowed && hasStack && !string.IsNullOrEmpty(stack))
            {
                HashSet<string> stackKnownMods;
                ErrorAnalyzer.AnalyzeStackTraceText(stack, out stackKnownMods);
                foreach (string modId in stackKnownMods)
                    mods.Add(modId);
            }

            ILogEnrichmentData enrichmentData = null;
            if (deepAnalysisAllowed)
            {
                // The enrichment pipeline can add mod ids, related files and an inferred type. Its
                // type takes priority over the keyword checks further down.
                enrichmentData = LogEnricherPipeline.TryCollect(new LogCaptureContext
                {
                    Level = level,
                    Text = text,
                    StackText = stack
                });
            }

            if (enrichmentData != null)
            {
                foreach (string modId in enrichmentData.GetInvolvedModIds())
                    mods.Add(modId);
                foreach (string relatedFile in enrichmentData.GetRelatedFiles())
                    files.Add(relatedFile);

                if (string.IsNullOrEmpty(inferredType))
                    inferredType = enrichmentData.InferredType;
            }

            // 🔍 [Strict Scan]：防御性扫描，如果上述流水线没捕获到 [modId]，在正文和堆栈中硬核扫描
            string contentToScan = hasStack ? text + "\n" + stack : text;
            IEnumerable<ModContentPack> packageCandidates = deepAnalysisAllowed
                ? LoadedModManager.RunningMods
                : null;

            if (packageCandidates != null)
            {
                foreach (Match idMatch in PackageIdRegex.Matches(contentToScan))
                {
                    // Lowercased before comparison, and kept only when it equals the id of a mod
                    // that is actually running, so arbitrary bracketed dotted words are not
                    // recorded.
                    string potentialId = idMatch.Groups[1].Value.ToLowerInvariant();
                    bool isKnownMod = packageCandidates.Any(m => string.Equals(RimCrowConstants.TryGetModId(m), potentialId, StringComparison.Ordinal));
                    if (isKnownMod)
                    {
                        mods.Add(potentialId);
                    }
                }

                // Only the first "assembly name:" match is used. Its owner is the first running
                // mod that loaded an assembly with that name, compared in any letter case.
                var asmMatch = AssemblyNameRegex.Match(contentToScan);
                if (asmMatch.Success)
                {
                    string asmName = asmMatch.Groups[1].Value;
                    ModContentPack owner = packageCandidates.FirstOrDefault(m =>
                        m?.assemblies?.loadedAssemblies != null &&
                        m.assemblies.loadedAssemblies.Any(a => a.GetName().Name.Equals(asmName, StringComparison.OrdinalIgnoreCase))
                    );
                    string ownerId = RimCrowConstants.TryGetModId(owner);
                    if (!string.IsNullOrEmpty(ownerId))
                    {
                        mods.Add(ownerId);
                    }
                }
            }

            // 🎯 推断诊断类型
            if (string.IsNullOrEmpty(inferredType))
            {
                // The first matching rule wins, in this order. For example, a text that starts
                // with "Config error in" and also mentions NullReferenceException is classed as
                // DefConfigError.
                if (text.StartsWith("Config error in")) inferredType = "DefConfigError";
                else if (text.Contains("cross-reference") || text.Contains("Could not resolve reference to object with loadID")) inferredType = "CrossRefError";
                else if (text.Contains("MissingMethodException") || text.Contains("ReflectionTypeLoadException") || text.Contains("TypeLoadException")) inferredType = "AssemblyConflict";
                else if (text.Contains("Exception ticking")) inferredType = "TickException";
                else if (text.Contains("Exception drawing")) inferredType = "DrawException";
                else if (text.Contains("NullReferenceException")) inferredType = "NullReference";
                else if (text.Contains("System.OutOfMemoryException") || text.Contains("Could not allocate memory")) inferredType = "OutOfMemory";
                else if (text.Contains("Failed to find any texture") || text.Contains("Could not load UnityEngine.Texture2D")) inferredType = "MissingTexture";
            }

            // 第一步：汇总所有探测到的 modId（堆栈分析、增强流水线、正文白名单扫描到的 PackageId 和程序集 owner）
            // 第二步：将模组名称拼装为完整的 [ModName] 前缀注入日志正文
            if (deepAnalysisAllowed && mods.Count > 0)
            {
                // Ids are shown by mod name when a running mod matches and as the raw id
                // otherwise, then sorted case-insensitively so the same set always gives the same
                // tag.
                IOrderedEnumerable<string> relatedModNames = mods
                    .Select(id =>
                    {
                        ModContentPack modPack = packageCandidates?.FirstOrDefault(x => string.Equals(RimCrowConstants.TryGetModId(x), id, StringComparison.Ordinal));
                        return modPack != null ? modPack.Name : id;
                    })
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase);

                var modTag = "[" + string.Join(", ", relatedModNames) + "]";

                // The tag is not added when the text already starts with it, so a message that
                // passes through again is not tagged twice.
                if (!text.StartsWith(modTag))
                {
                    text = modTag + " " + text;
                }
            }

            // Duplicate related files are removed before the entry is cached or written.
            WriteLogWithContext(level, text, stack, hasStack, mods, files.Distinct().ToList(), inferredType);
        }

        /// <summary>
        /// Level, inferred type and normalized message are joined with bars. "Pawn_123 at 0x1F
        /// failed 3 times" at ERROR with no type gives "error||pawn_&lt;id&gt; at &lt;hex&gt;
        /// failed &lt;num&gt; times".
        /// </summary>
        private static string BuildLogFingerprint(string level, string text, string inferredType)
        {
            string normalizedType = (inferredType ?? string.Empty).Trim().ToLowerInvariant();
            string normalizedLevel = (level ?? string.Empty).Trim().ToLowerInvariant();
            string normalizedText = NormalizeLogMessageForFingerprint(text);
            return $"{normalizedLevel}|{normalizedType}|{normalizedText}";
        }

        private static string NormalizeLogMessageForFingerprint(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return string.Empty;

            string normalized = message.Trim();
            normalized = HexAddressRegex.Replace(normalized, "<HEX>");
            normalized = RuntimeInstanceTokenRegex.Replace(normalized, "${1}<ID>");
            normalized = NumberRegex.Replace(normalized, "<NUM>");
            normalized = MultiWhitespaceRegex.Replace(normalized, " ");
            return normalized.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Merges a repeat into the cached entry. Mods and files are unioned, blank values are
        /// ignored, and an inferred type is filled in only when the entry had none. The cached
        /// message text stays as first seen.
        /// </summary>
        private static void MergeCacheEntry(LogCacheEntry entry, string stack, bool hasReliableStack, HashSet<string> mods, List<string> files, string inferredType)
        {
            if (entry == null)
                return;

            if (ShouldReplaceStack(entry.Stack, entry.HasReliableStack, stack, hasReliableStack))
            {
                entry.Stack = stack;
                entry.HasReliableStack = hasReliableStack;
            }

            if (entry.Mods == null)
                entry.Mods = new HashSet<string>();
            if (mods != null)
            {
                foreach (string modId in mods)
                {
                    if (!string.IsNullOrEmpty(modId))
                        entry.Mods.Add(modId);
                }
            }

            if (entry.Files == null)
                entry.Files = new List<string>();
            if (files != null)
            {
                foreach (string file in files)
                {
                    if (string.IsNullOrEmpty(file))
                        continue;

                    if (!entry.Files.Any(existing => string.Equals(existing, file, StringComparison.Ordinal)))
                        entry.Files.Add(file);
                }
            }

            if (string.IsNullOrEmpty(entry.InferredType) && !string.IsNullOrEmpty(inferredType))
                entry.InferredType = inferredType;
        }

        /// <summary>
        /// A blank incoming stack never replaces anything, and any stack replaces a blank one.
        /// Otherwise a reliable stack beats an unreliable one, and between equals the longer stack
        /// wins.
        /// </summary>
        private static bool ShouldReplaceStack(string existingStack, bool existingReliable, string incomingStack, bool incomingReliable)
        {
            if (string.IsNullOrWhiteSpace(incomingStack))
                return false;
            if (string.IsNullOrWhiteSpace(existingStack))
                return true;
            if (incomingReliable != existingReliable)
                return incomingReliable;
            return incomingStack.Length > existingStack.Length;
        }

        /// <summary>
        /// The level is checked again here because TryWriteObserverFailure calls this method
        /// directly, bypassing ProcessLog.
        /// </summary>
        private static void WriteLogWithContext(string level, string text, string stack, bool hasReliableStack, HashSet<string> mods, List<string> files, string inferredType)
        {
            if (!ShouldWriteLevel(level))
                return;

            try
            {
                lock (fileLock)
                {
                    string fingerprint = BuildLogFingerprint(level, text, inferredType);
                    LogCacheEntry cached;
                    // For a repeat, the count is raised, and an aggregated line is written once a
                    // second has passed since the last write. With repeats at 0.3, 0.6 and 1.1
                    // seconds, the one at 1.1 writes count 3.
                    if (logCache.TryGetValue(fingerprint, out cached))
                    {
                        MergeCacheEntry(cached, stack, hasReliableStack, mods, files, inferredType);
                        cached.PendingCount++;

                        if ((DateTime.Now - cached.LastFlushTime).TotalSeconds >= 1.0)
                        {
                            FlushToFile(cached.Level, cached.Message, cached.Stack, cached.PendingCount, cached.Mods, cached.Files, cached.InferredType);
                            cached.PendingCount = 0;
                            cached.LastFlushTime = DateTime.Now;
                        }
                    }
                    else
                    {
                        // At 101 cached fingerprints, waiting counts are written out first so that
                        // clearing the cache loses none of them.
                        if (logCache.Count > MAX_CACHE_SIZE)
                        {
                            FlushPendingCacheEntries_NoLock();
                            logCache.Clear();
                        }

                        var entry = new LogCacheEntry
                        {
                            Fingerprint = fingerprint,
                            Level = level,
                            Message = text,
                            Stack = stack,
                            Mods = mods != null ? new HashSet<string>(mods) : new HashSet<string>(),
                            Files = files != null ? files.Where(f => !string.IsNullOrEmpty(f)).Distinct().ToList() : new List<string>(),
                            InferredType = inferredType,
                            PendingCount = 0,
                            LastFlushTime = DateTime.Now,
                            HasReliableStack = hasReliableStack
                        };
                        // A first occurrence is written immediately with count 1. Its pending
                        // count starts at zero, so only later repeats build up.
                        logCache[fingerprint] = entry;
                        FlushToFile(level, text, stack, 1, mods, files, inferredType);
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// Copies the previous run's log to the -prev file and then truncates the current one. Each
        /// step catches its own failure, so one failure does not block the others. The result is
        /// the joined failure messages, or null when all steps succeeded.
        /// </summary>
        private static string InitializeLogFiles()
        {
            List<string> warnings = new List<string>();
            try
            {
                string dir = Path.GetDirectoryName(logFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                warnings.Add("create dir failed: " + ex.Message);
            }

            if (File.Exists(logFilePath))
            {
                try { File.Copy(logFilePath, prevLogFilePath, true); }
                catch (Exception ex)
                {
                    warnings.Add("backup copy failed: " + ex.Message);
                }
            }
            try
            {
                // FileMode.Create truncates an existing file. ReadWrite sharing lets other readers
                // keep the file open.
                using (var fs = new FileStream(logFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                }
            }
            catch (Exception ex)
            {
                warnings.Add("reset current log failed: " + ex.Message);
            }

            return warnings.Count > 0 ? string.Join(" | ", warnings) : null;
        }

        private static void FlushPendingCacheEntries()
        {
            lock (fileLock)
            {
                FlushPendingCacheEntries_NoLock();
            }
        }

        /// <summary>
        /// The caller must already hold fileLock. The cache eviction path in WriteLogWithContext
        /// calls this from inside the lock.
        /// </summary>
        private static void FlushPendingCacheEntries_NoLock()
        {
            foreach (var entry in logCache.Values)
            {
                if (entry.PendingCount <= 0)
                    continue;

                FlushToFile(entry.Level, entry.Message, entry.Stack, entry.PendingCount, entry.Mods, entry.Files, entry.InferredType);
                entry.PendingCount = 0;
                entry.LastFlushTime = DateTime.Now;
            }
        }

        private static void OnProcessExit(object sender, EventArgs e)
        {
            FlushPendingCacheEntries();
        }

        /// <summary>
        /// Appends one JSON object per line with timestamp, level, message, details, count and a
        /// context object holding related mod ids, related files and inferred type. The file is
        /// opened and closed on every write.
        /// </summary>
        private static void FlushToFile(string level, string text, string stack, int count, HashSet<string> mods, List<string> files, string inferredType)
        {
            if (!ShouldWriteLevel(level))
                return;
            if (count <= 0) return;

            string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            string escapedText = EscapeJson(text);
            string escapedStack = EscapeJson(stack);

            // Both collections are iterated directly, so callers pass non-null sets and lists.
            string modsJson = "[" + string.Join(",", mods.Select(m => "\"" + EscapeJson(m) + "\"")) + "]";
            string filesJson = "[" + string.Join(",", files.Select(f => "\"" + EscapeJson(f) + "\"")) + "]";

            string contextJson = "{\"relatedModIds\":" + modsJson + ",\"relatedFiles\":" + filesJson + ",\"inferredType\":\"" + EscapeJson(inferredType) + "\"}";

            string jsonLine = string.Format(
                "{{\"timestamp\":\"{0}\",\"level\":\"{1}\",\"message\":\"{2}\",\"details\":\"{3}\",\"count\":{4},\"context\":{5}}}",
                time, level, escapedText, escapedStack, count, contextJson
            );

            using (StreamWriter writer = File.AppendText(logFilePath))
            {
                writer.WriteLine(jsonLine);
                writer.Flush();
            }
            lastWriteTime = DateTime.Now;
        }

        /// <summary>
        /// Backslashes are escaped first so the backslashes added by later replacements are not
        /// doubled. Carriage returns are dropped, and newlines and tabs become escape sequences.
        /// Null or empty input gives an empty string.
        /// </summary>
        private static string EscapeJson(string str)
        {
            if (string.IsNullOrEmpty(str)) return "";
            return str.Replace("\\", "\\\\")
                      .Replace("\"", "\\\"")
                      .Replace("\n", "\\n")
                      .Replace("\r", "")
                      .Replace("\t", "\\t");
        }
    }
}
