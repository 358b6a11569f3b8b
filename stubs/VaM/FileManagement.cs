// Stand-in for VaM's MVR.FileManagement (Assembly-CSharp): .var packages (zip files in AddonPackages), their entries,
// metadata and JSON caches, and loose files. Paths are relative to the game folder, the current directory, as in VaM.
// Only the members that VaM LeanCore and its host call; every method the plug-in patches is NoInlining.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Runtime.CompilerServices;
using ICSharpCode.SharpZipLib.Zip;
using SimpleJSON;

namespace MVR.FileManagement
{
    public static class CacheManager
    {
        public static bool CachingEnabled = true;

        public static string GetPackageJSONCacheDir()
        {
            return Path.Combine(Path.GetFullPath("Cache"), "PackageJSON");
        }
    }

    public class FileEntry
    {
        protected FileEntry()
        {
        }

        // A loose file below the game folder.
        public FileEntry(string path)
        {
            FileInfo info = new FileInfo(path);
            Path = SlashPath = Uid = path;
            UidLowerInvariant = Uid.ToLowerInvariant();
            FullPath = FullSlashPath = info.FullName;
            Name = info.Name;
            Exists = info.Exists;
            LastWriteTime = info.LastWriteTime;
            Size = info.Length;
        }

        public string Path { get; protected set; }
        public string SlashPath { get; protected set; }
        public string FullPath { get; protected set; }
        public string FullSlashPath { get; protected set; }
        public string Uid { get; protected set; }
        public string UidLowerInvariant { get; protected set; }
        public string Name { get; protected set; }
        public bool Exists { get; protected set; }
        public DateTime LastWriteTime { get; protected set; }
        public long Size { get; protected set; }
        public string hidePath { get; protected set; }
        public string favPath { get; protected set; }
        public string flagBasePath { get; protected set; }
    }

    public class VarFileEntry : FileEntry
    {
        protected string packagedHidePath;
        protected string packagedFlagPath;

        public VarFileEntry(VarPackage vp, string entryName, DateTime lastWriteTime, long size, bool simulated = false)
        {
            Package = vp;
            Simulated = simulated;
            InternalSlashPath = entryName;
            InternalPath = entryName.Replace('/', '\\');
            flagBasePath = "AddonPackagesFilePrefs/" + vp.Uid + "/" + entryName + ".";
            favPath = flagBasePath + "fav";
            hidePath = flagBasePath + "hide";
            Uid = vp.Uid + ":/" + entryName;
            UidLowerInvariant = Uid.ToLowerInvariant();
            Path = vp.Path + ":\\" + InternalPath;
            packagedHidePath = Path + ".hide";
            packagedFlagPath = Path + ".";
            SlashPath = Path.Replace('\\', '/');
            Name = SlashPath.Substring(SlashPath.LastIndexOf('/') + 1);
            FullPath = vp.FullPath + ":\\" + InternalPath;
            FullSlashPath = FullPath.Replace('\\', '/');
            Exists = true;
            LastWriteTime = lastWriteTime;
            Size = size;
        }

        public VarPackage Package { get; protected set; }
        public string InternalPath { get; protected set; }
        public string InternalSlashPath { get; protected set; }
        public bool Simulated { get; protected set; }
    }

    public class VarFileEntryStream : IDisposable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public VarFileEntryStream(VarFileEntry entry)
        {
            ZipFile zip = entry.Package.ZipFile;
            if (zip == null) throw new Exception("Could not get ZipFile for package " + entry.Package.Uid);
            ZipEntry zipEntry = zip.GetEntry(entry.InternalSlashPath);
            if (zipEntry == null) throw new FileNotFoundException("No entry " + entry.InternalSlashPath + " in package " + entry.Package.Uid);
            Stream = zip.GetInputStream(zipEntry);
        }

        public Stream Stream { get; }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }

    public enum ReferenceVersionOption
    {
        Latest,
        Minimum,
        Exact
    }

    public class VarPackage
    {
        protected VarFileEntry metaEntry;
        protected JSONClass jsonCache;
        public Dictionary<string, bool> customOptions;
        public bool isNewestEnabledVersion;

        public VarPackage(string uid, string path, VarPackageGroup group, string creator, string name, int version)
        {
            Uid = uid;
            Path = path.Replace('/', '\\');
            FullPath = System.IO.Path.GetFullPath(path.Replace('\\', '/'));
            Group = group;
            Version = version;
            Scan();
        }

        public string Uid { get; protected set; }
        public string Path { get; protected set; }
        public string FullPath { get; protected set; }
        public VarPackageGroup Group { get; protected set; }
        public int Version { get; protected set; }
        public long Size { get; protected set; }
        public DateTime LastWriteTime { get; protected set; }
        public bool IsSimulated { get; protected set; }
        public ZipFile ZipFile { get; protected set; }
        public List<VarFileEntry> FileEntries { get; protected set; }
        public List<string> DirectoryEntries { get; protected set; }
        public string LicenseType { get; protected set; }
        public string SecondaryLicenseType { get; protected set; }
        public string EAEndYear { get; protected set; }
        public string EAEndMonth { get; protected set; }
        public string EAEndDay { get; protected set; }
        public ReferenceVersionOption StandardReferenceVersionOption { get; protected set; }
        public ReferenceVersionOption ScriptReferenceVersionOption { get; protected set; }
        public string Description { get; protected set; }
        public string Credits { get; protected set; }
        public string Instructions { get; protected set; }
        public string PromotionalLink { get; protected set; }
        public string ProgramVersion { get; protected set; }
        public List<string> Contents { get; protected set; }
        public List<string> PackageDependencies { get; protected set; }
        public List<string> PackageDependenciesMissing { get; protected set; }
        public bool HasMissingDependencies { get; protected set; }
        public bool HadReferenceIssues { get; protected set; }

        // Reads the zip's entries and keeps it open; its folders (and their parents) become DirectoryEntries.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Scan()
        {
            FileEntries = new List<VarFileEntry>();
            DirectoryEntries = new List<string>();
            FileInfo info = new FileInfo(FullPath);
            Size = info.Length;
            LastWriteTime = info.LastWriteTime;
            try
            {
                ZipFile = new ZipFile(FullPath);
                HashSet<string> directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ZipEntry entry in ZipFile)
                {
                    string name = entry.Name.TrimEnd('/');
                    for (int slash = entry.IsFile ? name.LastIndexOf('/') : name.Length; slash > 0; slash = name.LastIndexOf('/', slash - 1))
                        if (directories.Add(name.Substring(0, slash))) DirectoryEntries.Add(name.Substring(0, slash));
                    if (!entry.IsFile) continue;
                    VarFileEntry file = new VarFileEntry(this, entry.Name, entry.DateTime, entry.Size);
                    FileEntries.Add(file);
                    if (entry.Name == "meta.json") metaEntry = file;
                }
            }
            catch (Exception exception)
            {
                ZipFile = null;
                Console.WriteLine("Exception during package scan of " + Uid + ": " + exception.Message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadMetaData()
        {
            JSONNode meta = metaEntry == null ? null : JSON.Parse(FileManager.ReadAllText(metaEntry));
            if (meta == null) meta = new JSONClass();
            LicenseType = meta["licenseType"] ?? "MISSING";
            SecondaryLicenseType = meta["secondaryLicenseType"];
            EAEndYear = meta["EAEndYear"];
            EAEndMonth = meta["EAEndMonth"];
            EAEndDay = meta["EAEndDay"];
            StandardReferenceVersionOption = ReadOption(meta["standardReferenceVersionOption"], ReferenceVersionOption.Latest);
            ScriptReferenceVersionOption = ReadOption(meta["scriptReferenceVersionOption"], ReferenceVersionOption.Exact);
            Description = meta["description"];
            Credits = meta["credits"];
            Instructions = meta["instructions"];
            PromotionalLink = meta["promotionalLink"];
            ProgramVersion = meta["programVersion"];
            Contents = new List<string>();
            if (meta["contentList"] != null)
                foreach (JSONNode item in meta["contentList"].AsArray) Contents.Add(item);
            PackageDependencies = new List<string>();
            if (meta["dependencies"] != null) PackageDependencies.AddRange(meta["dependencies"].AsObject.Keys);
            PackageDependenciesMissing = PackageDependencies.FindAll(uid => FileManager.GetPackage(uid) == null);
            HasMissingDependencies = PackageDependenciesMissing.Count != 0;
            customOptions = new Dictionary<string, bool>();
            if (meta["customOptions"] != null)
                foreach (string key in meta["customOptions"].AsObject.Keys) customOptions[key] = meta["customOptions"][key].AsBool;
            HadReferenceIssues = meta["hadReferenceIssues"] != null && meta["hadReferenceIssues"].AsBool;
        }

        private static ReferenceVersionOption ReadOption(string text, ReferenceVersionOption fallback)
        {
            return Enum.TryParse(text, out ReferenceVersionOption option) ? option : fallback;
        }

        // Reads the package's .vamcachejson when its .vamcachemeta holds this package's size, else builds both.
        public void SyncJSONCache()
        {
            if (!CacheManager.CachingEnabled) return;
            string directory = CacheManager.GetPackageJSONCacheDir();
            string jsonPath = System.IO.Path.Combine(directory, Uid + ".vamcachejson");
            string metaPath = System.IO.Path.Combine(directory, Uid + ".vamcachemeta");
            try
            {
                if (File.Exists(metaPath) && File.Exists(jsonPath) && JSON.Parse(File.ReadAllText(metaPath))["size"] == Size.ToString())
                {
                    jsonCache = JSON.Parse(File.ReadAllText(jsonPath)).AsObject;
                    return;
                }
                JSONClass cache = new JSONClass();
                foreach (VarFileEntry entry in FileEntries)
                    if (entry.Name.EndsWith(".vmi", StringComparison.OrdinalIgnoreCase) || entry.Name.EndsWith(".vam", StringComparison.OrdinalIgnoreCase))
                        cache[entry.InternalSlashPath] = JSON.Parse(FileManager.ReadAllText(entry));
                Directory.CreateDirectory(directory);
                File.WriteAllText(jsonPath, cache.ToString(string.Empty));
                File.WriteAllText(metaPath, "{\"type\":\"json\",\"size\":\"" + Size + "\",\"date\":\"" + LastWriteTime + "\"}");
                jsonCache = cache;
            }
            catch (Exception exception)
            {
                Console.WriteLine("Exception during JSON cache sync of " + Uid + ": " + exception.Message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public JSONNode GetJSONCache(string filePath)
        {
            return jsonCache == null ? null : jsonCache[filePath];
        }
    }

    public class VarPackageGroup
    {
        public VarPackageGroup(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public VarPackage NewestPackage { get; internal set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetCustomOption(string optionName)
        {
            return NewestPackage != null && NewestPackage.customOptions != null &&
                NewestPackage.customOptions.TryGetValue(optionName, out bool value) && value;
        }
    }

    public static class FileManager
    {
        private static readonly List<VarPackage> Packages = new List<VarPackage>();
        private static readonly Dictionary<string, VarPackage> PackagesByUid = new Dictionary<string, VarPackage>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, VarFileEntry> PackageEntries = new Dictionary<string, VarFileEntry>(StringComparer.OrdinalIgnoreCase);

        // Registers every AddonPackages/Creator.Name.Version.var, loads each one's metadata, then syncs the JSON caches.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Refresh()
        {
            Packages.Clear();
            PackagesByUid.Clear();
            PackageEntries.Clear();
            Dictionary<string, VarPackageGroup> groups = new Dictionary<string, VarPackageGroup>(StringComparer.OrdinalIgnoreCase);
            string[] files = Directory.Exists("AddonPackages") ? Directory.GetFiles("AddonPackages", "*.var", SearchOption.AllDirectories) : new string[0];
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                string uid = Path.GetFileNameWithoutExtension(file);
                string[] parts = uid.Split('.');
                if (parts.Length != 3 || !int.TryParse(parts[2], out int version) || PackagesByUid.ContainsKey(uid)) continue;
                string groupName = parts[0] + "." + parts[1];
                if (!groups.TryGetValue(groupName, out VarPackageGroup group)) groups.Add(groupName, group = new VarPackageGroup(groupName));
                VarPackage package = new VarPackage(uid, file, group, parts[0], parts[1], version);
                Packages.Add(package);
                PackagesByUid.Add(uid, package);
                foreach (VarFileEntry entry in package.FileEntries)
                {
                    PackageEntries[entry.Path] = entry;
                    PackageEntries[entry.Uid] = entry;
                }
                if (group.NewestPackage == null || version > group.NewestPackage.Version) group.NewestPackage = package;
            }
            foreach (VarPackage package in Packages)
            {
                package.isNewestEnabledVersion = package.Group.NewestPackage == package;
                package.LoadMetaData();
            }
            SyncJSONCache();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SyncJSONCache()
        {
            foreach (VarPackage package in Packages) package.SyncJSONCache();
        }

        public static List<VarPackage> GetPackages()
        {
            return new List<VarPackage>(Packages);
        }

        public static VarPackage GetPackage(string uid)
        {
            return PackagesByUid.TryGetValue(uid, out VarPackage package) ? package : null;
        }

        public static string GetFullPath(string path)
        {
            return Path.GetFullPath(path.Replace('\\', '/'));
        }

        // A package entry by its Path or Uid, else a loose file.
        public static FileEntry GetFileEntry(string path, bool restrictPath = false)
        {
            if (PackageEntries.TryGetValue(path, out VarFileEntry entry)) return entry;
            string loose = path.Replace('\\', '/');
            return File.Exists(loose) ? new FileEntry(loose) : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FindAllFiles(string dir, string pattern, List<FileEntry> foundFiles, bool restrictPath = false)
        {
            string folder = dir.Replace('\\', '/').Trim('/');
            foreach (VarPackage package in Packages)
            {
                if (!package.DirectoryEntries.Exists(d => string.Equals(d, folder, StringComparison.OrdinalIgnoreCase))) continue;
                foreach (VarFileEntry entry in package.FileEntries)
                    if (entry.InternalSlashPath.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase) && FileSystemName.MatchesSimpleExpression(pattern, entry.Name))
                        foundFiles.Add(entry);
            }
            if (Directory.Exists(folder))
                foreach (string file in Directory.GetFiles(folder, pattern, SearchOption.AllDirectories))
                    foundFiles.Add(new FileEntry(file));
        }

        public static string ReadAllText(FileEntry entry)
        {
            VarFileEntry packageEntry = entry as VarFileEntry;
            if (packageEntry == null) return File.ReadAllText(entry.FullPath);
            using (VarFileEntryStream stream = new VarFileEntryStream(packageEntry))
            using (StreamReader reader = new StreamReader(stream.Stream))
                return reader.ReadToEnd();
        }
    }
}
