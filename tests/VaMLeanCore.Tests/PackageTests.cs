/*
 * Tests the plug-in's package work in VaM: JSON caches built in parallel, a morph descriptor index
 * saved to disk, cached clothing file lists, and a package index that restores unchanged packages.
 * Each [Fact] prepares a VamFolder and runs static game methods in new processes through
 * VamFolder.Run, asserting on the log. Several facts run the same folder more than once, so files
 * written by one run (caches, the index, scanned.txt) change what the next run does. Game methods
 * assert on VaM's objects, reading private fields with Traverse, and Describe turns packages,
 * morphs and entries into text so two runs can be compared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx.Bootstrap;
using HarmonyLib;
using ICSharpCode.SharpZipLib.Zip;
using MVR.FileManagement;
using SimpleJSON;
using UnityEngine;
using Xunit;

namespace VaMLeanCore.Tests
{
    public class PackageTests
    {
        private const string Female = "Custom/Atom/Person/Morphs/female/";

        /// <summary>
        /// Adds a package holding one female morph (.vmi descriptor plus .vmb data) and a clothing
        /// .vam of the same name, so both morph and clothing JSON go into its cache; the morph id
        /// is the name in lower case.
        /// </summary>
        private static void AddMorphPackage(VamFolder vam, string uid, string name)
        {
            vam.AddVar(uid, (Female + name + ".vmi", VamFolder.Morph(name.ToLowerInvariant(), name)), (Female + name + ".vmb", "x"),
                ("Custom/Clothing/Female/" + name + "/" + name + ".vam", "{\"id\":\"" + name + "\"}"));
        }

        /// <summary>
        /// Reads the package's private jsonCache field, which ParallelGame expects to be null until
        /// a JSON lookup loads it.
        /// </summary>
        private static JSONClass JsonCache(VarPackage package)
        {
            return Traverse.Create(package).Field("jsonCache").GetValue<JSONClass>();
        }

        /// <summary>
        /// Three packages on two workers: two build their JSON cache and A.Broken.1, whose
        /// descriptor is cut-off JSON, fails; its exception line must appear exactly once in the
        /// log, although ParallelGame looks it up twice more.
        /// </summary>
        [Fact]
        public void PackageJsonCachesAreBuiltInParallel()
        {
            using VamFolder vam = new VamFolder();
            vam.Write("BepInEx/config/com.pluginauthor.vam.leancore.cfg", "[CacheBuilder]\nThreads = 2\n");
            AddMorphPackage(vam, "A.One.1", "Smile");
            AddMorphPackage(vam, "A.Two.1", "Frown");
            vam.AddVar("A.Broken.1", (Female + "Bad.vmi", "{\"id\":"), (Female + "Bad.vmb", "x"));
            string log = vam.Run(ParallelGame);
            Assert.Contains("Parallel package JSON preparation started: packages=3, workers=2.", log);
            Assert.Contains("Parallel package JSON preparation completed: packages=3, built=2, existing=0, failed=1", log);
            Assert.Contains("Deferred global package JSON cache sweep #1", log);
            Assert.Single(log.Split('\n'), line => line.StartsWith("Exception during JSON cache sync of A.Broken.1"));
        }

        public static void ParallelGame()
        {
            FileManager.Refresh();
            // After the refresh no package holds its cache in memory, yet A.One.1's cache metadata
            // is on disk and the broken package has no cache JSON file.
            Assert.All(FileManager.GetPackages(), package => Assert.Null(JsonCache(package)));
            Assert.True(File.Exists(Path.Combine(CacheManager.GetPackageJSONCacheDir(), "A.One.1.vamcachemeta")));
            Assert.False(File.Exists(Path.Combine(CacheManager.GetPackageJSONCacheDir(), "A.Broken.1.vamcachejson")));
            VarPackage one = FileManager.GetPackage("A.One.1");
            // The first lookup loads the package's cache; a lookup of another file in the same
            // package must reuse that same object rather than load again.
            Assert.Equal("Smile", (string)one.GetJSONCache(Female + "Smile.vmi")["displayName"]);
            JSONClass loaded = JsonCache(one);
            Assert.Equal("Smile", (string)one.GetJSONCache("Custom/Clothing/Female/Smile/Smile.vam")["id"]);
            Assert.Same(loaded, JsonCache(one));
            VarPackage broken = FileManager.GetPackage("A.Broken.1");
            // The broken package gives null on the first lookup and again on the second.
            Assert.Null(broken.GetJSONCache(Female + "Bad.vmi"));
            Assert.Null(broken.GetJSONCache(Female + "Bad.vmi"));
        }

        /// <summary>
        /// Run one captures the index while building JSON caches and saves it; run two validates it
        /// and serves both morphs from it. Replacing A.Two.1 makes validation fail, and the
        /// following run must show Pout, not the stale Frown. Run five quits while the index build
        /// is reading.
        /// </summary>
        [Fact]
        public void MorphDescriptorIndexIsCapturedThenValidated()
        {
            using VamFolder vam = new VamFolder();
            AddMorphPackage(vam, "A.One.1", "Smile");
            AddMorphPackage(vam, "A.Two.1", "Frown");
            Assert.Contains("Captured morph descriptor index during package JSON generation: packages=2, morphs=2", vam.Run(MorphIndexGame));
            Assert.True(File.Exists(Path.Combine(vam.Root, "BepInEx/cache/VaMLeanCore/morph-descriptors-v1.bin")));
            string second = vam.Run(MorphIndexGame);
            Assert.Contains("Validated morph descriptor index: morphs=2", second);
            Assert.Contains("Morph descriptor fast path: hits=2, fallbacks=0", second);
            // Same uid, new content: Frown.vmi now describes Pout, and Bad.vam is cut-off JSON, so
            // this package's JSON cache cannot be rebuilt.
            vam.AddVar("A.Two.1", (Female + "Frown.vmi", VamFolder.Morph("pout", "Pout")), (Female + "Frown.vmb", "x"), ("Custom/Clothing/Female/Bad.vam", "{\"id\":"));
            Assert.DoesNotContain("Validated morph descriptor index", vam.Run(MorphIndexGame));
            // Its JSON cache could not be rebuilt, so the old one is left: the index must not take Frown from it.
            vam.Run(PoutGame);
            // SlowRead holds a read for 30 seconds, so a run under 20 seconds shows that the quit
            // did not wait for it.
            System.Diagnostics.Stopwatch quit = System.Diagnostics.Stopwatch.StartNew();
            vam.Run(QuitDuringIndexBuildGame);
            Assert.True(quit.Elapsed.TotalSeconds < 20, "the game waited for the background morph index build to quit");

            using VamFolder flat = new VamFolder();
            // With min and max both 0 the bank refuses the morph, yet the fast path must count one
            // hit and no fallback.
            flat.AddVar("A.Flat.1", (Female + "Flat.vmi", VamFolder.Morph("flat", "Flat").Replace("\"max\":\"1\"", "\"max\":\"0\"")), (Female + "Flat.vmb", "x"));
            Assert.Contains("Morph descriptor fast path: hits=1, fallbacks=0", flat.Run(RefusedMorphGame));

            using VamFolder later = new VamFolder();
            AddMorphPackage(later, "A.One.1", "Smile");
            later.AddVar("A.Next.1", (Female + "Smile.vmi", VamFolder.Morph("grinning", "Grinning")), (Female + "Smile.vmb", "x"));
            later.Run(LaterRefreshGame);
        }

        // A package replaced before a later refresh in the same session: its morphs come from the new file.
        public static void LaterRefreshGame()
        {
            // Moving A.Next.1 out of AddonPackages first leaves only A.One.1, so the first refresh
            // sees the original Smile.
            File.Move("AddonPackages/A.Next.1.var", "next.var");
            FileManager.Refresh();
            Assert.NotNull(MorphTests.Bank("female").GetMorphByDisplayName("Smile"));
            // Overwriting A.One.1.var with A.Next.1's content keeps the uid but changes the file;
            // the second refresh must read Grinning from it instead of reusing Smile from the
            // first.
            File.Move("next.var", "AddonPackages/A.One.1.var", true);
            FileManager.Refresh();
            Assert.NotNull(MorphTests.Bank("female").GetMorphByDisplayName("Grinning"));
        }

        /// <summary>
        /// Set by SlowRead once the background build reaches ReadPackageCache, so the game quits
        /// only while a read is in progress.
        /// </summary>
        private static readonly ManualResetEventSlim IndexBuildReading = new ManualResetEventSlim();

        // The user quits while the background morph index build is still reading the packages' caches.
        public static void QuitDuringIndexBuildGame()
        {
            // Prefixes the index's ReadPackageCache, found by its name string, with SlowRead; a
            // void prefix lets the original run after it.
            new Harmony("tests").Patch(AccessTools.Method("VaMMorphOptimizer.PersistentMorphDescriptorIndex:ReadPackageCache"), new HarmonyMethod(typeof(PackageTests), nameof(SlowRead)));
            FileManager.Refresh();
            // Returns once a read has started, waiting up to ten seconds; Program.Main then quits
            // while the build is still inside SlowRead.
            Assert.True(IndexBuildReading.Wait(10000));
        }

        public static void SlowRead()
        {
            IndexBuildReading.Set();
            Thread.Sleep(30000);
        }

        public static void PoutGame()
        {
            FileManager.Refresh();
            // After the failed validation the morph must come from the new package file, so Pout
            // is found by display name.
            Assert.NotNull(MorphTests.Bank("female").GetMorphByDisplayName("Pout"));
        }

        // A morph the bank refuses (min == max) is not reported as imported.
        public static void RefusedMorphGame()
        {
            FileManager.Refresh();
            DAZMorphBank bank = new DAZMorphBank { autoImportFolder = "Custom/Atom/Person/Morphs/female" };
            // Calls the bank's private RuntimeImportMorph on the flat morph directly; the refused
            // import must return false.
            Assert.False(Traverse.Create(bank).Method("RuntimeImportMorph", FileManager.GetFileEntry("A.Flat.1:/" + Female + "Flat.vmi"), false, false, false).GetValue<bool>());
            // The pause of over a second before a frame gives the plug-in its chance to log the
            // fast-path counts that the caller checks.
            Thread.Sleep(1100);
            PlayerLoop.Frame();
        }

        public static void MorphIndexGame()
        {
            FileManager.Refresh();
            DAZMorphBank bank = new DAZMorphBank { autoImportFolder = "Custom/Atom/Person/Morphs/female" };
            bank.RefreshPackageMorphs();
            // Both morphs wait for demand, and Smile must report version v1, whether it was served
            // from the index or from a full import.
            Assert.Equal(2, Traverse.Create(bank).Field("_unactivatedMorphs").GetValue<List<DAZMorph>>().Count);
            Assert.Equal("v1", bank.GetMorphByDisplayName("Smile").version);
            Thread.Sleep(1100);
            PlayerLoop.Frame();
        }

        /// <summary>
        /// Clothing file lists stay as first found until FileManager.Refresh: a file written
        /// afterwards is missed by a second search and found after the refresh.
        /// </summary>
        [Fact]
        public void ClothingFileListsAreCachedUntilRefresh()
        {
            using VamFolder vam = new VamFolder();
            AddMorphPackage(vam, "A.One.1", "Dress");
            vam.Write("Custom/Clothing/Female/Shirt/Shirt.vam", "{}");
            Assert.Contains("Dynamic clothing/hair catalog file-list cache is active.", vam.Run(FileListGame));
        }

        public static void FileListGame()
        {
            FileManager.Refresh();
            List<FileEntry> first = new List<FileEntry>(), second = new List<FileEntry>(), third = new List<FileEntry>();
            FileManager.FindAllFiles("Custom/Clothing/Female", "*.vam", first);
            File.WriteAllText("Custom/Clothing/Female/Shirt/Skirt.vam", "{}");
            FileManager.FindAllFiles("Custom/Clothing/Female", "*.vam", second);
            // Dress.vam comes from the package and Shirt.vam from the folder on disk.
            Assert.Equal(new[] { "Dress.vam", "Shirt.vam" }, first.Select(e => e.Name).OrderBy(n => n));
            Assert.Equal(first, second);
            FileManager.Refresh();
            FileManager.FindAllFiles("Custom/Clothing/Female", "*.vam", third);
            // Three after the refresh: Dress, Shirt and the new Skirt.
            Assert.Equal(3, third.Count);
        }

        /// <summary>
        /// Run one scans the three packages and writes the index; run two restores all three from
        /// it and writes nothing. A.Stamped.1 is built with SharpZipLib and an extended Unix
        /// modification time on its entry, so a package with UTC entry times must restore unchanged
        /// too.
        /// </summary>
        [Fact]
        public void PackageIndexRestoresUnchangedPackages()
        {
            using VamFolder vam = new VamFolder();
            // The metadata carries a license, description, content list, options and a dependency
            // on the absent Gone.Pack.1, all of which a restored package must keep.
            vam.AddVar("A.One.1", ("meta.json", "{\"licenseType\":\"CC BY\",\"description\":\"One\",\"contentList\":[\"Custom/Atom/Person/Morphs/female/Smile.vmi\"],\"dependencies\":{\"A.Two.1\":{},\"Gone.Pack.1\":{}},\"customOptions\":{\"preloadMorphs\":\"false\"}}"),
                (Female + "Smile.vmi", VamFolder.Morph("smile", "Smile")), (Female + "Smile.vmb", "x"), ("Custom/Clothing/Female/Smile/Smile.vam", "{}"));
            AddMorphPackage(vam, "A.Two.1", "Frown");
            // A package from a zip tool that stamps its entries with their UTC time.
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(Path.Combine(vam.Root, "AddonPackages", "A.Stamped.1.var"))))
            {
                ZipExtraData extra = new ZipExtraData();
                extra.AddEntry(new ExtendedUnixData { ModificationTime = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), Include = ExtendedUnixData.Flags.ModificationTime });
                zip.PutNextEntry(new ZipEntry("meta.json") { ExtraData = extra.GetEntryData() });
                zip.Write(Encoding.UTF8.GetBytes("{}"));
            }
            Assert.Contains("Package index refresh: packages=3, restored=0, scanned=3, metadata-restored=0, removed=0, written=True", vam.Run(IndexGame));
            Assert.Contains("Package index refresh: packages=3, restored=3, scanned=0, metadata-restored=3, removed=0, written=False", vam.Run(IndexGame));
        }

        // The first run keeps what VaM holds after a scan; a run on a restored index must hold the same.
        public static void IndexGame()
        {
            FileManager.Refresh();
            // scanned.txt is written in the game folder, the current directory, by the first run,
            // so its presence marks the restored run.
            bool restored = File.Exists("scanned.txt");
            // Restored packages have no open ZipFile; scanned ones do.
            Assert.All(FileManager.GetPackages(), package => Assert.Equal(restored, package.ZipFile == null));
            DAZMorphBank bank = new DAZMorphBank { autoImportFolder = "Custom/Atom/Person/Morphs/female" };
            bank.RefreshPackageMorphs();
            List<FileEntry> clothing = new List<FileEntry>();
            FileManager.FindAllFiles("Custom/Clothing/Female", "*.vam", clothing);
            VarPackage one = FileManager.GetPackage("A.One.1");
            // A.Two.1 is present, so Gone.Pack.1 is the only missing dependency.
            Assert.Equal(new[] { "Gone.Pack.1" }, one.PackageDependenciesMissing);
            // The text covers all packages, the Smile morph, the clothing list, Smile's cached
            // JSON and a file read through the package, so the restored run must match the scanned
            // one character for character.
            string state = Describe(FileManager.GetPackages()) + Describe(bank.GetMorphByDisplayName("Smile")) + Describe(clothing) +
                one.GetJSONCache(Female + "Smile.vmi").ToString() + FileManager.ReadAllText(FileManager.GetFileEntry(one.Path + ":\\Custom\\Clothing\\Female\\Smile\\Smile.vam"));
            if (restored) Assert.Equal(File.ReadAllText("scanned.txt"), state);
            else File.WriteAllText("scanned.txt", state);
            // An entry of a package restored before a later refresh, and one read with the master switch turned off, still open.
            FileEntry held = FileManager.GetFileEntry("A.Two.1:/Custom/Clothing/Female/Frown/Frown.vam");
            // An entry taken before this second refresh must still read its text after it.
            FileManager.Refresh();
            Assert.Equal("{\"id\":\"Frown\"}", FileManager.ReadAllText(held));
            // The master switch is turned off at run time without saving the config, so the next
            // run sees the file unchanged; a package file must still read afterwards.
            Chainloader.Plugins[0].Config.SaveOnConfigSet = false;
            Chainloader.Plugins[0].Config.Bind("General", "Enabled", true, string.Empty).Value = false;
            Assert.Equal("{}", FileManager.ReadAllText(FileManager.GetFileEntry(one.Path + ":\\Custom\\Clothing\\Female\\Smile\\Smile.vam")));
        }

        /// <summary>
        /// Run one writes the index; then A.One.1 is replaced, A.Two.1 deleted and A.Four.1 added.
        /// Run two restores only A.Three.1, scans A.One.1 and A.Four.1, drops A.Two.1 and rewrites
        /// the index; run three restores all three.
        /// </summary>
        [Fact]
        public void PackageIndexRescansChangedAndDropsRemovedPackages()
        {
            using VamFolder vam = new VamFolder();
            AddMorphPackage(vam, "A.One.1", "Smile");
            string two = vam.AddVar("A.Two.1", ("meta.json", "{}"));
            AddMorphPackage(vam, "A.Three.1", "Pout");
            vam.Run(Refresh);
            AddMorphPackage(vam, "A.One.1", "Frown");
            File.Delete(two);
            AddMorphPackage(vam, "A.Four.1", "Grin");
            Assert.Contains("Package index refresh: packages=3, restored=1, scanned=2, metadata-restored=1, removed=1, written=True", vam.Run(ChangedGame));
            Assert.Contains("Package index refresh: packages=3, restored=3, scanned=0", vam.Run(Refresh));
        }

        public static void Refresh()
        {
            FileManager.Refresh();
        }

        public static void ChangedGame()
        {
            FileManager.Refresh();
            // The rescanned A.One.1 lists its new Frown.vmi.
            Assert.Contains(FileManager.GetPackage("A.One.1").FileEntries, entry => entry.Name == "Frown.vmi");
            Assert.Null(FileManager.GetPackage("A.Two.1"));
        }

        // Every field VaM keeps, entries included, but the open zip and the JSON cache.
        private static string Describe(object value)
        {
            // ToBinary keeps the ticks and the kind, which the default text form of a DateTime
            // would not show in full.
            if (value is DateTime time) return time.ToBinary().ToString();
            // Strings are caught before IEnumerable, which would otherwise print them char by
            // char.
            if (value == null || value is string || value.GetType().IsValueType) return Convert.ToString(value);
            // Collections print each item in order, inside brackets.
            if (value is IEnumerable items) return "[" + string.Join(",", items.Cast<object>().Select(Describe)) + "]";
            StringBuilder text = new StringBuilder("{");
            // Walks from the runtime type up to, but not into, MonoBehaviour or object, taking
            // each class's own fields once; fields of the package, group, zip, JSON and bank types
            // are skipped, so the walk does not follow links back into them.
            for (Type type = value.GetType(); type != typeof(object) && type != typeof(MonoBehaviour); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!new[] { typeof(VarPackage), typeof(VarPackageGroup), typeof(ZipFile), typeof(JSONClass), typeof(DAZMorphBank) }.Contains(field.FieldType))
                        text.Append(field.Name).Append('=').Append(Describe(field.GetValue(value))).Append(';');
            return text.Append('}').ToString();
        }
    }
}
