// VaMHost: does the game's part for VaM LeanCore, in the order VaM does it, on the stand-ins for VaM, Unity and
// BepInEx: the Chainloader starts the plug-in, then the host refreshes packages, loads a character's morphs, opens the
// clothing and hair pickers, compiles plugin scripts, skins one frame and runs a little over 10 s of frames.
// Usage: dotnet run --project examples/VaMHost -- <VaM folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using DynamicCSharp.Compiler;
using MVR.FileManagement;
using SimpleJSON;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1 || !Directory.Exists(args[0]))
        {
            Console.WriteLine("Usage: dotnet run --project examples/VaMHost -- <VaM folder>");
            return 1;
        }
        string root = Path.GetFullPath(args[0]);
        Directory.SetCurrentDirectory(root);
        Chainloader.Initialize(Path.Combine(root, "VaM.exe"));
        Chainloader.Start();
        Console.WriteLine("Host: plug-ins started: " + Chainloader.Plugins.Count + ".");

        FileManager.Refresh();
        foreach (VarPackage package in FileManager.GetPackages())
            Console.WriteLine("Host: package " + package.Uid + ": entries=" + package.FileEntries.Count + ", license=" + package.LicenseType +
                ", missing-dependencies=" + package.PackageDependenciesMissing.Count + ", preloadMorphs=" + package.Group.GetCustomOption("preloadMorphs") + ".");

        LoadCharacter();
        foreach (string dir in new[] { "Custom/Clothing/Female", "Custom/Hair/Female" })
        {
            for (int pass = 1; pass <= 2; pass++)
            {
                List<FileEntry> found = new List<FileEntry>();
                FileManager.FindAllFiles(dir, "*.vam", found);
                Console.WriteLine("Host: picker " + dir + " pass " + pass + ": " + string.Join(", ", found.Select(f => f.Uid)) + ".");
            }
        }
        if (Directory.Exists("Custom/Scripts"))
            foreach (string script in Directory.GetFiles("Custom/Scripts", "*.cs", SearchOption.AllDirectories))
                for (int atom = 1; atom <= 2; atom++) Compile(script, atom);
        SkinFrame();

        float end = Time.realtimeSinceStartup + 10.5f;
        int frames = 0;
        for (; Time.realtimeSinceStartup < end; frames++)
        {
            PlayerLoop.Frame();
            Thread.Sleep(16);
        }
        PlayerLoop.Quit();
        Console.WriteLine("Host: quit after " + frames + " frames.");
        return 0;
    }

    // A character whose scene names a morph of its bank, and a favourite set on it.
    private static void LoadCharacter()
    {
        DAZMorphBank bank = new DAZMorphBank { autoImportFolder = "Custom/Atom/Person/Morphs/female" };
        DAZCharacterSelector character = new DAZCharacterSelector { morphsControlUI = new GenerateDAZMorphsControlUI { morphBank = bank } };
        bank.RefreshPackageMorphs();
        List<FileEntry> morphFiles = new List<FileEntry>();
        FileManager.FindAllFiles(bank.autoImportFolder, "*.vmi", morphFiles);
        Console.WriteLine("Host: morph files for the character: " + morphFiles.Count + ".");
        VarFileEntry sceneMorph = morphFiles.OfType<VarFileEntry>().FirstOrDefault(f => f.Package.GetJSONCache(f.InternalSlashPath) != null);
        if (sceneMorph == null) return;
        string name = sceneMorph.Package.GetJSONCache(sceneMorph.InternalSlashPath)["displayName"];
        JSONStorableFloat param = character.GetFloatJSONParam("morph: " + name);
        Console.WriteLine("Host: scene morph 'morph: " + name + "' -> " + (param == null ? "null" : param.name + " (altName " + param.altName + ", value " + param.val + ")") + ".");
        DAZMorph morph = character.morphsControlUI.GetMorphByDisplayName(name);
        Console.WriteLine("Host: morph " + name + " favourite before: " + morph.favorite + ".");
        morph.SetFavorite(true);
        Console.WriteLine("Host: morph " + name + " favourite now: " + morph.favorite + ".");
    }

    // One plugin script added to an atom: compiled, loaded, and its first class created.
    private static void Compile(string script, int atom)
    {
        ScriptCompiler compiler = new ScriptCompiler();
        if (!compiler.CompileFiles(new[] { script }))
        {
            Console.WriteLine("Host: compile of " + script + " for atom " + atom + " failed: " + string.Join("; ", compiler.Errors) + ".");
            return;
        }
        Assembly assembly = Assembly.Load(compiler.AssemblyData);
        Type type = assembly.GetExportedTypes().FirstOrDefault(t => t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);
        Console.WriteLine("Host: compiled " + script + " for atom " + atom + " (" + compiler.AssemblyData.Length + " bytes)" +
            (type == null ? "." : "; " + type.Name + " says: " + Activator.CreateInstance(type)));
    }

    // One bone turned 90 degrees about Z; vertex 0 is fully weighted to it, vertex 1 has half its Z weight, vertex 2 none.
    private static void SkinFrame()
    {
        Matrix4x4 turn = Matrix4x4.identity;
        turn.m00 = 0f; turn.m10 = 1f; turn.m01 = -1f; turn.m11 = 0f;
        DAZSkinV2 skin = new DAZSkinV2
        {
            nodes = new[]
            {
                new DAZSkinV2Node
                {
                    rotationOrder = Quaternion2Angles.RotationOrder.XYZ,
                    weights = new[] { new DAZSkinV2VertexWeights { vertex = 1, zweight = 0.5f } },
                    fullyWeightedVertices = new[] { 0 },
                    bulgeFactors = new DAZSkinV2BulgeFactors()
                }
            }
        };
        Vector3 one = new Vector3(1f, 0f, 0f);
        skin.SetMesh(new[] { one, one, one }, new[] { turn }, new[] { Matrix4x4.identity }, new[] { Matrix4x4.identity }, new[] { new Vector3(0f, 0f, (float)(Math.PI / 2)) }, false);
        skin.StartThreads();
        skin.SkinMesh();
        skin.StopThreads();
        Console.WriteLine("Host: skinned vertices: " + string.Join(" ", skin.SkinnedVerts.Select(v => v.ToString())) + ".");
    }
}
