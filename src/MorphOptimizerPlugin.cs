using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ICSharpCode.SharpZipLib.Zip;
using MVR.FileManagement;
using UnityEngine;

namespace VaMMorphOptimizer;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class MorphOptimizerPlugin : BaseUnityPlugin
{
	public const string PluginGuid = "com.pluginauthor.vam.leancore";

	public const string PluginName = "VaM LeanCore";

	public const string PluginVersion = "0.8.0";

	internal static ConfigEntry<bool> PluginEnabled;

	internal static ConfigEntry<bool> Diagnostics;

	internal static ConfigEntry<string> PreloadPackageWhitelist;

	internal static ConfigEntry<int> CacheBuilderThreads;

	internal static ManualLogSource Log;

	private Harmony _harmony;

	private bool _nativeSkinActive;

	private float _nextDiagnosticTime;

	private void Awake()
	{
		Log = Logger;
		PluginEnabled = Config.Bind("General", "Enabled", true, "Master kill switch. Restart VaM after changing this setting.");
		Diagnostics = Config.Bind("General", "Diagnostics", false, "Log morph-bank counts every 10 seconds.");
		CacheBuilderThreads = Config.Bind("CacheBuilder", "Threads", 4, "Package JSON build workers. 0 uses half the logical processors; valid range 0-64. Restart VaM after changing this setting.");
		PreloadPackageWhitelist = Config.Bind("Compatibility", "PreloadPackageWhitelist", string.Empty, "Comma- or semicolon-separated exact package group names that may retain preloadMorphs=true.");
		RemoveDevelopmentConfiguration();
		OptimizerState.RebuildWhitelist(PreloadPackageWhitelist.Value);
		PreloadPackageWhitelist.SettingChanged += delegate
		{
			OptimizerState.RebuildWhitelist(PreloadPackageWhitelist.Value);
		};
		if (!OptimizerState.IsEnabled)
		{
			Logger.LogInfo(PluginName + " " + PluginVersion + " is disabled by configuration. No runtime patches or accelerators were installed.");
			return;
		}
		_harmony = new Harmony(PluginGuid);
		_harmony.PatchAll(typeof(MorphOptimizerPlugin).Assembly);
		_nativeSkinActive = NativeSkinRuntime.Initialize(Logger, PluginGuid);
		_nextDiagnosticTime = Time.realtimeSinceStartup + 10f;
		Logger.LogInfo(PluginName + " " + PluginVersion + " loaded. Morph demand loading, parallel package JSON preparation, fast package indexing, native skin acceleration, and isolated persistent/repeated plugin compilation reuse are active when the master switch is enabled. No game assemblies are replaced.");
	}

	private void RemoveDevelopmentConfiguration()
	{
		ConfigDefinition[] definitions = new ConfigDefinition[]
		{
			new ConfigDefinition("DemandLoading", "OverridePreloadMorphs"),
			new ConfigDefinition("DemandLoading", "ActivateFavorites"),
			new ConfigDefinition("PackageIndex", "Enabled"),
			new ConfigDefinition("PackageIndex", "ParallelCatalogHydration"),
			new ConfigDefinition("PackageIndex", "FastCatalogHydration"),
			new ConfigDefinition("PackageJsonCache", "DemandLoad"),
			new ConfigDefinition("PackageJsonCache", "PersistentRecovery"),
			new ConfigDefinition("PackageJsonCache", "ResetPersistentCache"),
			new ConfigDefinition("TextureLoader", "Threads"),
			new ConfigDefinition("Profiling", "PackageStartupProfiling"),
			new ConfigDefinition("Profiling", "PhysicsPipelineProfiling"),
			new ConfigDefinition("Profiling", "SkinCriticalPathProfiling"),
			new ConfigDefinition("Profiling", "MorphStartupProfiling"),
			new ConfigDefinition("Profiling", "ColdStartProfiling"),
			new ConfigDefinition("Profiling", "PhysicsProfileReportSeconds")
		};
		bool saveOnConfigSet = Config.SaveOnConfigSet;
		bool changed = false;
		Config.SaveOnConfigSet = false;
		try
		{
			PropertyInfo property = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			IDictionary orphanedEntries = property != null ? property.GetValue(Config, null) as IDictionary : null;
			for (int i = 0; i < definitions.Length; i++)
			{
				changed |= Config.Remove(definitions[i]);
				if (orphanedEntries != null && orphanedEntries.Contains(definitions[i]))
				{
					orphanedEntries.Remove(definitions[i]);
					changed = true;
				}
			}
			if (changed)
			{
				Config.Save();
			}
		}
		finally
		{
			Config.SaveOnConfigSet = saveOnConfigSet;
		}
	}

	private void Update()
	{
		float realtimeSinceStartup = Time.realtimeSinceStartup;
		PackageJsonCacheDemandLoader.OnFrame(realtimeSinceStartup);
		PersistentMorphDescriptorIndex.OnFrame();
		PluginCompilationCache.OnFrame();
		if (OptimizerState.IsEnabled && Diagnostics != null && Diagnostics.Value && realtimeSinceStartup >= _nextDiagnosticTime)
		{
			_nextDiagnosticTime = realtimeSinceStartup + 10f;
			OptimizerDiagnostics.LogSnapshot();
		}
	}

	private void OnDestroy()
	{
		PluginCompilationCache.Shutdown();
		if (_nativeSkinActive)
		{
			NativeSkinRuntime.Dispose();
		}
		if (_harmony != null)
		{
			_harmony.UnpatchAll(_harmony.Id);
		}
	}
}
internal static class OptimizerState
{
	internal static long OverriddenPreloadQueries;

	internal static long FavoriteActivations;

	internal static long ParameterLookupActivations;

	internal static long PackageRefreshes;

	internal static long PackageRefreshTicks;

	private static readonly object WhitelistLock = new object();

	private static HashSet<string> _preloadWhitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	internal static bool IsEnabled
	{
		get
		{
			if (MorphOptimizerPlugin.PluginEnabled != null)
			{
				return MorphOptimizerPlugin.PluginEnabled.Value;
			}
			return false;
		}
	}

	internal static void RebuildWhitelist(string value)
	{
		HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		if (!string.IsNullOrEmpty(value))
		{
			foreach (string part in value.Split(new char[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string trimmed = part.Trim();
				if (trimmed.Length != 0)
				{
					names.Add(trimmed);
				}
			}
		}
		lock (WhitelistLock)
		{
			_preloadWhitelist = names;
		}
	}

	internal static bool IsWhitelisted(string packageGroupName)
	{
		lock (WhitelistLock)
		{
			return _preloadWhitelist.Contains(packageGroupName ?? string.Empty);
		}
	}
}
[HarmonyPatch(typeof(JSONStorable), "GetFloatJSONParam")]
internal static class MorphFloatParameterLookupPatch
{
	private const string CurrentGenderPrefix = "morph: ";

	private const string OtherGenderPrefix = "morphOtherGender: ";

	private static readonly FieldInfo RegisteredMorphNamesField = AccessTools.Field(typeof(DAZCharacterSelector), "registeredMorphNames");

	private static readonly FieldInfo OnlyFavoritesField = AccessTools.Field(typeof(DAZCharacterSelector), "_onlyShowFavoriteMorphsInParameterLists");

	private static void Postfix(JSONStorable __instance, string name, ref JSONStorableFloat __result)
	{
		if (__result != null || !OptimizerState.IsEnabled || string.IsNullOrEmpty(name))
		{
			return;
		}
		DAZCharacterSelector selector = __instance as DAZCharacterSelector;
		if (selector == null)
		{
			return;
		}
		bool otherGender;
		string displayName;
		if (name.StartsWith(CurrentGenderPrefix, StringComparison.Ordinal))
		{
			otherGender = false;
			displayName = name.Substring(CurrentGenderPrefix.Length);
		}
		else
		{
			if (!name.StartsWith(OtherGenderPrefix, StringComparison.Ordinal))
			{
				return;
			}
			otherGender = true;
			displayName = name.Substring(OtherGenderPrefix.Length);
		}
		if (displayName.Length == 0)
		{
			return;
		}
		try
		{
			GenerateDAZMorphsControlUI controlUI = otherGender ? selector.morphsControlUIOtherGender : selector.morphsControlUI;
			DAZMorph morph = controlUI == null ? null : controlUI.GetMorphByDisplayName(displayName);
			if (morph == null || morph.jsonFloat == null)
			{
				return;
			}
			if (morph.morphBank != null)
			{
				morph.morphBank.CleanDemandActivatedMorphs();
			}
			morph.jsonFloat.name = name;
			morph.jsonFloat.altName = displayName;
			if (OnlyFavoritesField != null && OnlyFavoritesField.GetValue(selector) is bool onlyFavorites)
			{
				morph.jsonFloat.hidden = onlyFavorites && !morph.favorite;
			}
			selector.RegisterFloat(morph.jsonFloat);
			HashSet<string> registeredNames = RegisteredMorphNamesField == null ? null : RegisteredMorphNamesField.GetValue(selector) as HashSet<string>;
			if (registeredNames == null && RegisteredMorphNamesField != null)
			{
				registeredNames = new HashSet<string>();
				RegisteredMorphNamesField.SetValue(selector, registeredNames);
			}
			if (registeredNames != null)
			{
				registeredNames.Add(name);
			}
			__result = morph.jsonFloat;
			OptimizerState.ParameterLookupActivations++;
		}
		catch (Exception ex)
		{
			if (MorphOptimizerPlugin.Log != null)
			{
				MorphOptimizerPlugin.Log.LogError("Morph parameter demand activation failed for " + name + ": " + ex);
			}
		}
	}
}
internal sealed class FavoriteDirectoryIndex
{
	internal DateTime LastWriteUtc;

	internal HashSet<string> Names;
}
internal static class FavoriteIndex
{
	private static readonly object CacheLock = new object();

	private static readonly Dictionary<string, FavoriteDirectoryIndex> Cache = new Dictionary<string, FavoriteDirectoryIndex>(StringComparer.OrdinalIgnoreCase);

	internal static HashSet<string> GetNames(DAZMorphBank bank)
	{
		string favoriteDirectory = GetFavoriteDirectory(bank);
		if (string.IsNullOrEmpty(favoriteDirectory))
		{
			return EmptyNames();
		}
		DateTime lastWriteUtc = Directory.Exists(favoriteDirectory) ? Directory.GetLastWriteTimeUtc(favoriteDirectory) : DateTime.MinValue;
		lock (CacheLock)
		{
			if (Cache.TryGetValue(favoriteDirectory, out var cached) && cached.LastWriteUtc == lastWriteUtc)
			{
				return cached.Names;
			}
		}
		HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		if (Directory.Exists(favoriteDirectory))
		{
			foreach (string path in Directory.GetFiles(favoriteDirectory, "*.fav", SearchOption.TopDirectoryOnly))
			{
				names.Add(Path.GetFileNameWithoutExtension(path));
			}
		}
		lock (CacheLock)
		{
			Cache[favoriteDirectory] = new FavoriteDirectoryIndex
			{
				LastWriteUtc = lastWriteUtc,
				Names = names
			};
		}
		return names;
	}

	internal static void Invalidate(DAZMorphBank bank)
	{
		string favoriteDirectory = GetFavoriteDirectory(bank);
		if (!string.IsNullOrEmpty(favoriteDirectory))
		{
			lock (CacheLock)
			{
				Cache.Remove(favoriteDirectory);
			}
		}
	}

	private static string GetFavoriteDirectory(DAZMorphBank bank)
	{
		if (bank == null || string.IsNullOrEmpty(bank.autoImportFolder))
		{
			return null;
		}
		try
		{
			string path = bank.autoImportFolder.TrimEnd(new char[] { '/', '\\' }) + "/favorites";
			return Path.GetFullPath(FileManager.GetFullPath(path));
		}
		catch (Exception ex)
		{
			if (MorphOptimizerPlugin.Log != null)
			{
				MorphOptimizerPlugin.Log.LogWarning("Could not resolve favorite directory: " + ex.Message);
			}
			return null;
		}
	}

	private static HashSet<string> EmptyNames()
	{
		return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	}
}
internal static class MorphBankAccess
{
	private static readonly FieldInfo ActiveMorphsField = AccessTools.Field(typeof(DAZMorphBank), "_morphs");

	private static readonly FieldInfo UnactivatedMorphsField = AccessTools.Field(typeof(DAZMorphBank), "_unactivatedMorphs");

	private static readonly FieldInfo FavoriteField = AccessTools.Field(typeof(DAZMorph), "_favorite");

	internal static List<DAZMorph> GetActiveMorphs(DAZMorphBank bank)
	{
		if (ActiveMorphsField != null)
		{
			return ActiveMorphsField.GetValue(bank) as List<DAZMorph>;
		}
		return null;
	}

	internal static List<DAZMorph> GetUnactivatedMorphs(DAZMorphBank bank)
	{
		if (UnactivatedMorphsField != null)
		{
			return UnactivatedMorphsField.GetValue(bank) as List<DAZMorph>;
		}
		return null;
	}

	internal static void SetFavoriteFlag(DAZMorph morph, bool value)
	{
		if (FavoriteField != null && morph != null)
		{
			FavoriteField.SetValue(morph, value);
		}
	}
}
[HarmonyPatch(typeof(VarPackageGroup), "GetCustomOption")]
internal static class PackagePreloadOptionPatch
{
	private static void Postfix(VarPackageGroup __instance, string optionName, ref bool __result)
	{
		if (OptimizerState.IsEnabled && string.Equals(optionName, "preloadMorphs", StringComparison.Ordinal) && __result && !OptimizerState.IsWhitelisted(__instance?.Name))
		{
			__result = false;
			OptimizerState.OverriddenPreloadQueries++;
		}
	}
}
[HarmonyPatch(typeof(DAZMorphBank), "RefreshPackageMorphs")]
internal static class RefreshPackageMorphsPatch
{
	private static void Prefix(out long __state)
	{
		__state = Stopwatch.GetTimestamp();
	}

	private static void Postfix(DAZMorphBank __instance, long __state)
	{
		OptimizerState.PackageRefreshes++;
		OptimizerState.PackageRefreshTicks += Stopwatch.GetTimestamp() - __state;
		if (!OptimizerState.IsEnabled || __instance == null)
		{
			return;
		}
		try
		{
			ActivateFavoriteMorphs(__instance);
		}
		catch (Exception ex)
		{
			if (MorphOptimizerPlugin.Log != null)
			{
				MorphOptimizerPlugin.Log.LogError("Favorite activation failed for " + __instance.autoImportFolder + ": " + ex);
			}
		}
	}

	private static void ActivateFavoriteMorphs(DAZMorphBank bank)
	{
		List<DAZMorph> unactivatedMorphs = MorphBankAccess.GetUnactivatedMorphs(bank);
		if (unactivatedMorphs == null || unactivatedMorphs.Count == 0)
		{
			return;
		}
		HashSet<string> names = FavoriteIndex.GetNames(bank);
		if (names.Count == 0)
		{
			return;
		}
		DAZMorph[] candidates = unactivatedMorphs.ToArray();
		HashSet<string> seenUids = new HashSet<string>(StringComparer.Ordinal);
		int activated = 0;
		foreach (DAZMorph morph in candidates)
		{
			if (morph == null || morph.isDemandActivated || !names.Contains(morph.resolvedDisplayName))
			{
				continue;
			}
			string uid = morph.uid;
			if (!string.IsNullOrEmpty(uid) && seenUids.Add(uid))
			{
				DAZMorph morphByUid = bank.GetMorphByUid(uid);
				if (morphByUid != null && morphByUid.isDemandActivated)
				{
					MorphBankAccess.SetFavoriteFlag(morphByUid, value: true);
					activated++;
				}
			}
		}
		if (activated != 0)
		{
			bank.CleanDemandActivatedMorphs();
			OptimizerState.FavoriteActivations += activated;
			if (MorphOptimizerPlugin.Diagnostics != null && MorphOptimizerPlugin.Diagnostics.Value && MorphOptimizerPlugin.Log != null)
			{
				MorphOptimizerPlugin.Log.LogInfo($"Activated {activated} favorite morphs for {bank.autoImportFolder}.");
			}
		}
	}
}
[HarmonyPatch(typeof(DAZMorph), "Init")]
internal static class MorphFavoriteInitializationPatch
{
	private static void Postfix(DAZMorph __instance)
	{
		if (OptimizerState.IsEnabled && __instance != null && __instance.morphBank != null)
		{
			HashSet<string> names = FavoriteIndex.GetNames(__instance.morphBank);
			if (names.Contains(__instance.resolvedDisplayName))
			{
				MorphBankAccess.SetFavoriteFlag(__instance, value: true);
			}
		}
	}
}
[HarmonyPatch(typeof(DAZMorph), "SetFavorite")]
internal static class FavoriteChangedPatch
{
	private static void Postfix(DAZMorph __instance)
	{
		if (OptimizerState.IsEnabled && __instance != null)
		{
			FavoriteIndex.Invalidate(__instance.morphBank);
		}
	}
}
internal static class OptimizerDiagnostics
{
	internal static void LogSnapshot()
	{
		try
		{
			UnityEngine.Object[] banks = UnityEngine.Object.FindObjectsOfType(typeof(DAZMorphBank));
			int activeCount = 0;
			int waitingCount = 0;
			int favoriteCount = 0;
			for (int i = 0; i < banks.Length; i++)
			{
				DAZMorphBank bank = banks[i] as DAZMorphBank;
				if (bank == null)
				{
					continue;
				}
				List<DAZMorph> activeMorphs = MorphBankAccess.GetActiveMorphs(bank);
				List<DAZMorph> unactivatedMorphs = MorphBankAccess.GetUnactivatedMorphs(bank);
				if (activeMorphs != null)
				{
					activeCount += activeMorphs.Count;
					for (int j = 0; j < activeMorphs.Count; j++)
					{
						DAZMorph morph = activeMorphs[j];
						if (morph != null && morph.favorite)
						{
							favoriteCount++;
						}
					}
				}
				if (unactivatedMorphs != null)
				{
					waitingCount += unactivatedMorphs.Count;
				}
			}
			double refreshMilliseconds = OptimizerState.PackageRefreshTicks * 1000.0 / Stopwatch.Frequency;
			MorphOptimizerPlugin.Log.LogInfo($"Morph optimizer: banks={banks.Length}, active={activeCount}, demand-waiting={waitingCount}, favorite-flags={favoriteCount}, favorite-activations={OptimizerState.FavoriteActivations}, parameter-lookup-activations={OptimizerState.ParameterLookupActivations}, overridden-preload-queries={OptimizerState.OverriddenPreloadQueries}, package-refreshes={OptimizerState.PackageRefreshes}, refresh-ms-total={refreshMilliseconds.ToString("F1")}, managed-MB={(GC.GetTotalMemory(forceFullCollection: false) / 1048576.0).ToString("F1")}");
		}
		catch (Exception ex)
		{
			MorphOptimizerPlugin.Log.LogWarning("Diagnostics snapshot failed: " + ex.Message);
		}
	}
}
internal static class PackageJsonCacheDemandLoader
{
	private static readonly object Sync = new object();

	private static readonly HashSet<VarPackage> Attempted = new HashSet<VarPackage>();

	private static readonly FieldInfo JsonCacheField = AccessTools.Field(typeof(VarPackage), "jsonCache");

	private static long _skippedSweeps;

	private static long _demandLoads;

	private static long _demandTicks;

	private static long _slowestTicks;

	private static string _slowestUid = string.Empty;

	private static long _lastReportedLoads;

	private static float _nextReportAt;

	internal static bool Enabled => OptimizerState.IsEnabled;

	internal static bool SkipGlobalSweep()
	{
		if (!Enabled)
		{
			return false;
		}
		ParallelPackageJsonCacheBuilder.PrepareAcceptedPackages();
		long skippedSweeps;
		lock (Sync)
		{
			_skippedSweeps++;
			skippedSweeps = _skippedSweeps;
		}
		if (MorphOptimizerPlugin.Log != null)
		{
			MorphOptimizerPlugin.Log.LogInfo("Deferred global package JSON cache sweep #" + skippedSweeps + "; prepared cache files will parse through VaM on first use.");
		}
		return true;
	}

	internal static void EnsureLoaded(VarPackage package)
	{
		if (!Enabled || package == null || JsonCacheField == null || JsonCacheField.GetValue(package) != null)
		{
			return;
		}
		lock (Sync)
		{
			if (!Attempted.Add(package))
			{
				return;
			}
		}
		long timestamp = Stopwatch.GetTimestamp();
		try
		{
			package.SyncJSONCache();
		}
		catch (Exception ex)
		{
			if (MorphOptimizerPlugin.Log != null)
			{
				MorphOptimizerPlugin.Log.LogWarning("Demand package JSON cache load failed for " + package.Uid + ": " + ex.Message);
			}
		}
		finally
		{
			long elapsed = Stopwatch.GetTimestamp() - timestamp;
			lock (Sync)
			{
				_demandLoads++;
				_demandTicks += elapsed;
				if (elapsed > _slowestTicks)
				{
					_slowestTicks = elapsed;
					_slowestUid = package.Uid ?? string.Empty;
				}
			}
			if (elapsed * 1000.0 / Stopwatch.Frequency >= 100.0 && MorphOptimizerPlugin.Log != null)
			{
				MorphOptimizerPlugin.Log.LogInfo("Demand package JSON cache: " + package.Uid + " loaded in " + (elapsed * 1000.0 / Stopwatch.Frequency).ToString("F1") + " ms.");
			}
		}
	}

	internal static void OnFrame(float now)
	{
		if (!Enabled)
		{
			return;
		}
		if (_nextReportAt == 0f)
		{
			_nextReportAt = now + 10f;
		}
		if (now < _nextReportAt)
		{
			return;
		}
		_nextReportAt = now + 10f;
		long demandLoads;
		long demandTicks;
		long slowestTicks;
		string slowestUid;
		long skippedSweeps;
		lock (Sync)
		{
			demandLoads = _demandLoads;
			if (demandLoads == _lastReportedLoads)
			{
				return;
			}
			_lastReportedLoads = demandLoads;
			demandTicks = _demandTicks;
			slowestTicks = _slowestTicks;
			slowestUid = _slowestUid;
			skippedSweeps = _skippedSweeps;
		}
		if (MorphOptimizerPlugin.Log != null)
		{
			MorphOptimizerPlugin.Log.LogInfo($"Package JSON demand cache: skipped-sweeps={skippedSweeps}, loaded-packages={demandLoads}, total-ms={(demandTicks * 1000.0 / Stopwatch.Frequency).ToString("F1")}, slowest-ms={(slowestTicks * 1000.0 / Stopwatch.Frequency).ToString("F1")}, slowest={slowestUid}.");
		}
	}
}
[HarmonyPatch(typeof(FileManager), "SyncJSONCache")]
internal static class GlobalPackageJsonCacheSweepPatch
{
	private static bool Prefix()
	{
		return !PackageJsonCacheDemandLoader.SkipGlobalSweep();
	}
}
[HarmonyPatch(typeof(VarPackage), "GetJSONCache")]
internal static class PackageJsonCacheOnDemandPatch
{
	private static void Prefix(VarPackage __instance)
	{
		PackageJsonCacheDemandLoader.EnsureLoaded(__instance);
	}
}
internal sealed class PackageJsonBuildWork
{
	internal string Uid;

	internal string Path;

	internal long Length;

	internal DateTime LastWriteTime;

	internal DateTime LastWriteTimeUtc;
}
internal sealed class PackageJsonBuildState
{
	internal readonly object QueueLock = new object();

	internal readonly object ResultLock = new object();

	internal readonly Queue<PackageJsonBuildWork> Queue = new Queue<PackageJsonBuildWork>();

	internal readonly List<string> FailureMessages = new List<string>();

	internal readonly List<IndexedMorphPackage> MorphPackages = new List<IndexedMorphPackage>();

	internal string OutputDirectory;

	internal int Built;

	internal int Existing;

	internal int Failed;

	internal long OutputBytes;
}
