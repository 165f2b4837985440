/*
 * Test support that builds a throwaway game layout and runs the example host as a child process. A
 * Game instance owns one temporary root. Mod writes mod folders under it, and SaveDir receives the
 * realtime log and the settings. Run starts dotnet on the example host with that save folder, the
 * repo root and any extra folders or options, and feeds the given text to the host as its game log
 * on standard input. Log then parses the written file line by line into LogLine objects, so tests
 * call Mod and EmitAssembly first, then Run, then Log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json;
using Xunit;

namespace RimCrowCompanion.Tests
{
    /// <summary>
    /// One game: mod folders and a save-data folder in a new temporary folder, started through the
    /// example host with the repo root as RimCrow Companion's own mod folder, loaded first.
    /// </summary>
    internal sealed class Game
    {
        /// <summary>
        /// Resolved once per test process by walking up from the output directory, and shared by
        /// every Game.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();

        /// <summary>
        /// Mirrors the tests' output path under the example folder: the part of
        /// AppContext.BaseDirectory below the tests folder, such as bin/Debug plus the target
        /// folder, is appended to the example folder, so both projects must be built with the same
        /// layout.
        /// </summary>
        private static readonly string ExampleDll = Path.Combine(
            RepoRoot, "example", Path.GetRelativePath(Path.Combine(RepoRoot, "tests"), AppContext.BaseDirectory), "example.dll");

        /// <summary>
        /// Each Game gets a fresh folder with the rimcrow- prefix, so different tests never share
        /// save data; the folder is not deleted here.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("rimcrow-").FullName;

        public string SaveDir => Path.Combine(Root, "save");

        public string LogPath => Path.Combine(SaveDir, "RimCrow_Realtime.log");

        /// <summary>
        /// The settings file name is built from the repo root's folder name, so it must match how
        /// the host names the config of the mod loaded from that folder.
        /// </summary>
        public string SettingsPath => Path.Combine(SaveDir, "Config", "Mod_" + Path.GetFileName(RepoRoot) + "_RimCrowCompanionMod.xml");

        /// <summary>
        /// Makes a mod folder with its About/About.xml and the files given as path, contents, ...
        /// </summary>
        public string Mod(string name, string packageId, params string[] pathsAndContents)
        {
            // Spaces are stripped only from the folder name, and About.xml keeps them, so "Frame
            // Mod" lives in FrameMod but is still named "Frame Mod".
            string dir = Path.Combine(Root, name.Replace(" ", ""));
            // Name and packageId are pasted in without escaping, so they must not contain XML
            // special characters.
            Write(Path.Combine(dir, "About", "About.xml"), "<ModMetaData><name>" + name + "</name><packageId>" + packageId + "</packageId></ModMetaData>");
            // Pairs are read as path then contents, so the array must hold an even number of
            // strings.
            for (int i = 0; i < pathsAndContents.Length; i += 2)
                Write(Path.Combine(dir, pathsAndContents[i]), pathsAndContents[i + 1]);
            return dir;
        }

        /// <summary>
        /// Starts the game on the given mod folders and options with gameLog as its standard input,
        /// and returns what it printed.
        /// </summary>
        public string Run(string gameLog, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add(ExampleDll);
            // The save folder option comes first, then the repo root as the first mod folder, then
            // the caller's args, which may mix mod folders and host options such as --settings.
            start.ArgumentList.Add("-savedatafolder=" + SaveDir);
            start.ArgumentList.Add(RepoRoot);
            foreach (string arg in args)
                start.ArgumentList.Add(arg);

            using (Process process = Process.Start(start))
            {
                // Standard error is drained asynchronously before input is written and output is
                // read, so a child that fills the error pipe cannot stall while the test waits on
                // standard output.
                var errors = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(gameLog);
                // Closing input marks the end of the game log for the host.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit fails the test, with both streams as the message.
                Assert.True(process.ExitCode == 0, output + errors.Result);
                return output;
            }
        }

        public List<LogLine> Log()
        {
            // Every line of the log file must be one complete JSON object; a blank or partial line
            // makes Parse throw.
            return File.ReadAllLines(LogPath).Select(line => new LogLine(JsonDocument.Parse(line).RootElement)).ToList();
        }

        public static void Write(string path, string contents)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, contents);
        }

        /// <summary>
        /// Writes an assembly named after its file that holds one public static class, with one
        /// static method that calls the given method, if any.
        /// </summary>
        public static MethodInfo EmitAssembly(string path, string typeName, string methodName = null, MethodInfo call = null)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            // The core library's assembly is given as the source of core types when the assembly
            // is saved.
            PersistedAssemblyBuilder assembly = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
            // Public, abstract and sealed together are how a static class is encoded.
            TypeBuilder type = assembly.DefineDynamicModule(name).DefineType(typeName, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            MethodBuilder method = null;
            if (methodName != null)
            {
                // The method takes no parameters and returns void, and its body is only the
                // optional call followed by ret, so any call target must also take no arguments
                // and return nothing.
                method = type.DefineMethod(methodName, MethodAttributes.Public | MethodAttributes.Static);
                ILGenerator il = method.GetILGenerator();
                if (call != null)
                    il.Emit(OpCodes.Call, call);
                il.Emit(OpCodes.Ret);
            }
            type.CreateType();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            assembly.Save(path);
            // Returns the MethodBuilder, or null when no method name is given; the result can be
            // passed as call to a later EmitAssembly, so one emitted assembly references another.
            return method;
        }

        private static string FindRepoRoot()
        {
            string dir = AppContext.BaseDirectory;
            // Climbs one folder at a time until the solution file is found; trimming the trailing
            // separator makes GetDirectoryName drop a whole folder rather than only the slash.
            while (!File.Exists(Path.Combine(dir, "RimCrowCompanion.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }

    /// <summary>
    /// One JSON line of RimCrow_Realtime.log.
    /// </summary>
    internal sealed class LogLine
    {
        /// <summary>
        /// Every property read here is required, and GetProperty throws when one is missing.
        /// </summary>
        public LogLine(JsonElement line)
        {
            Level = line.GetProperty("level").GetString();
            Message = line.GetProperty("message").GetString();
            Details = line.GetProperty("details").GetString();
            Count = line.GetProperty("count").GetInt32();
            JsonElement context = line.GetProperty("context");
            // Mods and Files keep the array order of the log, which tests compare directly.
            Mods = context.GetProperty("relatedModIds").EnumerateArray().Select(id => id.GetString()).ToList();
            Files = context.GetProperty("relatedFiles").EnumerateArray().Select(file => file.GetString()).ToList();
            Type = context.GetProperty("inferredType").GetString();
        }

        public string Level { get; }
        public string Message { get; }
        public string Details { get; }
        public int Count { get; }
        public List<string> Mods { get; }
        public List<string> Files { get; }
        public string Type { get; }
    }
}
