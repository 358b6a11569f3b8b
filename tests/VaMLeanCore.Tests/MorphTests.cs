/*
 * Checks the plug-in's morph handling by building a temporary VaM folder with VamFolder, writing
 * config files and .var packages into it, and running a static game method in a new process
 * through VamFolder.Run. Each [Fact] arranges the folder and asserts on the printed log or the
 * files left behind, while its paired static method runs inside the game process and asserts on
 * VaM's objects directly. Bank and Morphs are shared helpers: Bank fills a new morph bank from
 * packages, and Morphs reads its private lists through Harmony's Traverse, so tests see which
 * morphs are active and which wait for demand.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;
using MVR.FileManagement;
using UnityEngine;
using Xunit;

namespace VaMLeanCore.Tests
{
    public class MorphTests
    {
        /// <summary>
        /// Package path prefix of female morphs, joined with file names for the .vmi/.vmb entries
        /// and for the favorites folder.
        /// </summary>
        private const string Female = "Custom/Atom/Person/Morphs/female/";

        /// <summary>
        /// Builds a new bank for the gender's folder and fills it from the packages FileManager
        /// knows about; each caller here runs FileManager.Refresh first so that the packages are
        /// known.
        /// </summary>
        internal static DAZMorphBank Bank(string gender)
        {
            DAZMorphBank bank = new DAZMorphBank { autoImportFolder = "Custom/Atom/Person/Morphs/" + gender };
            bank.RefreshPackageMorphs();
            return bank;
        }

        /// <summary>
        /// Reads a private list field of the bank by its name, such as _morphs for active morphs or
        /// _unactivatedMorphs for those waiting for demand.
        /// </summary>
        private static List<DAZMorph> Morphs(DAZMorphBank bank, string list)
        {
            return Traverse.Create(bank).Field(list).GetValue<List<DAZMorph>>();
        }

        /// <summary>
        /// Two runs: the first upgrades an old config, keeping the unknown key Keep = 1, adding the
        /// current sections and dropping PackageIndex and Profiling; the second, with General
        /// Enabled = false, must install nothing and create no cache folder although a morph
        /// package is present.
        /// </summary>
        [Fact]
        public void StartBindsSettingsAndRemovesDevelopmentEntries()
        {
            using VamFolder vam = new VamFolder();
            string cfg = vam.Write("BepInEx/config/com.pluginauthor.vam.leancore.cfg", "[PackageIndex]\nEnabled = true\n\n[Profiling]\nColdStartProfiling = true\n\n[Other]\nKeep = 1\n");
            Assert.Contains("VaM LeanCore 0.8.0 loaded.", vam.Run(PatchedUntilQuit));
            string text = File.ReadAllText(cfg);
            // The rewritten file is checked by substring, so each setting only has to appear
            // somewhere in it.
            foreach (string setting in new[] { "[General]", "Enabled = true", "Diagnostics = false", "[CacheBuilder]", "Threads = 4", "[Compatibility]", "PreloadPackageWhitelist = ", "Keep = 1" })
                Assert.Contains(setting, text);
            Assert.DoesNotContain("PackageIndex", text);
            Assert.DoesNotContain("Profiling", text);

            using VamFolder off = new VamFolder();
            off.Write("BepInEx/config/com.pluginauthor.vam.leancore.cfg", "[General]\nEnabled = false\n");
            off.AddVar("A.Pack.1", (Female + "Smile.vmi", VamFolder.Morph("smile", "Smile")), (Female + "Smile.vmb", "x"));
            Assert.Contains("VaM LeanCore 0.8.0 is disabled by configuration. No runtime patches or accelerators were installed.", off.Run(Unpatched));
            // No cache directory means the disabled plug-in did no package work during the game's
            // refresh.
            Assert.False(Directory.Exists(Path.Combine(off.Root, "BepInEx/cache/VaMLeanCore")));
        }

        /// <summary>
        /// Runs inside the game: patches exist while playing, and a quit removes them, including
        /// those under the native-skin Harmony id; Program.Main quits again after this method
        /// returns.
        /// </summary>
        public static void PatchedUntilQuit()
        {
            Assert.True(Harmony.HasAnyPatches("com.pluginauthor.vam.leancore"));
            PlayerLoop.Quit();
            Assert.False(Harmony.HasAnyPatches("com.pluginauthor.vam.leancore"));
            Assert.False(Harmony.HasAnyPatches("com.pluginauthor.vam.leancore.native-skin"));
        }

        /// <summary>
        /// With the plug-in disabled no method carries a Harmony patch from any owner, and the
        /// refresh then runs only VaM's own code over the morph package.
        /// </summary>
        public static void Unpatched()
        {
            Assert.Empty(Harmony.GetAllPatchedMethods());
            FileManager.Refresh();
        }

        /// <summary>
        /// The package's meta.json asks for its morphs to be preloaded; the plug-in reports that
        /// option as false until the package matches a whitelist entry.
        /// </summary>
        [Fact]
        public void PreloadOptionIsOverriddenUnlessWhitelisted()
        {
            using VamFolder vam = new VamFolder();
            vam.AddVar("A.Preload.1", ("meta.json", "{\"customOptions\":{\"preloadMorphs\":\"true\"}}"), (Female + "Smile.vmi", VamFolder.Morph("smile", "Smile")), (Female + "Smile.vmb", "x"));
            vam.Run(PreloadGame);
        }

        public static void PreloadGame()
        {
            FileManager.Refresh();
            VarPackageGroup group = FileManager.GetPackage("A.Preload.1").Group;
            Assert.False(group.GetCustomOption("preloadMorphs"));
            // With preload refused, the one morph waits for demand.
            Assert.Single(Morphs(Bank("female"), "_unactivatedMorphs"));
            // The value holds two entries separated by ';'; 'A.Preload' names the package without
            // its version, and the option must read true right after the change, with no restart.
            Chainloader.Plugins[0].Config.Bind("Compatibility", "PreloadPackageWhitelist", string.Empty, string.Empty).Value = "Other.Pack; A.Preload";
            Assert.True(group.GetCustomOption("preloadMorphs"));
            // A new bank built after the change gets the morph active.
            Assert.Single(Morphs(Bank("female"), "_morphs"));
        }

        /// <summary>
        /// A female morph waits for demand until a character selector asks for its parameter by
        /// name; the male package morph serves the other-gender lookup.
        /// </summary>
        [Fact]
        public void MorphParametersActivateWaitingMorphs()
        {
            using VamFolder vam = new VamFolder();
            vam.AddVar("A.Pack.1", (Female + "Smile.vmi", VamFolder.Morph("smile", "Smile")), (Female + "Smile.vmb", "x"),
                ("Custom/Atom/Person/Morphs/male/Jaw.vmi", VamFolder.Morph("jaw", "Jaw")), ("Custom/Atom/Person/Morphs/male/Jaw.vmb", "x"));
            vam.Run(ParameterGame);
        }

        public static void ParameterGame()
        {
            FileManager.Refresh();
            DAZMorphBank female = Bank("female");
            DAZMorph waiting = Morphs(female, "_unactivatedMorphs")[0];
            DAZCharacterSelector selector = new DAZCharacterSelector
            {
                morphsControlUI = new GenerateDAZMorphsControlUI { morphBank = female },
                morphsControlUIOtherGender = new GenerateDAZMorphsControlUI { morphBank = Bank("male") }
            };
            // Asking for 'morph: Smile' activates the waiting morph: it moves into _morphs, its
            // jsonFloat is the returned parameter, a second lookup gives the same object, and the
            // name is registered.
            JSONStorableFloat smile = selector.GetFloatJSONParam("morph: Smile");
            Assert.Equal("morph: Smile", smile.name);
            Assert.True(waiting.isDemandActivated);
            Assert.Contains(waiting, Morphs(female, "_morphs"));
            Assert.Same(waiting.jsonFloat, smile);
            Assert.Same(smile, selector.GetFloatJSONParam("morph: Smile"));
            Assert.Contains("morph: Smile", Traverse.Create(selector).Field("registeredMorphNames").GetValue<HashSet<string>>());
            // The 'morphOtherGender: ' prefix looks in the other gender's bank; altName carries
            // the display name Jaw.
            Assert.Equal("Jaw", selector.GetFloatJSONParam("morphOtherGender: Jaw").altName);
            // An unknown display name and an empty one both give null.
            Assert.Null(selector.GetFloatJSONParam("morph: Frown"));
            Assert.Null(selector.GetFloatJSONParam("morph: "));
        }

        /// <summary>
        /// A morph named by a .fav file in the favorites folder is active at once; one made
        /// favorite later must be seen by the next bank even though the folder time is set back.
        /// </summary>
        [Fact]
        public void FavoriteMorphsAreActivated()
        {
            using VamFolder vam = new VamFolder();
            vam.AddVar("A.Pack.1", (Female + "Smile.vmi", VamFolder.Morph("smile", "Smile")), (Female + "Smile.vmb", "x"),
                (Female + "Frown.vmi", VamFolder.Morph("frown", "Frown")), (Female + "Frown.vmb", "x"));
            vam.Write(Female + "favorites/Smile.fav", string.Empty);
            vam.Run(FavoriteGame);
        }

        public static void FavoriteGame()
        {
            FileManager.Refresh();
            DAZMorphBank bank = Bank("female");
            DAZMorph smile = Assert.Single(Morphs(bank, "_morphs"));
            Assert.True(smile.favorite);
            DAZMorph frown = Assert.Single(Morphs(bank, "_unactivatedMorphs"));
            // A coarse clock: the favorites folder keeps its time, so only SetFavorite tells the plug-in.
            System.DateTime folderTime = Directory.GetLastWriteTimeUtc(Female + "favorites");
            frown.SetFavorite(true);
            Directory.SetLastWriteTimeUtc(Female + "favorites", folderTime);
            // Two favorites in a fresh bank: Smile from the file and Frown from SetFavorite.
            Assert.Equal(2, Morphs(Bank("female"), "_morphs").FindAll(m => m.favorite).Count);
        }

        /// <summary>
        /// With Diagnostics on, one bank holding one waiting morph and no favorites must give the
        /// expected counts line.
        /// </summary>
        [Fact]
        public void DiagnosticsLogMorphBankCounts()
        {
            using VamFolder vam = new VamFolder();
            vam.Write("BepInEx/config/com.pluginauthor.vam.leancore.cfg", "[General]\nDiagnostics = true\n");
            vam.AddVar("A.Pack.1", (Female + "Smile.vmi", VamFolder.Morph("smile", "Smile")), (Female + "Smile.vmb", "x"));
            Assert.Contains("Morph optimizer: banks=1, active=0, demand-waiting=1, favorite-flags=0", vam.Run(TenSecondsGame));
        }

        /// <summary>
        /// Runs frames for 10.5 seconds of real time, about 50 ms apart, so the run lasts long
        /// enough for the counts line expected by DiagnosticsLogMorphBankCounts to be printed.
        /// </summary>
        public static void TenSecondsGame()
        {
            FileManager.Refresh();
            Bank("female");
            float end = Time.realtimeSinceStartup + 10.5f;
            while (Time.realtimeSinceStartup < end)
            {
                PlayerLoop.Frame();
                System.Threading.Thread.Sleep(50);
            }
        }
    }
}
