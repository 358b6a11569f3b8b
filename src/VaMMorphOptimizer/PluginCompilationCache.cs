using BepInEx;
using BepInEx.Logging;
using DynamicCSharp.Compiler;
using HarmonyLib;
using Microsoft.CSharp;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;

namespace VaMMorphOptimizer
{
    [HarmonyPatch(typeof(ScriptCompiler), "CompileFiles")]
    internal static class PluginCompileFilesPatch
    {
        private static bool Prefix(ScriptCompiler __instance, string[] sourceFiles, string[] extraReferences, ref bool __result, out PluginCompilationCache.CompileState __state)
        {
            return PluginCompilationCache.BeginCompile(__instance, "files", sourceFiles, extraReferences, ref __result, out __state);
        }

        private static void Postfix(ScriptCompiler __instance, bool __result, PluginCompilationCache.CompileState __state)
        {
            PluginCompilationCache.CompleteCompile(__instance, __result, __state);
        }
    }
}
