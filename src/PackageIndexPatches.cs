/*
 * Harmony patches that route VaM's package indexing through a persistent index. A
 * FileManager.Refresh prefix clears catalog and JSON caches and opens a refresh, and its postfix
 * closes it. VarPackage.Scan and LoadMetaData are skipped when the index restores their results,
 * and their results are captured afterwards. Creating a VarFileEntryStream first ensures its
 * package's zip is open.
 */
using System;
using HarmonyLib;
using MVR.FileManagement;

namespace VaMMorphOptimizer
{
    [HarmonyPatch(typeof(FileManager), "Refresh")]
    internal static class PackageIndexRefreshPatch
    {
        private static void Prefix()
        {
            DynamicCatalogFileCache.Invalidate();
            ParallelPackageJsonCacheBuilder.Reset();
            if (OptimizerState.IsEnabled && MorphOptimizerPlugin.Log != null)
                MorphOptimizerPlugin.Log.LogInfo("Package index refresh hook entered.");
            PersistentPackageIndex.BeginRefresh();
        }

        private static void Postfix()
        {
            PersistentPackageIndex.EndRefresh();
        }
    }

    [HarmonyPatch(typeof(VarPackage), "Scan")]
    internal static class PackageIndexScanPatch
    {
        private static bool Prefix(VarPackage __instance)
        {
            // Harmony postfixes still run when a prefix skips the original, so CaptureCatalog also
            // sees hydrated packages.
            return !PersistentPackageIndex.TryHydrate(__instance);
        }

        private static void Postfix(VarPackage __instance)
        {
            PersistentPackageIndex.CaptureCatalog(__instance);
        }
    }

    [HarmonyPatch(typeof(VarPackage), "LoadMetaData")]
    internal static class PackageIndexMetadataPatch
    {
        private static bool Prefix(VarPackage __instance)
        {
            return !PersistentPackageIndex.TryRestoreMetadata(__instance);
        }

        private static void Postfix(VarPackage __instance)
        {
            PersistentPackageIndex.CaptureMetadata(__instance);
        }
    }

    [HarmonyPatch(typeof(VarFileEntryStream), MethodType.Constructor,
        new Type[] { typeof(VarFileEntry) })]
    internal static class PackageIndexLazyZipPatch
    {
        private static void Prefix(VarFileEntry __0)
        {
            if (__0 != null)
                PersistentPackageIndex.EnsureZipOpen(__0.Package);
        }
    }
}
