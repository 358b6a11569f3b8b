/*
 * Builds VaM's per-package JSON cache files in parallel, before the game would generate them on
 * demand. A snapshot of accepted packages is sorted largest first and queued. A configurable
 * number of worker threads each take a package from the queue. Each worker skips the package when
 * its meta file already records the same size; otherwise it streams every .vmi and .vam zip entry
 * into one JSON object, writes it to temp files and moves them into place. Workers share one
 * PackageJsonBuildState, with one lock for the queue and another for the counters, the collected
 * morph descriptors and the failure messages. After all threads join, the morph descriptor index
 * is seeded from the collected descriptors only when every package was freshly built and none
 * failed; otherwise it is prepared through its own path.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ICSharpCode.SharpZipLib.Zip;
using MVR.FileManagement;
using SimpleJSON;

namespace VaMMorphOptimizer
{
    internal static class ParallelPackageJsonCacheBuilder
    {
        private static readonly object PreparationLock = new object();
        /// <summary>
        /// The flag is set before any work starts, so a concurrent second caller returns at once
        /// without waiting for the first run to finish, and a failed run is not retried until Reset
        /// clears it.
        /// </summary>
        private static bool _prepared;

        internal static void PrepareAcceptedPackages()
        {
            // Unlocked fast path; the locked re-check below decides which caller runs.
            if (!OptimizerState.IsEnabled || _prepared)
                return;

            lock (PreparationLock)
            {
                if (_prepared)
                    return;

                _prepared = true;
            }

            if (!CacheManager.CachingEnabled)
            {
                MorphOptimizerPlugin.Log.LogInfo(
                    "Parallel package JSON preparation skipped because VaM caching is disabled.");
                // No cache files are written in this case, and the index is prepared with false
                // instead.
                PersistentMorphDescriptorIndex.Prepare(false);
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            try
            {
                var packages = SnapshotAcceptedPackages();
                var workerCount = ResolveWorkerCount();
                // Caps the threads at the package count, e.g. 8 configured with 3 packages gives 3
                // threads; with zero packages the resolved count stays, and those threads find the
                // queue empty and exit.
                if (packages.Count > 0)
                    workerCount = Math.Min(workerCount, packages.Count);

                var outputDirectory = CacheManager.GetPackageJSONCacheDir();
                Directory.CreateDirectory(outputDirectory);

                var shared = new PackageJsonBuildState
                {
                    OutputDirectory = outputDirectory
                };
                // The queue keeps the snapshot's order, largest package first.
                for (var i = 0; i < packages.Count; i++)
                    shared.Queue.Enqueue(packages[i]);

                MorphOptimizerPlugin.Log.LogInfo(
                    "Parallel package JSON preparation started: packages=" +
                    packages.Count + ", workers=" + workerCount + ".");

                var threads = new Thread[workerCount];
                for (var i = 0; i < threads.Length; i++)
                {
                    threads[i] = new Thread(Worker)
                    {
                        IsBackground = false,
                        Name = "VaM-JSON-Builder-" + (i + 1)
                    };
                    threads[i].Start(shared);
                }

                // Join blocks the caller until the queue is drained, so the counters read below
                // are final.
                for (var i = 0; i < threads.Length; i++)
                    threads[i].Join();

                stopwatch.Stop();
                MorphOptimizerPlugin.Log.LogInfo(
                    "Parallel package JSON preparation completed: packages=" + packages.Count +
                    ", built=" + shared.Built +
                    ", existing=" + shared.Existing +
                    ", failed=" + shared.Failed +
                    ", output-bytes=" + shared.OutputBytes +
                    ", elapsed-ms=" + stopwatch.Elapsed.TotalMilliseconds.ToString("F1") + ".");
                // At most 20 messages are kept, while Failed counts every failure.
                for (var i = 0; i < shared.FailureMessages.Count; i++)
                    MorphOptimizerPlugin.Log.LogWarning(shared.FailureMessages[i]);
                if (shared.Failed != 0)
                    MorphOptimizerPlugin.Log.LogWarning(shared.Failed +
                        " package JSON caches will fall back to VaM's original on-demand generation.");
                // A package whose cache already matched adds no descriptor, so 10 packages with 9
                // built and 1 existing gives 9 != 10, and the index falls back to Prepare(true)
                // rather than using a partial list.
                if (shared.Failed == 0 && shared.MorphPackages.Count == packages.Count)
                {
                    PersistentMorphDescriptorIndex.PrepareFromPackageBuild(shared.MorphPackages);
                }
                else
                {
                    PersistentMorphDescriptorIndex.Prepare(true);
                }
            }
            catch (Exception exception)
            {
                stopwatch.Stop();
                MorphOptimizerPlugin.Log.LogWarning(
                    "Parallel package JSON preparation failed after " +
                    stopwatch.Elapsed.TotalMilliseconds.ToString("F1") +
                    " ms; VaM on-demand fallback remains active: " + exception.Message);
                PersistentMorphDescriptorIndex.Prepare(true);
            }
        }

        // Each package refresh prepares the packages again, and the morph descriptor index is checked against them anew.
        internal static void Reset()
        {
            lock (PreparationLock)
                _prepared = false;
            PersistentMorphDescriptorIndex.Reset();
        }

        /// <summary>
        /// Skips null or simulated packages, packages with an empty uid or path, repeated uids
        /// (compared case-insensitively, first one kept) and files that are missing. Size and both
        /// write times are captured now so that BuildPackage can later detect a package that
        /// changed.
        /// </summary>
        private static List<PackageJsonBuildWork> SnapshotAcceptedPackages()
        {
            var packages = FileManager.GetPackages();
            var result = new List<PackageJsonBuildWork>(packages.Count);
            var uids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < packages.Count; i++)
            {
                var package = packages[i];
                if (package == null || package.IsSimulated || string.IsNullOrEmpty(package.Uid) ||
                    string.IsNullOrEmpty(package.FullPath) || !uids.Add(package.Uid))
                    continue;

                var file = new FileInfo(package.FullPath);
                if (!file.Exists)
                    continue;

                result.Add(new PackageJsonBuildWork
                {
                    Uid = package.Uid,
                    Path = file.FullName,
                    Length = file.Length,
                    LastWriteTime = file.LastWriteTime,
                    LastWriteTimeUtc = file.LastWriteTimeUtc
                });
            }

            // Descending by byte length, so the longest archives are taken from the queue first.
            result.Sort(delegate(PackageJsonBuildWork left, PackageJsonBuildWork right)
            {
                return right.Length.CompareTo(left.Length);
            });
            return result;
        }

        /// <summary>
        /// A null setting gives 4; 0 means half the processor count, kept within 1..64, e.g. 12
        /// cores give 6 and 1 core gives 1. Any other value outside 1..64, such as -1 or 100, logs
        /// a warning and uses 4.
        /// </summary>
        private static int ResolveWorkerCount()
        {
            var count = MorphOptimizerPlugin.CacheBuilderThreads == null
                ? 4
                : MorphOptimizerPlugin.CacheBuilderThreads.Value;
            if (count == 0)
            {
                count = Math.Min(64, Math.Max(1, Environment.ProcessorCount / 2));
            }

            if (count < 1 || count > 64)
            {
                MorphOptimizerPlugin.Log.LogWarning(
                    "CacheBuilder.Threads=" + count + " is outside 0-64; using 4 workers.");
                count = 4;
            }
            return count;
        }

        private static void Worker(object value)
        {
            var shared = (PackageJsonBuildState)value;
            while (true)
            {
                PackageJsonBuildWork package;
                lock (shared.QueueLock)
                {
                    // Leaving the loop also releases the lock, because break exits the lock block.
                    if (shared.Queue.Count == 0)
                        break;
                    package = shared.Queue.Dequeue();
                }

                long outputBytes = 0;
                try
                {
                    IndexedMorphPackage morphPackage;
                    var built = BuildPackage(package, shared.OutputDirectory, out outputBytes, out morphPackage);
                    lock (shared.ResultLock)
                    {
                        // BuildPackage returning false means the cache already matched, which is
                        // counted as Existing.
                        if (built)
                        {
                            shared.Built++;
                            shared.OutputBytes += outputBytes;
                            if (morphPackage != null)
                                shared.MorphPackages.Add(morphPackage);
                        }
                        else
                        {
                            shared.Existing++;
                        }
                    }
                }
                catch (Exception exception)
                {
                    lock (shared.ResultLock)
                    {
                        shared.Failed++;
                        if (shared.FailureMessages.Count < 20)
                            shared.FailureMessages.Add("Parallel package JSON build failed for " +
                                package.Uid + ": " + exception.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the existing cache matches, returns true after writing new files, and
        /// throws on any error; the out values are set only on the true path.
        /// </summary>
        private static bool BuildPackage(
            PackageJsonBuildWork package, string outputDirectory, out long outputBytes,
            out IndexedMorphPackage morphPackage)
        {
            outputBytes = 0;
            morphPackage = null;
            var jsonPath = Path.Combine(outputDirectory, package.Uid + ".vamcachejson");
            var metaPath = Path.Combine(outputDirectory, package.Uid + ".vamcachemeta");
            // Only the size is compared, so a package replaced by one of the same length counts as
            // already cached.
            if (CacheMatches(metaPath, jsonPath, package.Length))
                return false;

            // The process id and managed thread id make temp names distinct between workers and
            // between processes.
            var suffix = ".tmp." + Process.GetCurrentProcess().Id + "." +
                Thread.CurrentThread.ManagedThreadId;
            var tempJsonPath = jsonPath + suffix;
            var tempMetaPath = metaPath + suffix;
            var morphs = new List<IndexedMorphDescriptor>();
            try
            {
                var entryCount = 0;
                using (var rawInput = new FileStream(package.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var zip = new ZipFile(rawInput))
                using (var writer = new StreamWriter(tempJsonPath, false,
                    new UTF8Encoding(false), 1 << 16))
                {
                    // Output shape for two entries: {\n"a.vam":{...}\n,"b.vmi":{...}\n}; each
                    // member starts on a new line, and every member after the first is prefixed
                    // with a comma.
                    writer.Write('{');
                    foreach (ZipEntry entry in zip)
                    {
                        if (!entry.IsFile || !IsCacheJson(entry.Name))
                            continue;

                        string json;
                        using (var entryStream = zip.GetInputStream(entry))
                        using (var reader = new StreamReader(entryStream, Encoding.UTF8, true, 1 << 16))
                        {
                            json = reader.ReadToEnd();
                        }

                        // Every entry is parsed even when its raw text is copied, which checks it
                        // and supplies the node for the descriptor; a null result aborts the whole
                        // package, and the finally block removes the partial files.
                        var node = JSON.Parse(json);
                        if (node == null)
                            throw new InvalidDataException("Invalid JSON entry " + entry.Name);
                        IndexedMorphDescriptor descriptor;
                        // Only .vmi entries are offered as morph descriptors; if
                        // TryParseDescriptor returns false, the entry is simply not indexed.
                        if (entry.Name.EndsWith(".vmi", StringComparison.OrdinalIgnoreCase) &&
                            PersistentMorphDescriptorIndex.TryParseDescriptor(entry.Name, node, out descriptor))
                            morphs.Add(descriptor);

                        if (entryCount++ != 0)
                            writer.Write("\n,");
                        else
                            writer.Write('\n');
                        // Keys are written with forward slashes, whatever separator the archive
                        // used.
                        WriteJsonString(writer, entry.Name.Replace('\\', '/'));
                        writer.Write(':');
                        // Raw text is copied, trimmed, unless NeedsCanonicalSerialization asks for
                        // the parsed node to be re-serialized.
                        writer.Write(NeedsCanonicalSerialization(json)
                            ? node.ToString(string.Empty) : json.Trim());
                    }
                    writer.Write("\n}");
                }

                // The file is checked again after reading; a change in length or UTC write time
                // since the snapshot throws, which counts as a failure.
                var finalInfo = new FileInfo(package.Path);
                if (finalInfo.Length != package.Length ||
                    finalInfo.LastWriteTimeUtc != package.LastWriteTimeUtc)
                    throw new IOException("Package changed while cache was being generated");

                // Size is written with the invariant culture, because CacheMatches parses it back;
                // the date uses the current culture's default format and is not read by
                // CacheMatches.
                string meta = "{\n\"type\":\"json\",\n\"size\":\"" +
                    package.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "\",\n\"date\":\"" + EscapeJson(package.LastWriteTime.ToString()) + "\"\n}";
                File.WriteAllText(tempMetaPath, meta, new UTF8Encoding(false));
                // The JSON file is moved into place first and the meta file second.
                ReplaceFile(tempJsonPath, jsonPath);
                ReplaceFile(tempMetaPath, metaPath);
                outputBytes = new FileInfo(jsonPath).Length + new FileInfo(metaPath).Length;
                morphPackage = new IndexedMorphPackage
                {
                    Uid = package.Uid,
                    FullPath = Path.GetFullPath(package.Path).TrimEnd(
                        Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    Length = package.Length,
                    LastWriteUtcTicks = package.LastWriteTimeUtc.Ticks,
                    Morphs = morphs
                };
                return true;
            }
            finally
            {
                // After successful moves the temp files no longer exist, so this matters only on
                // failure, where it removes partial output.
                DeleteIfExists(tempJsonPath);
                DeleteIfExists(tempMetaPath);
            }
        }

        /// <summary>
        /// Both files must exist and the meta "size" must parse and equal length; any read or parse
        /// error yields false, so the package is rebuilt.
        /// </summary>
        internal static bool CacheMatches(string metaPath, string jsonPath, long length)
        {
            if (!File.Exists(metaPath) || !File.Exists(jsonPath))
                return false;
            try
            {
                var meta = JSON.Parse(File.ReadAllText(metaPath));
                long cachedSize;
                return meta != null && long.TryParse((string)meta["size"], out cachedSize) &&
                    cachedSize == length;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsCacheJson(string name)
        {
            return name.EndsWith(".vmi", StringComparison.OrdinalIgnoreCase) ||
                name.EndsWith(".vam", StringComparison.OrdinalIgnoreCase);
        }

        private static bool NeedsCanonicalSerialization(string json)
        {
            var end = json.Length - 1;
            while (end >= 0 && char.IsWhiteSpace(json[end]))
                end--;
            if (end < 0 || (json[end] != '}' && json[end] != ']'))
                return true;

            var inString = false;
            var escaped = false;
            // The loop stops one character early because it peeks at json[i + 1].
            for (var i = 0; i + 1 < json.Length; i++)
            {
                var current = json[i];
                if (inString)
                {
                    // Tracking escapes keeps an escaped quote from ending the string.
                    if (escaped) escaped = false;
                    else if (current == '\\') escaped = true;
                    else if (current == '"') inString = false;
                    continue;
                }
                if (current == '"')
                {
                    inString = true;
                    continue;
                }
                if (current == '/' && (json[i + 1] == '/' || json[i + 1] == '*'))
                    return true;
            }
            return false;
        }

        private static void WriteJsonString(TextWriter writer, string value)
        {
            writer.Write('"');
            writer.Write(EscapeJson(value));
            writer.Write('"');
        }

        private static string EscapeJson(string value)
        {
            var builder = new StringBuilder(value.Length + 8);
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < 32) builder.Append("\\u" + ((int)c).ToString("x4"));
                        else builder.Append(c);
                        break;
                }
            }
            return builder.ToString();
        }

        private static void ReplaceFile(string source, string destination)
        {
            // File.Move throws when the destination exists, so the old file is deleted first; the
            // two steps are not atomic together.
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(source, destination);
        }

        private static void DeleteIfExists(string path)
        {
            // Errors are swallowed so that cleanup in a finally block cannot replace the original
            // exception.
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
    /// <summary>
    /// A container of fields for one file entry, with paths in several forms plus write ticks and
    /// size; it has no behavior of its own.
    /// </summary>
    internal sealed class IndexedFile
    {
        internal string Path;
        internal string InternalPath;
        internal string Uid;
        internal string UidLowerInvariant;
        internal string EntryPath;
        internal string SlashPath;
        internal string FullPath;
        internal string FullSlashPath;
        internal string Name;
        internal string PackagedHidePath;
        internal string PackagedFlagPath;
        internal string FlagBasePath;
        internal string FavPath;
        internal string HidePath;
        internal long LastWriteTicks;
        internal long Size;
    }

    /// <summary>
    /// Fields only: license and date strings, reference options, text fields, content and
    /// dependency lists, and custom option flags.
    /// </summary>
    internal sealed class IndexedMetadata
    {
        internal string LicenseType;
        internal string SecondaryLicenseType;
        internal string EAEndYear;
        internal string EAEndMonth;
        internal string EAEndDay;
        internal int StandardReferenceVersionOption;
        internal int ScriptReferenceVersionOption;
        internal string Description;
        internal string Credits;
        internal string Instructions;
        internal string PromotionalLink;
        internal string ProgramVersion;
        internal List<string> Contents;
        internal List<string> Dependencies;
        internal List<string> MissingDependencies;
        internal bool HasMissingDependencies;
        internal bool HadReferenceIssues;
        internal Dictionary<string, bool> CustomOptions;
    }

    /// <summary>
    /// Fields only: the package path, its length and UTC write ticks, an indexable flag, its
    /// directory and file lists and its metadata.
    /// </summary>
    internal sealed class IndexedPackage
    {
        internal string FullPath;
        internal long Length;
        internal long LastWriteUtcTicks;
        internal bool IsIndexable;
        internal List<string> Directories;
        internal List<IndexedFile> Files;
        internal IndexedMetadata Metadata;
    }
}
