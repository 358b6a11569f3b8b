/*
 * Reuses VaM plugin compilations by patching ScriptCompiler.CompileFiles. Before a compile, a
 * SHA-256 key is built from the sources and references. If memory or a gzip file on disk has bytes
 * for that key, they are placed in the compiler as a successful result and VaM's compile is
 * skipped. On a miss, the key goes through Harmony state to the postfix. The postfix keeps the new
 * assembly and writes it to disk on a background task. Counters are guarded by one lock, reported
 * from OnFrame, and flushed by Shutdown after pending writes finish.
 */
using BepInEx;
using BepInEx.Logging;
using DynamicCSharp.Compiler;
using HarmonyLib;
using Microsoft.CSharp;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace VaMMorphOptimizer
{
    /// <summary>
    /// If the prefix returns false, Harmony skips the original CompileFiles but still runs the
    /// postfix; __state carries the prefix's CompileState to it.
    /// </summary>
    [HarmonyPatch(typeof(ScriptCompiler), "CompileFiles")]
    internal static class PluginCompileFilesPatch
    {
        private static bool Prefix(ScriptCompiler __instance, string[] sourceFiles, string[] extraReferences, ref bool __result, out PluginCompilationCache.CompileState __state)
        {
            return PluginCompilationCache.BeginCompile(__instance, "files", sourceFiles, extraReferences, ref __result, out __state);
        }

        /// <summary>
        /// After a cache hit or a bypass the state is null, so CompleteCompile returns at once.
        /// </summary>
        private static void Postfix(ScriptCompiler __instance, bool __result, PluginCompilationCache.CompileState __state)
        {
            PluginCompilationCache.CompleteCompile(__instance, __result, __state);
        }
    }

    internal static class PluginCompilationCache
    {
        /// <summary>
        /// Both values head every disk entry. FormatVersion is also hashed into the key, so
        /// changing it makes old entries unreachable.
        /// </summary>
        private const int Magic = 0x564D5043, FormatVersion = 1;
        private static readonly object Sync = new object();
        private static readonly FieldInfo ErrorsField = AccessTools.Field(typeof(ScriptCompiler), "errors");
        private static readonly FieldInfo WarningsField = AccessTools.Field(typeof(ScriptCompiler), "warnings");
        private static readonly FieldInfo AssemblyDataField = AccessTools.Field(typeof(ScriptCompiler), "assemblyData");
        private static readonly FieldInfo SymbolsDataField = AccessTools.Field(typeof(ScriptCompiler), "symbolsData");
        /// <summary>
        /// Keyed by the hex hash; bytes are cloned on the way in and out, so the stored arrays are
        /// never handed to the compiler.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> Assemblies = new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);
        /// <summary>
        /// Background disk writes, kept so Shutdown can wait on them; guarded by Sync.
        /// </summary>
        private static readonly List<Task> PendingWrites = new List<Task>();
        /// <summary>
        /// All guarded by Sync; the two _reported fields remember what OnFrame last logged.
        /// </summary>
        private static long _hits, _diskHits, _misses, _stored, _reportedHits, _reportedMisses;

        internal sealed class CompileState
        {
            internal string Key;
        }

        internal static bool BeginCompile(ScriptCompiler compiler, string kind, string[] sourceFiles, string[] extraReferences, ref bool result, out CompileState state)
        {
            state = null;
            // Returning true lets VaM compile normally; state stays null so nothing is stored
            // afterwards.
            if (!OptimizerState.IsEnabled || compiler == null || sourceFiles == null || sourceFiles.Length == 0) return true;
            try
            {
                string key = ComputeKey(kind, sourceFiles, extraReferences);
                bool fromDisk = false;
                // Memory is checked first, then disk. A disk entry is promoted into the dictionary
                // so later hits skip the file read.
                if (!Assemblies.TryGetValue(key, out byte[] assembly) && (assembly = ReadEntry(GetEntryPath(key), key)) != null)
                {
                    Assemblies.TryAdd(key, assembly);
                    fromDisk = true;
                }
                if (assembly == null)
                {
                    lock (Sync) _misses++;
                    // On a miss, the key travels to the postfix so the fresh result can be stored
                    // under it.
                    state = new CompileState { Key = key };
                    return true;
                }
                // Sets the compiler's private fields to look like a clean successful compile.
                // Symbols are null because only the assembly is kept.
                ErrorsField.SetValue(compiler, new string[0]);
                WarningsField.SetValue(compiler, new string[0]);
                AssemblyDataField.SetValue(compiler, (byte[])assembly.Clone());
                SymbolsDataField.SetValue(compiler, null);
                result = true;
                lock (Sync) { _hits++; if (fromDisk) _diskHits++; }
                // False makes Harmony skip VaM's own compile.
                return false;
            }
            catch (Exception ex)
            {
                // Any failure, such as a source file that can't be read while hashing, falls back
                // to a normal compile.
                MorphOptimizerPlugin.Log.LogWarning("Plugin compilation reuse skipped; VaM compiles the plugin: " + ex.Message);
                return true;
            }
        }

        internal static void CompleteCompile(ScriptCompiler compiler, bool result, CompileState state)
        {
            // Only successful compiles that started as a cache miss are stored.
            if (state == null || compiler == null || !result) return;
            try
            {
                byte[] assembly = compiler.AssemblyData;
                if (assembly == null || assembly.Length == 0) return;
                assembly = (byte[])assembly.Clone();
                // TryAdd fails if another compile already stored this key, so only the first
                // result schedules a disk write.
                if (!Assemblies.TryAdd(state.Key, assembly)) return;
                string path = GetEntryPath(state.Key);
                lock (Sync)
                {
                    _stored++;
                    // Finished tasks are pruned so the list doesn't grow over a session.
                    PendingWrites.RemoveAll(task => task.IsCompleted);
                    PendingWrites.Add(Task.Run(() => WriteEntry(path, state.Key, assembly)));
                }
            }
            catch (Exception ex)
            {
                MorphOptimizerPlugin.Log.LogWarning("Plugin compilation result was not kept: " + ex.Message);
            }
        }

        internal static void OnFrame()
        {
            long hits, diskHits, misses, stored;
            lock (Sync)
            {
                // Logs only when hits or misses changed since the last report; a change only in
                // stored or disk hits adds no line.
                if (_hits == _reportedHits && _misses == _reportedMisses) return;
                hits = _hits; diskHits = _diskHits; misses = _misses; stored = _stored;
                _reportedHits = hits; _reportedMisses = misses;
            }
            MorphOptimizerPlugin.Log.LogInfo("Plugin compilation reuse: hits=" + hits + ", disk-hits=" + diskHits + ", misses=" + misses + ", stored=" + stored + ".");
        }

        internal static void Shutdown()
        {
            Task[] pending;
            lock (Sync) { pending = PendingWrites.ToArray(); PendingWrites.Clear(); }
            try
            {
                // Waits at most 30 seconds; a task that faulted shows up here as an exception.
                if (!Task.WaitAll(pending, TimeSpan.FromSeconds(30))) MorphOptimizerPlugin.Log.LogWarning("Plugin compilation cache writes did not finish before shutdown.");
            }
            catch (Exception ex)
            {
                MorphOptimizerPlugin.Log.LogWarning("Plugin compilation cache writes failed: " + ex.Message);
            }
            // Logs a final report of counters that changed since the last one.
            OnFrame();
        }

        // Kind, each source's content, the reference list and VaM's own build.
        private static string ComputeKey(string kind, string[] sourceFiles, string[] extraReferences)
        {
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(buffer, Encoding.UTF8))
            {
                // Hashing the format version and the module version id of VaM's compiler assembly
                // gives new keys when either changes.
                writer.Write(FormatVersion);
                writer.Write(typeof(ScriptCompiler).Assembly.ManifestModule.ModuleVersionId.ToByteArray());
                writer.Write(kind ?? string.Empty);
                writer.Write(sourceFiles.Length);
                foreach (string file in sourceFiles)
                {
                    // File contents are length-prefixed, so bytes can't slide between files, and
                    // file order changes the key. References are hashed as path strings, not
                    // contents.
                    byte[] text = File.ReadAllBytes(file);
                    writer.Write(text.Length);
                    writer.Write(text);
                }
                string[] references = extraReferences ?? new string[0];
                writer.Write(references.Length);
                foreach (string reference in references) writer.Write(reference ?? string.Empty);
                writer.Flush();
                // The 32-byte hash becomes 64 uppercase hex characters once the dashes are
                // removed.
                using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(buffer.ToArray())).Replace("-", string.Empty);
            }
        }

        private static byte[] ReadEntry(string path, string key)
        {
            if (!File.Exists(path)) return null;
            try
            {
                using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (GZipStream zip = new GZipStream(stream, CompressionMode.Decompress))
                using (BinaryReader reader = new BinaryReader(zip))
                {
                    // Rejects files with another header, an older format or a different key.
                    if (reader.ReadInt32() != Magic || reader.ReadInt32() != FormatVersion || reader.ReadString() != key) return null;
                    int length = reader.ReadInt32();
                    byte[] assembly = reader.ReadBytes(length);
                    // Accepts only a non-empty body of exactly the stated length with nothing
                    // after it. A truncated file yields fewer bytes, and the method returns null.
                    return length > 0 && assembly.Length == length && zip.ReadByte() < 0 ? assembly : null;
                }
            }
            catch (Exception ex)
            {
                MorphOptimizerPlugin.Log.LogWarning("Plugin compilation cache entry ignored: " + ex.Message);
                return null;
            }
        }

        private static void WriteEntry(string path, string key, byte[] assembly)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writes to a temp file, then swaps it in, so a reader never opens a half-written
                // entry.
                string temp = path + ".tmp";
                using (FileStream stream = File.Open(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (GZipStream zip = new GZipStream(stream, CompressionMode.Compress))
                using (BinaryWriter writer = new BinaryWriter(zip))
                {
                    writer.Write(Magic);
                    writer.Write(FormatVersion);
                    writer.Write(key);
                    writer.Write(assembly.Length);
                    writer.Write(assembly);
                }
                // File.Move fails when the target exists, so Replace is used in that case.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            catch (Exception ex)
            {
                MorphOptimizerPlugin.Log.LogWarning("Plugin compilation cache write failed: " + ex.Message);
            }
        }

        private static string GetEntryPath(string key)
        {
            string cachePath = Paths.CachePath;
            // With no BepInEx cache path set, a cache folder under the BepInEx root is used
            // instead.
            if (string.IsNullOrEmpty(cachePath)) cachePath = Path.Combine(Paths.BepInExRootPath, "cache");
            return Path.Combine(Path.Combine(Path.Combine(cachePath, "VaMLeanCore"), "plugin-compilation-v1"), key + ".dll.gz");
        }
    }
}
