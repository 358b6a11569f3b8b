/*
 * Declares plain data holders for a morph metadata index, where a package record owns a list of
 * morph descriptors and each descriptor holds an array of formula entries, plus state objects for
 * an index build and for a deferred build.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using HarmonyLib;
using MVR.FileManagement;
using UnityEngine;

namespace VaMMorphOptimizer
{
    internal sealed class IndexedMorphFormula
    {
        internal DAZMorphFormulaTargetType TargetType;
        internal string Target;
        internal float Multiplier;
    }

    internal sealed class IndexedMorphDescriptor
    {
        internal string InternalPath;
        internal string MorphName;
        internal string DisplayName;
        internal string OverrideName;
        internal string Group;
        internal string Region;
        internal string OverrideRegion;
        internal float Min;
        internal float Max;
        internal int NumDeltas;
        internal bool IsPoseControl;
        internal IndexedMorphFormula[] Formulas;
    }

    internal sealed class IndexedMorphPackage
    {
        internal string Uid;
        internal string FullPath;
        internal long Length;
        /// <summary>
        /// Held as a raw long of ticks rather than a DateTime, so comparing two records is a plain
        /// integer comparison.
        /// </summary>
        internal long LastWriteUtcTicks;
        internal List<IndexedMorphDescriptor> Morphs;
    }

    /// <summary>
    /// All members are readonly, so each reference stays fixed for the object's lifetime while the
    /// queue and list contents can still change.
    /// </summary>
    internal sealed class MorphIndexBuildState
    {
        internal readonly object QueueLock = new object();
        internal readonly object ResultLock = new object();
        internal readonly Queue<VarPackage> Queue = new Queue<VarPackage>();
        internal readonly List<IndexedMorphPackage> Packages = new List<IndexedMorphPackage>();
        internal readonly List<string> Failures = new List<string>();
    }

    /// <summary>
    /// Holds a package list, a path and a start value as three mutable fields.
    /// </summary>
    internal sealed class DeferredMorphIndexBuild
    {
        internal List<VarPackage> Packages;
        internal string Path;
        internal long Started;
    }
}
