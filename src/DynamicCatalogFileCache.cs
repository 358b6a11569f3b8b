/*
 * Caches the file lists that FileManager.FindAllFiles builds for "*.vam" searches in four clothing
 * and hair directories, so later searches append the stored list instead of scanning again. The
 * Harmony prefix checks eligibility, and on a cache hit it appends the cached entries and skips
 * the original method. On a miss, it records the list's starting count in the state struct, and
 * the postfix stores only the entries the scan added. Invalidate clears all stored lists, and one
 * lock guards the shared dictionary and hit flag.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MVR.FileManagement;

namespace VaMMorphOptimizer
{
    internal static class DynamicCatalogFileCache
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Keys are normalized paths compared ignoring case, so "custom/hair/male" and
        /// "Custom/Hair/Male" share one entry.
        /// </summary>
        private static readonly Dictionary<string, List<FileEntry>> Entries = new Dictionary<string, List<FileEntry>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Limits the hit log message to once until Invalidate resets it.
        /// </summary>
        private static bool _reportedHit;

        internal static bool IsEligible(string dir, string pattern, bool restrictPath, out string key)
        {
            key = null;
            if (!OptimizerState.IsEnabled || restrictPath || !string.Equals(pattern, "*.vam", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(dir))
            {
                return false;
            }
            // For example, "\Custom\Hair\Female\" becomes "Custom/Hair/Female" before the
            // comparisons below.
            string normalized = dir.Replace('\\', '/').Trim('/');
            if (!string.Equals(normalized, "Custom/Clothing/Female", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(normalized, "Custom/Clothing/Male", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(normalized, "Custom/Hair/Female", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(normalized, "Custom/Hair/Male", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            key = normalized;
            return true;
        }

        internal static bool TryAppend(string key, List<FileEntry> destination)
        {
            if (destination == null)
            {
                return false;
            }
            List<FileEntry> cached;
            lock (Sync)
            {
                if (!Entries.TryGetValue(key, out cached))
                {
                    return false;
                }
                // Cached entries are appended, so anything already in the caller's list stays
                // ahead of them.
                destination.AddRange(cached);
                if (!_reportedHit)
                {
                    _reportedHit = true;
                    if (MorphOptimizerPlugin.Log != null)
                    {
                        MorphOptimizerPlugin.Log.LogInfo("Dynamic clothing/hair catalog file-list cache is active.");
                    }
                }
            }
            return true;
        }

        internal static void Capture(string key, List<FileEntry> source, int startCount)
        {
            if (source == null || startCount < 0 || startCount > source.Count)
            {
                return;
            }
            // Keeps only the tail the scan added: if the list held 3 entries before and 10 after,
            // the last 7 are cached, as a separate list.
            List<FileEntry> captured = source.GetRange(startCount, source.Count - startCount);
            lock (Sync)
            {
                Entries[key] = captured;
            }
        }

        internal static void Invalidate()
        {
            lock (Sync)
            {
                Entries.Clear();
                _reportedHit = false;
            }
        }
    }

    internal struct CatalogFindState
    {
        internal bool Eligible;
        internal bool UsedCache;
        internal int StartCount;
        internal string Key;
    }

    [HarmonyPatch(typeof(FileManager), "FindAllFiles")]
    internal static class DynamicCatalogFindAllFilesPatch
    {
        private static bool Prefix(string dir, string pattern, List<FileEntry> foundFiles, bool restrictPath, out CatalogFindState __state)
        {
            __state = default(CatalogFindState);
            string key;
            if (!DynamicCatalogFileCache.IsEligible(dir, pattern, restrictPath, out key))
            {
                return true;
            }
            __state.Eligible = true;
            __state.Key = key;
            // Recorded before any append so the postfix can separate this scan's results from
            // earlier contents.
            __state.StartCount = foundFiles == null ? 0 : foundFiles.Count;
            if (!DynamicCatalogFileCache.TryAppend(key, foundFiles))
            {
                return true;
            }
            __state.UsedCache = true;
            // Returning false skips the original scan; the postfix still runs but sees UsedCache
            // and returns.
            return false;
        }

        private static void Postfix(List<FileEntry> foundFiles, CatalogFindState __state)
        {
            // Stores results only after a real scan of an eligible directory, never re-storing a
            // cache hit's own output.
            if (!__state.Eligible || __state.UsedCache)
            {
                return;
            }
            DynamicCatalogFileCache.Capture(__state.Key, foundFiles, __state.StartCount);
        }
    }
}
