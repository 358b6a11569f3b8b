// Stand-in for VaM's morph and storable types (Assembly-CSharp): DAZMorph, DAZMorphBank with demand loading,
// DAZMorphFormula, JSONStorable, JSONStorableFloat, DAZCharacterSelector, GenerateDAZMorphsControlUI.
// Only the members that VaM LeanCore and its host call; every method the plug-in patches is NoInlining.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using MVR.FileManagement;
using SimpleJSON;
using UnityEngine;

public enum DAZMorphFormulaTargetType
{
    MorphValue, BoneCenterX, BoneCenterY, BoneCenterZ, OrientationX, OrientationY, OrientationZ, GeneralScale,
    ScaleX, ScaleY, ScaleZ, MCM, MCMMult, RotationX, RotationY, RotationZ
}

public class DAZMorphFormula
{
    public DAZMorphFormulaTargetType targetType;
    public string target;
    public float multiplier;
}

public class DAZMorph
{
    public DAZMorphBank morphBank;
    public string uid, morphName, displayName, overrideName, group, region, overrideRegion;
    public string packageUid, packageLicense, version, metaLoadPath, deltasLoadPath;
    public bool visible, isRuntime, isDemandLoaded, isDemandActivated, isInPackage, isLatestVersion, isTransient, isPoseControl;
    public float min, max;
    public int numDeltas;
    public DAZMorphFormula[] formulas;
    public JSONStorableFloat jsonFloat;
    protected bool _favorite;

    public bool favorite
    {
        get { return _favorite; }
    }

    public string resolvedDisplayName
    {
        get { return string.IsNullOrEmpty(overrideName) ? displayName : overrideName; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
        jsonFloat = new JSONStorableFloat(resolvedDisplayName, 0f, min, max);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFavorite(bool b)
    {
        _favorite = b;
        string path = morphBank.autoImportFolder.TrimEnd('/', '\\') + "/favorites/" + resolvedDisplayName + ".fav";
        if (b)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Empty);
        }
        else if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}

public class DAZMorphBank : MonoBehaviour
{
    public string autoImportFolder;
    protected List<DAZMorph> _morphs = new List<DAZMorph>();
    protected List<DAZMorph> _unactivatedMorphs = new List<DAZMorph>();
    private readonly List<DAZMorph> _allMorphs = new List<DAZMorph>();
    private readonly Dictionary<string, DAZMorph> _morphsByUid = new Dictionary<string, DAZMorph>();
    private bool _demandListsDirty;

    public DAZMorph GetMorphByUid(string uid)
    {
        DAZMorph morph;
        if (uid == null || !_morphsByUid.TryGetValue(uid, out morph)) return null;
        DemandActivate(morph);
        return morph;
    }

    public DAZMorph GetMorphByDisplayName(string name)
    {
        DAZMorph morph = _allMorphs.Find(m => m.resolvedDisplayName == name);
        if (morph != null) DemandActivate(morph);
        return morph;
    }

    private void DemandActivate(DAZMorph morph)
    {
        if (!morph.isDemandLoaded || morph.isDemandActivated) return;
        morph.Init();
        morph.isDemandActivated = true;
        _demandListsDirty = true;
    }

    public void CleanDemandActivatedMorphs()
    {
        if (!_demandListsDirty) return;
        _demandListsDirty = false;
        _morphs = _allMorphs.FindAll(m => !m.isDemandLoaded || m.isDemandActivated);
        _unactivatedMorphs = _allMorphs.FindAll(m => m.isDemandLoaded && !m.isDemandActivated);
    }

    public bool AddMorphUsingSubBanks(DAZMorph morph)
    {
        if ((morph.numDeltas == 0 && (morph.formulas == null || morph.formulas.Length == 0)) || morph.min == morph.max || string.IsNullOrEmpty(morph.resolvedDisplayName))
            return false;
        _allMorphs.Add(morph);
        _morphsByUid[morph.uid] = morph;
        if (!morph.isDemandLoaded) morph.Init();
        _demandListsDirty = true;
        return true;
    }

    // Imports every .vmi of the packages below autoImportFolder: demand loaded unless the package group preloads morphs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshPackageMorphs()
    {
        string folder = autoImportFolder.Replace('\\', '/').Trim('/') + "/";
        foreach (VarPackage package in FileManager.GetPackages())
        {
            List<VarFileEntry> morphFiles = package.FileEntries.FindAll(e => e.InternalSlashPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase) && e.Name.EndsWith(".vmi", StringComparison.OrdinalIgnoreCase));
            if (morphFiles.Count == 0) continue;
            bool demandLoad = !package.Group.GetCustomOption("preloadMorphs");
            foreach (VarFileEntry morphFile in morphFiles) RuntimeImportMorph(morphFile, false, demandLoad);
        }
        _demandListsDirty = true;
        CleanDemandActivatedMorphs();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool RuntimeImportMorph(FileEntry morphInfFile, bool isTransient = false, bool isDemandLoaded = false, bool forceReload = false)
    {
        FileEntry deltas = FileManager.GetFileEntry(morphInfFile.Path.Replace(".vmi", ".vmb"));
        if (deltas == null) return false;
        VarFileEntry packageEntry = morphInfFile as VarFileEntry;
        try
        {
            JSONNode json = (packageEntry == null ? null : packageEntry.Package.GetJSONCache(packageEntry.InternalSlashPath)) ?? JSON.Parse(FileManager.ReadAllText(morphInfFile));
            DAZMorph morph = new DAZMorph
            {
                morphBank = this, morphName = json["id"], displayName = json["displayName"], overrideName = json["overrideName"],
                group = json["group"], region = json["region"], overrideRegion = json["overrideRegion"],
                min = json["min"] == null ? 0f : json["min"].AsFloat, max = json["max"] == null ? 0f : json["max"].AsFloat,
                numDeltas = json["numDeltas"] == null ? 0 : json["numDeltas"].AsInt, isPoseControl = json["isPoseControl"] != null && json["isPoseControl"].AsBool,
                visible = true, isRuntime = true, isDemandLoaded = isDemandLoaded, isTransient = isTransient,
                metaLoadPath = morphInfFile.Path, deltasLoadPath = deltas.Path, uid = morphInfFile.Uid
            };
            List<DAZMorphFormula> formulas = new List<DAZMorphFormula>();
            if (json["formulas"] != null)
                foreach (JSONNode formula in json["formulas"].AsArray)
                    formulas.Add(new DAZMorphFormula { targetType = (DAZMorphFormulaTargetType)Enum.Parse(typeof(DAZMorphFormulaTargetType), formula["targetType"]), target = formula["target"], multiplier = formula["multiplier"].AsFloat });
            morph.formulas = formulas.ToArray();
            if (packageEntry != null)
            {
                morph.isInPackage = true;
                morph.packageUid = packageEntry.Package.Uid;
                morph.packageLicense = packageEntry.Package.LicenseType;
                morph.isLatestVersion = packageEntry.Package.isNewestEnabledVersion;
                morph.version = "v" + packageEntry.Package.Version;
            }
            return GetMorphByUid(morph.uid) == null && AddMorphUsingSubBanks(morph);
        }
        catch (Exception exception)
        {
            Console.WriteLine("Exception during morph import of " + morphInfFile.Path + ": " + exception.Message);
            return false;
        }
    }
}

public class JSONStorableParam
{
    public string name;
    public string altName;
    public bool hidden;
}

public class JSONStorableFloat : JSONStorableParam
{
    public float val;

    /// <summary>
    /// minValue and maxValue are ignored here, whereas VaM's JSONStorableFloat keeps them as the
    /// parameter's min and max.
    /// </summary>
    public JSONStorableFloat(string paramName, float startingValue, float minValue, float maxValue)
    {
        name = paramName;
        val = startingValue;
    }
}

public class JSONStorable : MonoBehaviour
{
    private readonly Dictionary<string, JSONStorableFloat> _floatParams = new Dictionary<string, JSONStorableFloat>();
    private readonly Dictionary<string, JSONStorableFloat> _floatParamsByAltName = new Dictionary<string, JSONStorableFloat>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public JSONStorableFloat GetFloatJSONParam(string name)
    {
        JSONStorableFloat param;
        if (_floatParams.TryGetValue(name, out param) || _floatParamsByAltName.TryGetValue(name, out param)) return param;
        return null;
    }

    public void RegisterFloat(JSONStorableFloat param)
    {
        _floatParams[param.name] = param;
        if (param.altName != null) _floatParamsByAltName[param.altName] = param;
    }
}

public class GenerateDAZMorphsControlUI
{
    public DAZMorphBank morphBank;

    public DAZMorph GetMorphByDisplayName(string morphDisplayName)
    {
        return morphBank == null ? null : morphBank.GetMorphByDisplayName(morphDisplayName);
    }
}

public class DAZCharacterSelector : JSONStorable
{
    public GenerateDAZMorphsControlUI morphsControlUI;
    public GenerateDAZMorphsControlUI morphsControlUIOtherGender;
    protected HashSet<string> registeredMorphNames;
    protected bool _onlyShowFavoriteMorphsInParameterLists;
}
