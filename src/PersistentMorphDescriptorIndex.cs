/*
 * Supplies DAZ morph metadata for morphs inside .var packages from a binary index, and falls back
 * to the normal import whenever the index cannot answer. Prepare uses a saved index if it still
 * matches the current package set and game assembly; otherwise it starts a background build from
 * the package JSON cache. PrepareFromPackageBuild instead accepts records captured while that
 * cache was generated. Each successful path writes the index file and publishes a flattened lookup
 * dictionary under Sync. The Harmony prefix at the end routes RuntimeImportMorph through
 * TryImport, which builds the DAZMorph from a descriptor, and OnFrame logs the hit counters once
 * activity settles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using HarmonyLib;
using MVR.FileManagement;
using SimpleJSON;
using UnityEngine;

namespace VaMMorphOptimizer
{
    internal static class PersistentMorphDescriptorIndex
    {
        /// <summary>
        /// Magic and FormatVersion are the first two Int32 values of the index file. ReadIndex
        /// rejects any file whose header differs, so a change to the record layout needs a new
        /// FormatVersion.
        /// </summary>
        private const int Magic = 0x564D4D49, FormatVersion = 1;
        private static readonly object Sync = new object();
        /// <summary>
        /// Maps "packageUid:/internal/path.vmi" to a descriptor, and null turns the fast path off.
        /// It is only ever replaced as a whole under Sync and never changed after publishing, so
        /// readers may use an entry after leaving the lock.
        /// </summary>
        private static Dictionary<string, IndexedMorphDescriptor> _morphs;
        /// <summary>
        /// Set at the start of Prepare or PrepareFromPackageBuild, whichever runs first. It stays
        /// set even when that attempt fails, so only Reset allows another attempt.
        /// </summary>
        private static bool _prepared;
        /// <summary>
        /// Fast-path counters, all guarded by Sync. _hitTicks sums the Stopwatch ticks spent in
        /// successful imports, _lastActivityTicks marks the latest hit, and _reportedHits is the
        /// hit count at the last OnFrame log.
        /// </summary>
        private static long _hits, _fallbacks, _hitTicks, _lastActivityTicks, _reportedHits;

        /// <summary>
        /// Tries a saved index that still validates, then a background build when allowBuild is
        /// true. The method returns without waiting for the build, so lookups fall back to the
        /// original import until BuildDeferred publishes its dictionary.
        /// </summary>
        internal static void Prepare(bool allowBuild)
        {
            if (!OptimizerState.IsEnabled) return;
            // The check and the set happen inside one lock, so two concurrent callers cannot both
            // start a load or a build.
            lock (Sync) { if (_prepared) return; _prepared = true; }
            Stopwatch timer = Stopwatch.StartNew();
            try
            {
                List<VarPackage> packages = SnapshotPackages();
                string path = GetIndexPath();
                if (TryLoad(path, packages, out Dictionary<string, IndexedMorphDescriptor> loaded))
                {
                    lock (Sync) _morphs = loaded;
                    MorphOptimizerPlugin.Log.LogInfo("Validated morph descriptor index: morphs=" + loaded.Count + ", elapsed-ms=" + timer.Elapsed.TotalMilliseconds.ToString("F1") + ".");
                    return;
                }
                if (!allowBuild)
                {
                    MorphOptimizerPlugin.Log.LogInfo("Morph descriptor index is unavailable and VaM caching is disabled; original morph metadata loading remains active.");
                    return;
                }
                // The thread receives the package snapshot and the index path, and no other code
                // here touches that list afterwards.
                Thread thread = new Thread(BuildDeferred) { IsBackground = true, Name = "VaM-Morph-Index-Background" };
                thread.Start(new DeferredMorphIndexBuild { Packages = packages, Path = path, Started = Stopwatch.GetTimestamp() });
                MorphOptimizerPlugin.Log.LogInfo("Morph descriptor index build started in the background for " + packages.Count + " packages.");
            }
            catch (Exception ex)
            {
                // Clearing _morphs keeps TryImport on the fallback path after any failure here.
                lock (Sync) _morphs = null;
                MorphOptimizerPlugin.Log.LogWarning("Morph descriptor index unavailable; original morph metadata loading remains active: " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts per-package records gathered while the package JSON cache was generated, so the
        /// cache files are not read a second time. The records are sorted in place and must
        /// describe exactly the current package set. They are written to disk before the lookup is
        /// published.
        /// </summary>
        internal static void PrepareFromPackageBuild(List<IndexedMorphPackage> records)
        {
            if (!OptimizerState.IsEnabled || records == null) return;
            lock (Sync) { if (_prepared) return; _prepared = true; }
            Stopwatch timer = Stopwatch.StartNew();
            try
            {
                List<VarPackage> packages = SnapshotPackages();
                // Sorting by Uid with the same comparison Build uses gives the written file the
                // same package order from either source.
                SortPackages(records);
                if (!Validate(records, packages)) throw new InvalidDataException("Package-cache descriptor capture did not match the accepted package set");
                Dictionary<string, IndexedMorphDescriptor> flattened = Flatten(records);
                WriteIndex(GetIndexPath(), records);
                lock (Sync) _morphs = flattened;
                MorphOptimizerPlugin.Log.LogInfo("Captured morph descriptor index during package JSON generation: packages=" + records.Count + ", morphs=" + flattened.Count + ", elapsed-ms=" + timer.Elapsed.TotalMilliseconds.ToString("F1") + ".");
            }
            catch (Exception ex)
            {
                lock (Sync) _morphs = null;
                MorphOptimizerPlugin.Log.LogWarning("Package-cache morph descriptor capture was rejected; original morph metadata loading remains active: " + ex.Message);
            }
        }

        /// <summary>
        /// Lets the next Prepare call run again and disables the fast path until then. The hit and
        /// fallback counters are kept.
        /// </summary>
        internal static void Reset()
        {
            lock (Sync) { _prepared = false; _morphs = null; }
        }

        /// <summary>
        /// Runs on the background thread started by Prepare. Elapsed time is counted from the
        /// timestamp taken before the thread started and converted as ticks * 1000 / Frequency; for
        /// example, 5,000,000 ticks at a 10 MHz frequency logs 500.0.
        /// </summary>
        private static void BuildDeferred(object value)
        {
            DeferredMorphIndexBuild state = (DeferredMorphIndexBuild)value;
            try
            {
                List<IndexedMorphPackage> built = Build(state.Packages);
                Dictionary<string, IndexedMorphDescriptor> flattened = Flatten(built);
                WriteIndex(state.Path, built);
                lock (Sync) _morphs = flattened;
                MorphOptimizerPlugin.Log.LogInfo("Background morph descriptor index completed: packages=" + built.Count + ", morphs=" + flattened.Count + ", elapsed-ms=" + ((Stopwatch.GetTimestamp() - state.Started) * 1000.0 / Stopwatch.Frequency).ToString("F1") + ".");
            }
            catch (Exception ex)
            {
                lock (Sync) _morphs = null;
                MorphOptimizerPlugin.Log.LogWarning("Background morph descriptor index failed; original morph metadata loading remains active: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when the import was fully handled here, so the Harmony prefix skips the
        /// original method. False means nothing was changed and the original runs. Transient,
        /// force-reloaded and non-package files always go to the original, as does any morph whose
        /// key is absent.
        /// </summary>
        internal static bool TryImport(
            DAZMorphBank bank,
            FileEntry morphInfFile,
            bool isTransient,
            bool isDemandLoaded,
            bool forceReload,
            ref bool result)
        {
            if (!OptimizerState.IsEnabled || bank == null || isTransient || forceReload) return false;
            var packageEntry = morphInfFile as VarFileEntry;
            if (packageEntry == null) return false;
            IndexedMorphDescriptor descriptor;
            lock (Sync)
            {
                // The key is the file entry's Uid, so a hit needs that Uid to have the same form
                // as the keys built in Flatten.
                if (_morphs == null || !_morphs.TryGetValue(packageEntry.Uid, out descriptor))
                {
                    _fallbacks++;
                    return false;
                }
            }
            long start = Stopwatch.GetTimestamp();
            // The binary deltas are looked up beside the metadata file with a .vmb extension, e.g.
            // Morphs/a.vmi becomes Morphs/a.vmb. Every ".vmi" in the path is replaced. If no entry
            // exists, the call counts a fallback and the original import runs.
            string deltaPath = morphInfFile.Path.Replace(".vmi", ".vmb");
            FileEntry deltaEntry = FileManager.GetFileEntry(deltaPath, false);
            if (deltaEntry == null) { lock (Sync) _fallbacks++; return false; }
            try
            {
                var morph = CreateMorph(descriptor);
                morph.morphBank = bank;
                morph.visible = true;
                morph.isRuntime = true;
                morph.isDemandLoaded = isDemandLoaded;
                morph.isInPackage = true;
                morph.packageUid = packageEntry.Package.Uid;
                morph.packageLicense = packageEntry.Package.LicenseType;
                morph.isLatestVersion = packageEntry.Package.isNewestEnabledVersion;
                morph.version = "v" + packageEntry.Package.Version;
                morph.metaLoadPath = morphInfFile.Path;
                morph.isTransient = false;
                morph.deltasLoadPath = deltaEntry.Path;
                morph.uid = morphInfFile.Uid;
                // When the bank already holds a morph with this uid, nothing is added and result
                // keeps its incoming value. The call still counts as a hit and returns true.
                DAZMorph existing = bank.GetMorphByUid(morph.uid);
                if (existing == null)
                {
                    result = bank.AddMorphUsingSubBanks(morph);
                }
                lock (Sync)
                {
                    _hits++;
                    // Timing starts after the dictionary lookup, so _hitTicks covers the delta
                    // lookup, morph construction and bank insertion.
                    _hitTicks += Stopwatch.GetTimestamp() - start;
                    _lastActivityTicks = Stopwatch.GetTimestamp();
                }
                return true;
            }
            catch (Exception ex)
            {
                lock (Sync) _fallbacks++;
                if (MorphOptimizerPlugin.Log != null) MorphOptimizerPlugin.Log.LogWarning("Morph descriptor fallback for " + morphInfFile.Uid + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Logs the cumulative counters once per burst of hits. It waits until at least one second
        /// (Stopwatch.Frequency ticks) has passed since the last hit, and skips the log if no new
        /// hits arrived since the previous report.
        /// </summary>
        internal static void OnFrame()
        {
            long hits, fallbacks, ticks;
            lock (Sync)
            {
                if (_hits == 0 || _hits == _reportedHits || Stopwatch.GetTimestamp() - _lastActivityTicks < Stopwatch.Frequency) return;
                hits = _hits; fallbacks = _fallbacks; ticks = _hitTicks; _reportedHits = hits;
            }
            MorphOptimizerPlugin.Log.LogInfo("Morph descriptor fast path: hits=" + hits + ", fallbacks=" + fallbacks + ", total-ms=" + (ticks * 1000.0 / Stopwatch.Frequency).ToString("F1") + ".");
        }

        /// <summary>
        /// Copies the descriptor fields onto a fresh DAZMorph and creates a new DAZMorphFormula for
        /// each stored formula, so morphs never share formula objects with the cached descriptor.
        /// </summary>
        private static DAZMorph CreateMorph(IndexedMorphDescriptor descriptor)
        {
            DAZMorph morph = new DAZMorph();
            morph.morphName = descriptor.MorphName;
            morph.displayName = descriptor.DisplayName;
            morph.overrideName = descriptor.OverrideName;
            morph.group = descriptor.Group;
            morph.region = descriptor.Region;
            morph.overrideRegion = descriptor.OverrideRegion;
            morph.min = descriptor.Min;
            morph.max = descriptor.Max;
            morph.numDeltas = descriptor.NumDeltas;
            morph.isPoseControl = descriptor.IsPoseControl;
            morph.formulas = new DAZMorphFormula[descriptor.Formulas.Length];
            for (int i = 0; i < descriptor.Formulas.Length; i++)
            {
                IndexedMorphFormula formula = descriptor.Formulas[i];
                morph.formulas[i] = new DAZMorphFormula { targetType = formula.TargetType, target = formula.Target, multiplier = formula.Multiplier };
            }
            return morph;
        }

        /// <summary>
        /// Takes a stable view of the package list. Null, simulated, unnamed and pathless entries
        /// are dropped, and the first entry of a Uid claims it against later case-insensitive
        /// duplicates. Packages whose file does not exist are dropped, and the result is sorted by
        /// Uid so Validate and Build see a consistent set.
        /// </summary>
        private static List<VarPackage> SnapshotPackages()
        {
            List<VarPackage> raw = FileManager.GetPackages();
            List<VarPackage> result = new List<VarPackage>(raw.Count);
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < raw.Count; i++)
            {
                VarPackage package = raw[i];
                if (package == null || package.IsSimulated || string.IsNullOrEmpty(package.Uid) || string.IsNullOrEmpty(package.FullPath)) continue;
                if (seen.Add(package.Uid) && File.Exists(package.FullPath)) result.Add(package);
            }
            result.Sort(delegate(VarPackage left, VarPackage right) { return string.Compare(left.Uid, right.Uid, StringComparison.OrdinalIgnoreCase); });
            return result;
        }
        /// <summary>
        /// Reads each package's JSON cache on worker threads that share one queue. A single package
        /// failure fails the whole build with the first recorded message, because Validate later
        /// demands one record per package. With zero packages the workers start and exit at once.
        /// </summary>
        private static List<IndexedMorphPackage> Build(List<VarPackage> packages)
        {
            MorphIndexBuildState state = new MorphIndexBuildState();
            for (int i = 0; i < packages.Count; i++) state.Queue.Enqueue(packages[i]);
            int workers = ResolveWorkerCount();
            if (packages.Count > 0) workers = Math.Min(workers, packages.Count);
            Thread[] threads = new Thread[workers];
            for (int i = 0; i < threads.Length; i++)
            {
                threads[i] = new Thread(BuildWorker) { IsBackground = true, Name = "VaM-Morph-Index-" + (i + 1) };
                threads[i].Start(state);
            }
            for (int i = 0; i < threads.Length; i++) threads[i].Join();
            if (state.Failures.Count > 0) throw new InvalidDataException(state.Failures[0]);
            // Workers finish in any order, so the results are sorted by Uid before being written.
            SortPackages(state.Packages);
            return state.Packages;
        }
        private static void SortPackages(List<IndexedMorphPackage> packages)
        {
            packages.Sort(delegate(IndexedMorphPackage left, IndexedMorphPackage right) { return string.Compare(left.Uid, right.Uid, StringComparison.OrdinalIgnoreCase); });
        }
        /// <summary>
        /// Pulls packages until the shared queue is empty. The dequeue and the result append each
        /// take their own lock. A failure records a message, up to 20 in total, and the worker
        /// moves on to the next package.
        /// </summary>
        private static void BuildWorker(object value)
        {
            MorphIndexBuildState state = (MorphIndexBuildState)value;
            for (;;)
            {
                VarPackage package;
                lock (state.QueueLock)
                {
                    if (state.Queue.Count == 0) return;
                    package = state.Queue.Dequeue();
                }
                try
                {
                    IndexedMorphPackage record = ReadPackageCache(package);
                    lock (state.ResultLock) state.Packages.Add(record);
                }
                catch (Exception ex)
                {
                    lock (state.ResultLock)
                        if (state.Failures.Count < 20) state.Failures.Add(package.Uid + ": " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Builds one package record from its .vamcachejson file, after CacheMatches confirms the
        /// cache against the package's current file length. Only keys ending in .vmi become
        /// descriptors, and keys that fail TryParseDescriptor are left out without failing the
        /// package. The stored path, length and write time are what Validate later compares.
        /// </summary>
        private static IndexedMorphPackage ReadPackageCache(VarPackage package)
        {
            FileInfo info = new FileInfo(package.FullPath);
            string cachePath = Path.Combine(CacheManager.GetPackageJSONCacheDir(), package.Uid + ".vamcachejson");
            if (!ParallelPackageJsonCacheBuilder.CacheMatches(Path.ChangeExtension(cachePath, ".vamcachemeta"), cachePath, info.Length)) throw new InvalidDataException("Package JSON cache does not match the package");
            JSONClass root = JSON.Parse(File.ReadAllText(cachePath)).AsObject;
            if (root == null) throw new InvalidDataException("Invalid package JSON cache");
            var descriptors = new List<IndexedMorphDescriptor>();
            foreach (string path in root.Keys)
            {
                if (!path.EndsWith(".vmi", StringComparison.OrdinalIgnoreCase)) continue;
                IndexedMorphDescriptor descriptor;
                if (TryParseDescriptor(path, root[path], out descriptor)) descriptors.Add(descriptor);
            }
            return new IndexedMorphPackage
            {
                Uid = package.Uid,
                FullPath = NormalizePath(info.FullName),
                Length = info.Length,
                LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks,
                Morphs = descriptors
            };
        }
        /// <summary>
        /// Turns one .vmi JSON object into a descriptor, and the node needs a formulas entry. A
        /// formula that lacks targetType, target or multiplier, or names an unknown target type, is
        /// skipped on its own. Any other exception rejects the whole descriptor. Absent min, max
        /// and numDeltas become 0, and an absent isPoseControl becomes false.
        /// </summary>
        internal static bool TryParseDescriptor(string path, JSONNode node, out IndexedMorphDescriptor descriptor)
        {
            descriptor = null;
            if (node == null || node["formulas"] == null) return false;
            try
            {
                List<IndexedMorphFormula> formulas = new List<IndexedMorphFormula>();
                foreach (JSONClass formula in node["formulas"].AsArray)
                {
                    if (formula["targetType"] == null || formula["target"] == null || formula["multiplier"] == null) continue;
                    DAZMorphFormulaTargetType target;
                    try { target = (DAZMorphFormulaTargetType)Enum.Parse(typeof(DAZMorphFormulaTargetType), formula["targetType"]); }
                    catch (ArgumentException) { continue; }
                    formulas.Add(new IndexedMorphFormula { TargetType = target, Target = formula["target"], Multiplier = formula["multiplier"].AsFloat });
                }
                descriptor = new IndexedMorphDescriptor
                {
                    InternalPath = path.Replace('\\', '/'),
                    MorphName = node["id"],
                    DisplayName = node["displayName"],
                    OverrideName = node["overrideName"],
                    Group = node["group"],
                    Region = node["region"],
                    OverrideRegion = node["overrideRegion"],
                    Min = node["min"] == null ? 0f : node["min"].AsFloat,
                    Max = node["max"] == null ? 0f : node["max"].AsFloat,
                    NumDeltas = node["numDeltas"] == null ? 0 : node["numDeltas"].AsInt,
                    IsPoseControl = node["isPoseControl"] != null && node["isPoseControl"].AsBool,
                    Formulas = formulas.ToArray()
                };
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// A setting of 0 gives half the logical processors, at least 1: 12 processors give 6, and
        /// 1 processor gives 1. A missing setting gives 4, and any value outside 1..64, such as -1
        /// or 100, also gives 4.
        /// </summary>
        private static int ResolveWorkerCount()
        {
            int configured = MorphOptimizerPlugin.CacheBuilderThreads == null ? 4 : MorphOptimizerPlugin.CacheBuilderThreads.Value;
            if (configured == 0) configured = Math.Min(64, Math.Max(1, Environment.ProcessorCount / 2));
            return configured >= 1 && configured <= 64 ? configured : 4;
        }
        /// <summary>
        /// Keys are "Uid:/InternalPath" compared ordinally; for example, A.B.1 with Custom/x.vmi
        /// gives "A.B.1:/Custom/x.vmi". When two descriptors produce the same key, the first in
        /// package order is kept.
        /// </summary>
        private static Dictionary<string, IndexedMorphDescriptor> Flatten(List<IndexedMorphPackage> packages)
        {
            Dictionary<string, IndexedMorphDescriptor> result = new Dictionary<string, IndexedMorphDescriptor>(StringComparer.Ordinal);
            for (int p = 0; p < packages.Count; p++)
            {
                IndexedMorphPackage package = packages[p];
                for (int i = 0; i < package.Morphs.Count; i++)
                {
                    IndexedMorphDescriptor descriptor = package.Morphs[i];
                    string key = package.Uid + ":/" + descriptor.InternalPath;
                    if (!result.ContainsKey(key)) result.Add(key, descriptor);
                }
            }
            return result;
        }
        /// <summary>
        /// Any read or validation problem returns false instead of throwing, so Prepare can move on
        /// to a rebuild.
        /// </summary>
        private static bool TryLoad(string path, List<VarPackage> packages, out Dictionary<string, IndexedMorphDescriptor> morphs)
        {
            morphs = null;
            if (!File.Exists(path)) return false;
            try
            {
                List<IndexedMorphPackage> records = ReadIndex(path);
                if (!Validate(records, packages)) return false;
                morphs = Flatten(records);
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// A record set is accepted only if it has exactly one record per current package. Each
        /// record must match that package's normalized full path (case-insensitively), byte length
        /// and last write time. Duplicate record Uids make Dictionary.Add throw, and the callers
        /// treat that as a rejection.
        /// </summary>
        private static bool Validate(List<IndexedMorphPackage> records, List<VarPackage> packages)
        {
            if (records.Count != packages.Count) return false;
            Dictionary<string, IndexedMorphPackage> index = new Dictionary<string, IndexedMorphPackage>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < records.Count; i++) index.Add(records[i].Uid, records[i]);
            for (int i = 0; i < packages.Count; i++)
            {
                VarPackage package = packages[i];
                IndexedMorphPackage record;
                if (!index.TryGetValue(package.Uid, out record)) return false;
                FileInfo info = new FileInfo(package.FullPath);
                if (!string.Equals(record.FullPath, NormalizePath(info.FullName), StringComparison.OrdinalIgnoreCase) || record.Length != info.Length || record.LastWriteUtcTicks != info.LastWriteTimeUtc.Ticks) return false;
            }
            return true;
        }
        /// <summary>
        /// Writes the header, the current Assembly-CSharp.dll length and write time, and then every
        /// package into a .tmp file. The finished file then replaces the index or becomes it, so a
        /// failure mid-write leaves any earlier index file in place.
        /// </summary>
        private static void WriteIndex(string path, List<IndexedMorphPackage> packages)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            FileInfo assembly = new FileInfo(Path.Combine(Paths.ManagedPath, "Assembly-CSharp.dll"));
            using (FileStream stream = File.Open(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Magic);
                writer.Write(FormatVersion);
                writer.Write(assembly.Length);
                writer.Write(assembly.LastWriteTimeUtc.Ticks);
                writer.Write(packages.Count);
                for (int i = 0; i < packages.Count; i++) WritePackage(writer, packages[i]);
            }
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        /// <summary>
        /// Reads the layout that WriteIndex produces. It throws on a different header, a changed
        /// Assembly-CSharp.dll, an out-of-range count or bytes left after the last package. Counts
        /// are capped before lists are allocated.
        /// </summary>
        private static List<IndexedMorphPackage> ReadIndex(string path)
        {
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (reader.ReadInt32() != Magic || reader.ReadInt32() != FormatVersion) throw new InvalidDataException("Unsupported morph index format");
                FileInfo assembly = new FileInfo(Path.Combine(Paths.ManagedPath, "Assembly-CSharp.dll"));
                if (reader.ReadInt64() != assembly.Length || reader.ReadInt64() != assembly.LastWriteTimeUtc.Ticks) throw new InvalidDataException("Morph index assembly mismatch");
                int packageCount = ReadCount(reader, 100000);
                List<IndexedMorphPackage> result = new List<IndexedMorphPackage>(packageCount);
                for (int p = 0; p < packageCount; p++) result.Add(ReadPackage(reader));
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing morph index data");
                return result;
            }
        }
        private static void WritePackage(BinaryWriter writer, IndexedMorphPackage package)
        {
            // The field order here must match ReadPackage exactly. Strings that may be null go
            // through WriteNullable, while Uid, FullPath and InternalPath are written directly and
            // must not be null.
            writer.Write(package.Uid); writer.Write(package.FullPath); writer.Write(package.Length); writer.Write(package.LastWriteUtcTicks);
            writer.Write(package.Morphs.Count);
            for (int i = 0; i < package.Morphs.Count; i++)
            {
                IndexedMorphDescriptor m = package.Morphs[i];
                writer.Write(m.InternalPath); WriteNullable(writer, m.MorphName); WriteNullable(writer, m.DisplayName); WriteNullable(writer, m.OverrideName);
                WriteNullable(writer, m.Group); WriteNullable(writer, m.Region); WriteNullable(writer, m.OverrideRegion); writer.Write(m.Min); writer.Write(m.Max); writer.Write(m.NumDeltas); writer.Write(m.IsPoseControl);
                writer.Write(m.Formulas.Length);
                for (int f = 0; f < m.Formulas.Length; f++) { writer.Write((int)m.Formulas[f].TargetType); WriteNullable(writer, m.Formulas[f].Target); writer.Write(m.Formulas[f].Multiplier); }
            }
        }
        private static IndexedMorphPackage ReadPackage(BinaryReader reader)
        {
            IndexedMorphPackage package = new IndexedMorphPackage { Uid = reader.ReadString(), FullPath = reader.ReadString(), Length = reader.ReadInt64(), LastWriteUtcTicks = reader.ReadInt64() };
            int count = ReadCount(reader, 1000000);
            package.Morphs = new List<IndexedMorphDescriptor>(count);
            for (int i = 0; i < count; i++)
            {
                IndexedMorphDescriptor m = new IndexedMorphDescriptor { InternalPath = reader.ReadString(), MorphName = ReadNullable(reader), DisplayName = ReadNullable(reader), OverrideName = ReadNullable(reader), Group = ReadNullable(reader), Region = ReadNullable(reader), OverrideRegion = ReadNullable(reader), Min = reader.ReadSingle(), Max = reader.ReadSingle(), NumDeltas = reader.ReadInt32(), IsPoseControl = reader.ReadBoolean() };
                int formulas = ReadCount(reader, 100000);
                m.Formulas = new IndexedMorphFormula[formulas];
                // Target types are stored as their int value. The assembly length and time check
                // in ReadIndex rejects files written against a different Assembly-CSharp.dll.
                for (int f = 0; f < formulas; f++) m.Formulas[f] = new IndexedMorphFormula { TargetType = (DAZMorphFormulaTargetType)reader.ReadInt32(), Target = ReadNullable(reader), Multiplier = reader.ReadSingle() };
                package.Morphs.Add(m);
            }
            return package;
        }
        /// <summary>
        /// Guards list allocations against corrupt counts: a negative or oversized value throws,
        /// and TryLoad turns that into a rebuild.
        /// </summary>
        private static int ReadCount(BinaryReader reader, int maximum)
        {
            int count = reader.ReadInt32();
            if (count < 0 || count > maximum) throw new InvalidDataException("Invalid morph index count " + count);
            return count;
        }
        /// <summary>
        /// A bool flag comes before the string, so null survives the round trip. An empty string is
        /// stored as present and is read back as empty.
        /// </summary>
        internal static void WriteNullable(BinaryWriter writer, string value) { writer.Write(value != null); if (value != null) writer.Write(value); }
        internal static string ReadNullable(BinaryReader reader) { return reader.ReadBoolean() ? reader.ReadString() : null; }
        /// <summary>
        /// Trailing separators are trimmed, so the same directory compares equal whether or not its
        /// path ends in a separator.
        /// </summary>
        internal static string NormalizePath(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        /// <summary>
        /// Uses the BepInEx cache directory, or a cache folder under the BepInEx root when that
        /// path is empty.
        /// </summary>
        private static string GetIndexPath()
        {
            string cachePath = Paths.CachePath;
            if (string.IsNullOrEmpty(cachePath)) cachePath = Path.Combine(Paths.BepInExRootPath, "cache");
            return Path.Combine(Path.Combine(cachePath, "VaMLeanCore"), "morph-descriptors-v1.bin");
        }
    }

    /// <summary>
    /// Prefix returns the inverse of TryImport. A false return tells Harmony to skip the original
    /// RuntimeImportMorph, with __result already set by TryImport whenever it added the morph.
    /// </summary>
    [HarmonyPatch(typeof(DAZMorphBank), "RuntimeImportMorph")]
    internal static class PackageMorphDescriptorImportPatch
    {
        private static bool Prefix(
            DAZMorphBank __instance,
            FileEntry morphInfFile,
            bool isTransient,
            bool isDemandLoaded,
            bool forceReload,
            ref bool __result)
        {
            return !PersistentMorphDescriptorIndex.TryImport(__instance, morphInfFile, isTransient, isDemandLoaded, forceReload, ref __result);
        }
    }
}
