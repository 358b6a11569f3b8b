/*
 * Caches each package file's catalog and metadata on disk so a later refresh can rebuild
 * VarPackage and VarFileEntry objects by reflection without opening the zip. The expected order is
 * BeginRefresh, then per package TryHydrate before CaptureCatalog and TryRestoreMetadata before
 * CaptureMetadata, then EndRefresh, which drops records for packages not seen and writes the file
 * if anything changed. A record is used only while the file's length and UTC write time still
 * match it, and the whole index is rejected when the game's Assembly-CSharp.dll length or time
 * differs. Restored packages open their zip lazily through EnsureZipOpen, and shared state is
 * guarded by Sync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using ICSharpCode.SharpZipLib.Zip;
using MVR.FileManagement;
using static VaMMorphOptimizer.PersistentMorphDescriptorIndex;

namespace VaMMorphOptimizer
{
    internal static class PersistentPackageIndex
    {
        /// <summary>
        /// ReadIndex rejects a file whose first two ints differ from these, so any change to the
        /// layout written by WritePackage needs a new FormatVersion.
        /// </summary>
        private const int Magic = 0x56504B49, FormatVersion = 1;
        /// <summary>
        /// Sync guards _packages, _seen, Restored, _dirty and the counters; Members uses its own
        /// lock.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Keyed by type full name plus member name; a failed lookup is cached as null too, and
        /// Member throws for it on every call.
        /// </summary>
        private static readonly Dictionary<string, MemberInfo> Members = new Dictionary<string, MemberInfo>();
        /// <summary>
        /// Packages whose catalog came from the index in this process; nothing here removes them,
        /// so they stay marked across refreshes.
        /// </summary>
        private static readonly HashSet<VarPackage> Restored = new HashSet<VarPackage>();
        /// <summary>
        /// Null until the first BeginRefresh, then kept in memory across refreshes and keyed by
        /// normalized full path, ignoring case.
        /// </summary>
        private static Dictionary<string, IndexedPackage> _packages;
        /// <summary>
        /// Non-null only between BeginRefresh and EndRefresh; TryHydrate and CaptureCatalog do
        /// nothing outside that window.
        /// </summary>
        private static HashSet<string> _seen;
        /// <summary>
        /// Set by any capture or removal and cleared only after a successful write, so a failed
        /// write is retried at the next EndRefresh.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Per-refresh counts reported by the EndRefresh log line.
        /// </summary>
        private static int _restored, _scanned, _metadataRestored;
        private static long _refreshStarted;

        /// <summary>
        /// Resets the seen set and counters on every call, but reads the file only on the first
        /// call; later refreshes reuse the dictionary in memory.
        /// </summary>
        internal static void BeginRefresh()
        {
            if (!OptimizerState.IsEnabled) return;
            lock (Sync)
            {
                _seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _restored = _scanned = _metadataRestored = 0;
                _refreshStarted = Stopwatch.GetTimestamp();
                // Returns after the reset above, so a second refresh starts a new seen window
                // without reloading.
                if (_packages != null) return;
                _packages = new Dictionary<string, IndexedPackage>(StringComparer.OrdinalIgnoreCase);
                string path = GetIndexPath();
                // With no file the dictionary stays empty, so every package is scanned by VaM and
                // captured.
                if (!File.Exists(path)) return;
                try
                {
                    // A path repeated in the file keeps its last record.
                    foreach (IndexedPackage package in ReadIndex(path)) _packages[package.FullPath] = package;
                    MorphOptimizerPlugin.Log.LogInfo("Loaded package index: packages=" + _packages.Count + ", elapsed-ms=" + ElapsedMilliseconds(_refreshStarted) + ".");
                }
                catch (Exception ex)
                {
                    // Any failure, whether bad header, assembly mismatch, bad count or truncation,
                    // discards everything read; _dirty is not set, so the file is rewritten only
                    // after something is captured or removed.
                    _packages.Clear();
                    MorphOptimizerPlugin.Log.LogWarning("Package index unavailable; packages will be scanned by VaM: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Must follow BeginRefresh and the per-package calls; a second call without a new
        /// BeginRefresh returns at once because _seen is null.
        /// </summary>
        internal static void EndRefresh()
        {
            if (!OptimizerState.IsEnabled) return;
            lock (Sync)
            {
                if (_packages == null || _seen == null) return;
                int removed = 0;
                // Iterates a copy of the keys because removing from the dictionary while
                // enumerating it throws.
                foreach (string path in new List<string>(_packages.Keys))
                {
                    // Example: the index holds A and B and this refresh saw only A, so B is
                    // removed, removed is 1 and the file is rewritten.
                    if (_seen.Contains(path)) continue;
                    _packages.Remove(path);
                    removed++;
                }
                // Closing the window makes late TryHydrate or CaptureCatalog calls no-ops until
                // the next BeginRefresh.
                _seen = null;
                if (removed != 0) _dirty = true;
                bool written = false;
                if (_dirty)
                {
                    try
                    {
                        // The values are copied so WriteIndex enumerates a stable list while the
                        // lock is held.
                        WriteIndex(GetIndexPath(), new List<IndexedPackage>(_packages.Values));
                        _dirty = false;
                        written = true;
                    }
                    catch (Exception ex)
                    {
                        MorphOptimizerPlugin.Log.LogWarning("Package index could not be written: " + ex.Message);
                    }
                }
                MorphOptimizerPlugin.Log.LogInfo("Package index refresh: packages=" + _packages.Count + ", restored=" + _restored + ", scanned=" + _scanned + ", metadata-restored=" + _metadataRestored + ", removed=" + removed + ", written=" + written + ", elapsed-ms=" + ElapsedMilliseconds(_refreshStarted) + ".");
            }
        }

        // Restores the catalog of a package whose file matches its record, without opening the zip.
        internal static bool TryHydrate(VarPackage package)
        {
            // Returns false whenever VaM must scan the package itself.
            if (!OptimizerState.IsEnabled || package == null) return false;
            FileInfo info = new FileInfo(package.FullPath);
            // Normalized the same way as CaptureCatalog's key so the lookup finds the record it
            // wrote.
            string key = NormalizePath(info.FullName);
            IndexedPackage record;
            lock (Sync)
            {
                if (_seen == null) return false;
                // Marked seen before validation, so EndRefresh keeps a stale record until
                // CaptureCatalog replaces it rather than deleting it.
                _seen.Add(key);
                // The record must exist, be indexable, and match the file's current length and UTC
                // write ticks. Example: a package replaced by one of equal length but a newer
                // timestamp fails here and is scanned and captured again.
                if (!_packages.TryGetValue(key, out record) || !record.IsIndexable || !info.Exists || record.Length != info.Length || record.LastWriteUtcTicks != info.LastWriteTimeUtc.Ticks) return false;
            }
            try
            {
                List<VarFileEntry> files = new List<VarFileEntry>(record.Files.Count);
                VarFileEntry metaEntry = null;
                for (int i = 0; i < record.Files.Count; i++)
                {
                    IndexedFile file = record.Files[i];
                    // GetUninitializedObject skips every constructor, so each member VaM reads
                    // from an entry must be set below; a member captured in CaptureCatalog but not
                    // set here stays at its default.
                    VarFileEntry entry = (VarFileEntry)RuntimeHelpers.GetUninitializedObject(typeof(VarFileEntry));
                    Set(entry, "Package", package); Set(entry, "Exists", true);
                    Set(entry, "Path", file.Path); Set(entry, "InternalPath", file.InternalPath); Set(entry, "Uid", file.Uid);
                    Set(entry, "UidLowerInvariant", file.UidLowerInvariant); Set(entry, "InternalSlashPath", file.EntryPath);
                    Set(entry, "SlashPath", file.SlashPath); Set(entry, "FullPath", file.FullPath); Set(entry, "FullSlashPath", file.FullSlashPath);
                    Set(entry, "Name", file.Name); Set(entry, "packagedHidePath", file.PackagedHidePath); Set(entry, "packagedFlagPath", file.PackagedFlagPath);
                    Set(entry, "flagBasePath", file.FlagBasePath); Set(entry, "favPath", file.FavPath); Set(entry, "hidePath", file.HidePath);
                    Set(entry, "LastWriteTime", DateTime.FromBinary(file.LastWriteTicks)); Set(entry, "Size", file.Size);
                    files.Add(entry);
                    // Remembers the meta.json entry for metaEntry; it stays null when the catalog
                    // has none.
                    if (file.EntryPath == "meta.json") metaEntry = entry;
                }
                Set(package, "FileEntries", files);
                Set(package, "DirectoryEntries", new List<string>(record.Directories));
                Set(package, "metaEntry", metaEntry);
                Set(package, "Size", record.Length);
                // The record stores UTC ticks, and the package gets the same instant converted to
                // local time.
                Set(package, "LastWriteTime", new DateTime(record.LastWriteUtcTicks, DateTimeKind.Utc).ToLocalTime());
                // The package is marked restored only after every Set succeeded; an exception
                // skips this, returns false and lets VaM scan.
                lock (Sync)
                {
                    Restored.Add(package);
                    _restored++;
                }
                return true;
            }
            catch (Exception ex)
            {
                MorphOptimizerPlugin.Log.LogWarning("Package index restore failed for " + package.Uid + "; VaM scans it: " + ex.Message);
                return false;
            }
        }

        // Records what VaM scanned; TryHydrate, which runs first, has already marked the package as seen.
        internal static void CaptureCatalog(VarPackage package)
        {
            if (!OptimizerState.IsEnabled || package == null) return;
            // Skips restored packages so a catalog rebuilt from the index is not captured back
            // over its own record.
            lock (Sync)
                if (_seen == null || Restored.Contains(package)) return;
            try
            {
                FileInfo info = new FileInfo(package.FullPath);
                IndexedPackage record = new IndexedPackage
                {
                    FullPath = NormalizePath(info.FullName),
                    Length = info.Length,
                    LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks,
                    IsIndexable = package.ZipFile != null && !package.IsSimulated,
                    Directories = new List<string>(package.DirectoryEntries ?? new List<string>()),
                    Files = new List<IndexedFile>()
                };
                // A package with null FileEntries is stored with an empty file list.
                if (package.FileEntries != null)
                {
                    foreach (VarFileEntry entry in package.FileEntries)
                    {
                        // Fields must be captured in the same set that TryHydrate sets and
                        // WritePackage writes; the two packaged paths are read through Get rather
                        // than as members.
                        record.Files.Add(new IndexedFile
                        {
                            Path = entry.Path, InternalPath = entry.InternalPath, Uid = entry.Uid, UidLowerInvariant = entry.UidLowerInvariant,
                            EntryPath = entry.InternalSlashPath, SlashPath = entry.SlashPath, FullPath = entry.FullPath, FullSlashPath = entry.FullSlashPath,
                            Name = entry.Name, PackagedHidePath = (string)Get(entry, "packagedHidePath"), PackagedFlagPath = (string)Get(entry, "packagedFlagPath"),
                            FlagBasePath = entry.flagBasePath, FavPath = entry.favPath, HidePath = entry.hidePath,
                            LastWriteTicks = entry.LastWriteTime.ToBinary(), Size = entry.Size
                        });
                    }
                }
                lock (Sync)
                {
                    // Replaces any older record, including its metadata, so CaptureMetadata then
                    // stores metadata fresh for this scan.
                    _packages[record.FullPath] = record;
                    _scanned++;
                    _dirty = true;
                }
            }
            catch (Exception ex)
            {
                MorphOptimizerPlugin.Log.LogWarning("Package index capture failed for " + package.Uid + ": " + ex.Message);
            }
        }

        // Restores LoadMetaData's result for a restored package; what depends on the installed packages is worked out now.
        internal static bool TryRestoreMetadata(VarPackage package)
        {
            if (!OptimizerState.IsEnabled || package == null) return false;
            IndexedMetadata metadata;
            lock (Sync)
            {
                IndexedPackage record;
                // Only packages restored in this process with captured metadata qualify; otherwise
                // it returns false and LoadMetaData runs.
                if (!Restored.Contains(package) || !_packages.TryGetValue(NormalizePath(package.FullPath), out record) || record.Metadata == null) return false;
                metadata = record.Metadata;
            }
            try
            {
                Set(package, "LicenseType", metadata.LicenseType); Set(package, "SecondaryLicenseType", metadata.SecondaryLicenseType);
                Set(package, "EAEndYear", metadata.EAEndYear); Set(package, "EAEndMonth", metadata.EAEndMonth); Set(package, "EAEndDay", metadata.EAEndDay);
                Set(package, "StandardReferenceVersionOption", (ReferenceVersionOption)metadata.StandardReferenceVersionOption);
                Set(package, "ScriptReferenceVersionOption", (ReferenceVersionOption)metadata.ScriptReferenceVersionOption);
                Set(package, "Description", metadata.Description); Set(package, "Credits", metadata.Credits); Set(package, "Instructions", metadata.Instructions);
                Set(package, "PromotionalLink", metadata.PromotionalLink); Set(package, "ProgramVersion", metadata.ProgramVersion);
                // Lists and the options dictionary are copied so changes to the package do not
                // reach the cached record.
                Set(package, "Contents", Copy(metadata.Contents));
                Set(package, "PackageDependencies", Copy(metadata.Dependencies));
                // Missing dependencies are recomputed against the packages installed now instead
                // of using the stored list. Example: a dependency missing when captured but
                // installed since is no longer reported missing.
                List<string> missing = metadata.Dependencies == null ? null : metadata.Dependencies.FindAll(uid => FileManager.GetPackage(uid) == null);
                Set(package, "PackageDependenciesMissing", missing);
                // True only for a non-null, non-empty missing list.
                Set(package, "HasMissingDependencies", missing != null && missing.Count != 0);
                Set(package, "HadReferenceIssues", metadata.HadReferenceIssues);
                Set(package, "customOptions", metadata.CustomOptions == null ? null : new Dictionary<string, bool>(metadata.CustomOptions));
                lock (Sync) _metadataRestored++;
                return true;
            }
            catch (Exception ex)
            {
                MorphOptimizerPlugin.Log.LogWarning("Package index metadata restore failed for " + package.Uid + "; VaM reads it: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stores a package's metadata in its record after VaM has read it, under the lock
        /// throughout.
        /// </summary>
        internal static void CaptureMetadata(VarPackage package)
        {
            if (!OptimizerState.IsEnabled || package == null) return;
            lock (Sync)
            {
                IndexedPackage record;
                // Skips packages with no record and restored packages whose metadata already came
                // from the index; a restored package whose record has no metadata is captured
                // here.
                if (_packages == null || !_packages.TryGetValue(NormalizePath(package.FullPath), out record) || (record.Metadata != null && Restored.Contains(package))) return;
                try
                {
                    record.Metadata = new IndexedMetadata
                    {
                        LicenseType = package.LicenseType, SecondaryLicenseType = package.SecondaryLicenseType,
                        EAEndYear = package.EAEndYear, EAEndMonth = package.EAEndMonth, EAEndDay = package.EAEndDay,
                        StandardReferenceVersionOption = (int)package.StandardReferenceVersionOption,
                        ScriptReferenceVersionOption = (int)package.ScriptReferenceVersionOption,
                        Description = package.Description, Credits = package.Credits, Instructions = package.Instructions,
                        PromotionalLink = package.PromotionalLink, ProgramVersion = package.ProgramVersion,
                        Contents = Copy(package.Contents), Dependencies = Copy(package.PackageDependencies),
                        MissingDependencies = Copy(package.PackageDependenciesMissing), HasMissingDependencies = package.HasMissingDependencies,
                        HadReferenceIssues = package.HadReferenceIssues,
                        CustomOptions = Get(package, "customOptions") is Dictionary<string, bool> options ? new Dictionary<string, bool>(options) : null
                    };
                    // Marks the index for writing at the next EndRefresh; a failed capture leaves
                    // _dirty as it was.
                    _dirty = true;
                }
                catch (Exception ex)
                {
                    MorphOptimizerPlugin.Log.LogWarning("Package index metadata capture failed for " + package.Uid + ": " + ex.Message);
                }
            }
        }

        // A restored package opens its zip when one of its entries is first read.
        internal static void EnsureZipOpen(VarPackage package)
        {
            // Unlocked fast path for packages that already have a zip; the check is repeated under
            // the lock so two threads cannot both open one.
            if (package == null || package.ZipFile != null) return;
            lock (Sync)
            {
                // Packages VaM scanned itself are left alone; only restored packages start without
                // a zip.
                if (!Restored.Contains(package) || package.ZipFile != null) return;
                try
                {
                    // On failure ZipFile stays null, so the next read of an entry tries to open it
                    // again.
                    Set(package, "ZipFile", new ZipFile(package.FullPath));
                }
                catch (Exception ex)
                {
                    MorphOptimizerPlugin.Log.LogWarning("Could not open restored package " + package.Uid + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// A property is preferred over a field of the same name; Member throws when neither
        /// exists, and the callers' catch blocks turn that into a warning and VaM's own path.
        /// </summary>
        private static void Set(object target, string name, object value)
        {
            MemberInfo member = Member(target.GetType(), name);
            if (member is PropertyInfo property) property.SetValue(target, value);
            else ((FieldInfo)member).SetValue(target, value);
        }

        private static object Get(object target, string name)
        {
            MemberInfo member = Member(target.GetType(), name);
            return member is PropertyInfo property ? property.GetValue(target) : ((FieldInfo)member).GetValue(target);
        }

        /// <summary>
        /// AccessTools finds members regardless of visibility, which lets the restore write members
        /// VaM normally sets itself.
        /// </summary>
        private static MemberInfo Member(Type type, string name)
        {
            MemberInfo member;
            lock (Members)
            {
                string key = type.FullName + "." + name;
                if (!Members.TryGetValue(key, out member))
                    Members[key] = member = (MemberInfo)AccessTools.Property(type, name) ?? AccessTools.Field(type, name);
            }
            if (member == null) throw new MissingMemberException(type.Name, name);
            return member;
        }

        private static List<string> Copy(List<string> values) { return values == null ? null : new List<string>(values); }

        /// <summary>
        /// Writes to a .tmp file and then swaps it in, so an interrupted write leaves the previous
        /// index in place.
        /// </summary>
        private static void WriteIndex(string path, List<IndexedPackage> packages)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            // The game assembly's length and write time are stored so ReadIndex can reject the
            // index once that assembly changes.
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
            // File.Replace needs an existing destination, so the first write moves the temporary
            // file instead.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        /// <summary>
        /// Reads the whole file or throws; the caller discards partial results on any exception.
        /// </summary>
        private static List<IndexedPackage> ReadIndex(string path)
        {
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (reader.ReadInt32() != Magic || reader.ReadInt32() != FormatVersion) throw new InvalidDataException("Unsupported package index format");
                FileInfo assembly = new FileInfo(Path.Combine(Paths.ManagedPath, "Assembly-CSharp.dll"));
                if (reader.ReadInt64() != assembly.Length || reader.ReadInt64() != assembly.LastWriteTimeUtc.Ticks) throw new InvalidDataException("Package index assembly mismatch");
                // Counts are capped so a corrupt count fails at once instead of allocating a huge
                // list.
                int count = ReadCount(reader, 100000);
                List<IndexedPackage> result = new List<IndexedPackage>(count);
                for (int i = 0; i < count; i++) result.Add(ReadPackage(reader));
                // Leftover bytes mean the layout differs from what ReadPackage expects, so the
                // whole index is rejected.
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing package index data");
                return result;
            }
        }

        /// <summary>
        /// The order of every value must match ReadPackage exactly; FullPath and option keys are
        /// written as plain strings and must not be null, while nullable strings go through
        /// WriteNullable.
        /// </summary>
        private static void WritePackage(BinaryWriter writer, IndexedPackage package)
        {
            writer.Write(package.FullPath); writer.Write(package.Length); writer.Write(package.LastWriteUtcTicks); writer.Write(package.IsIndexable);
            WriteList(writer, package.Directories);
            writer.Write(package.Files.Count);
            foreach (IndexedFile f in package.Files)
            {
                // Fourteen strings per file, in the order ReadPackage reads them back.
                foreach (string value in new[] { f.Path, f.InternalPath, f.Uid, f.UidLowerInvariant, f.EntryPath, f.SlashPath, f.FullPath, f.FullSlashPath, f.Name, f.PackagedHidePath, f.PackagedFlagPath, f.FlagBasePath, f.FavPath, f.HidePath })
                    WriteNullable(writer, value);
                writer.Write(f.LastWriteTicks); writer.Write(f.Size);
            }
            IndexedMetadata m = package.Metadata;
            // A flag tells ReadPackage whether a metadata block follows.
            writer.Write(m != null);
            if (m == null) return;
            foreach (string value in new[] { m.LicenseType, m.SecondaryLicenseType, m.EAEndYear, m.EAEndMonth, m.EAEndDay, m.Description, m.Credits, m.Instructions, m.PromotionalLink, m.ProgramVersion })
                WriteNullable(writer, value);
            writer.Write(m.StandardReferenceVersionOption); writer.Write(m.ScriptReferenceVersionOption);
            WriteList(writer, m.Contents); WriteList(writer, m.Dependencies); WriteList(writer, m.MissingDependencies);
            writer.Write(m.HasMissingDependencies); writer.Write(m.HadReferenceIssues);
            // -1 marks a null dictionary, so null and empty options survive a round trip as
            // different values.
            writer.Write(m.CustomOptions == null ? -1 : m.CustomOptions.Count);
            if (m.CustomOptions != null)
                foreach (KeyValuePair<string, bool> option in m.CustomOptions) { writer.Write(option.Key); writer.Write(option.Value); }
        }

        private static IndexedPackage ReadPackage(BinaryReader reader)
        {
            IndexedPackage package = new IndexedPackage { FullPath = reader.ReadString(), Length = reader.ReadInt64(), LastWriteUtcTicks = reader.ReadInt64(), IsIndexable = reader.ReadBoolean() };
            package.Directories = ReadList(reader);
            // Each package may list at most 1000000 files.
            int count = ReadCount(reader, 1000000);
            package.Files = new List<IndexedFile>(count);
            for (int i = 0; i < count; i++)
            {
                package.Files.Add(new IndexedFile
                {
                    Path = ReadNullable(reader), InternalPath = ReadNullable(reader), Uid = ReadNullable(reader), UidLowerInvariant = ReadNullable(reader),
                    EntryPath = ReadNullable(reader), SlashPath = ReadNullable(reader), FullPath = ReadNullable(reader), FullSlashPath = ReadNullable(reader),
                    Name = ReadNullable(reader), PackagedHidePath = ReadNullable(reader), PackagedFlagPath = ReadNullable(reader),
                    FlagBasePath = ReadNullable(reader), FavPath = ReadNullable(reader), HidePath = ReadNullable(reader),
                    LastWriteTicks = reader.ReadInt64(), Size = reader.ReadInt64()
                });
            }
            // Without the metadata flag the record is returned with null Metadata, so
            // TryRestoreMetadata declines it and CaptureMetadata fills it in.
            if (!reader.ReadBoolean()) return package;
            IndexedMetadata m = new IndexedMetadata
            {
                LicenseType = ReadNullable(reader), SecondaryLicenseType = ReadNullable(reader), EAEndYear = ReadNullable(reader), EAEndMonth = ReadNullable(reader),
                EAEndDay = ReadNullable(reader), Description = ReadNullable(reader), Credits = ReadNullable(reader), Instructions = ReadNullable(reader),
                PromotionalLink = ReadNullable(reader), ProgramVersion = ReadNullable(reader),
                StandardReferenceVersionOption = reader.ReadInt32(), ScriptReferenceVersionOption = reader.ReadInt32(),
                Contents = ReadList(reader), Dependencies = ReadList(reader), MissingDependencies = ReadList(reader),
                HasMissingDependencies = reader.ReadBoolean(), HadReferenceIssues = reader.ReadBoolean()
            };
            int options = reader.ReadInt32();
            // Any negative count yields null options, not only the -1 that WritePackage writes.
            if (options >= 0)
            {
                m.CustomOptions = new Dictionary<string, bool>();
                // A repeated key keeps its last value.
                for (int i = 0; i < options; i++) m.CustomOptions[reader.ReadString()] = reader.ReadBoolean();
            }
            package.Metadata = m;
            return package;
        }

        /// <summary>
        /// -1 marks a null list, which ReadList turns back into null.
        /// </summary>
        private static void WriteList(BinaryWriter writer, List<string> values)
        {
            writer.Write(values == null ? -1 : values.Count);
            if (values != null) for (int i = 0; i < values.Count; i++) WriteNullable(writer, values[i]);
        }

        /// <summary>
        /// -1 gives null; any other negative count or one above 1000000 is treated as corruption.
        /// </summary>
        private static List<string> ReadList(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count == -1) return null;
            if (count < 0 || count > 1000000) throw new InvalidDataException("Invalid package index count " + count);
            List<string> values = new List<string>(count);
            for (int i = 0; i < count; i++) values.Add(ReadNullable(reader));
            return values;
        }

        /// <summary>
        /// Rejects counts below zero or above the caller's maximum before anything is allocated.
        /// </summary>
        private static int ReadCount(BinaryReader reader, int maximum)
        {
            int count = reader.ReadInt32();
            if (count < 0 || count > maximum) throw new InvalidDataException("Invalid package index count " + count);
            return count;
        }
        /// <summary>
        /// Example: a timestamp difference of half of Stopwatch.Frequency gives "500.0".
        /// </summary>
        private static string ElapsedMilliseconds(long started) { return ((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency).ToString("F1"); }
        /// <summary>
        /// With no BepInEx cache path configured, the cache folder under the BepInEx root is used
        /// instead.
        /// </summary>
        private static string GetIndexPath()
        {
            string cachePath = Paths.CachePath;
            if (string.IsNullOrEmpty(cachePath)) cachePath = Path.Combine(Paths.BepInExRootPath, "cache");
            return Path.Combine(Path.Combine(cachePath, "VaMLeanCore"), "package-index-v1.bin");
        }
    }
}
