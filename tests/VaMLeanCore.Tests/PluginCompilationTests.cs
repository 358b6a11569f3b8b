// Plugin compilation reuse: ScriptCompiler.CompileFiles through the plug-in's patch, within one start and across starts.
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using DynamicCSharp.Compiler;
using UnityEngine;
using Xunit;

namespace VaMLeanCore.Tests
{
    /// <summary>
    /// Each test uses a fresh VamFolder, and each Run on that folder acts as one more start,
    /// sharing whatever the plug-in keeps on disk.
    /// </summary>
    public class PluginCompilationTests
    {
        private const string ScriptPath = "Custom/Scripts/A/A.cs";
        /// <summary>
        /// The initializer evaluates to 42, which the Answer= lines check; the edited test changes
        /// it to 48.
        /// </summary>
        private const string Script = "public class Answer { public int Value = 6 * 7; }";

        [Fact]
        public void ReusesACompiledScriptInTheSameStartAndTheNext()
        {
            using var vam = new VamFolder();
            vam.Write(ScriptPath, Script);
            string first = vam.Run(CompileTwice);
            Assert.Equal(2, Count(first, "Answer=42"));
            // This is the tally after the second compile of the first start: the first compile
            // missed and was stored, then the second hit memory.
            Assert.Contains("Plugin compilation reuse: hits=1, disk-hits=0, misses=1, stored=1.", first);

            string second = vam.Run(CompileTwice);
            Assert.Equal(2, Count(second, "Answer=42"));
            // In the next start the first compile is served from disk and also counts as a hit;
            // the second then hits memory, bringing hits to 2.
            Assert.Contains("Plugin compilation reuse: hits=1, disk-hits=1, misses=0, stored=0.", second);
            Assert.Contains("Plugin compilation reuse: hits=2, disk-hits=1, misses=0, stored=0.", second);
        }

        [Fact]
        public void CompilesAnEditedScriptAfreshAndNeverKeepsAFailedCompile()
        {
            using var vam = new VamFolder();
            vam.Write(ScriptPath, Script);
            vam.Run(CompileTwice);

            vam.Write(ScriptPath, Script.Replace("6 * 7", "6 * 8"));
            string edited = vam.Run(CompileTwice);
            Assert.Equal(2, Count(edited, "Answer=48"));
            // This is the tally after the first compile of the changed text: the new source misses
            // and is stored.
            Assert.Contains("Plugin compilation reuse: hits=0, disk-hits=0, misses=1, stored=1.", edited);

            vam.Write(ScriptPath, "public class Answer { public int Value = ; }");
            // Two starts show that a failed compile is kept neither in memory nor on disk, so
            // every compile misses and stored stays 0.
            for (int start = 0; start < 2; start++)
            {
                string broken = vam.Run(CompileTwice);
                Assert.Equal(2, Count(broken, "Errors=.*error CS1525"));
                Assert.DoesNotContain("Answer=", broken);
                Assert.Contains("Plugin compilation reuse: hits=0, disk-hits=0, misses=2, stored=0.", broken);
            }
        }

        // Game: VaM compiles the script twice (one plugin on two atoms) and loads what it got; a frame after each.
        public static void CompileTwice()
        {
            for (int i = 0; i < 2; i++)
            {
                ScriptCompiler compiler = new ScriptCompiler();
                bool compiled = compiler.CompileFiles(new[] { ScriptPath });
                // Success and a non-null AssemblyData must agree, whether the result came from the
                // compiler or from reuse.
                Assert.Equal(compiled, compiler.AssemblyData != null);
                if (compiled)
                {
                    Assert.Empty(compiler.Errors);
                    object answer = Assembly.Load(compiler.AssemblyData).CreateInstance("Answer");
                    Console.WriteLine("Answer=" + answer.GetType().GetField("Value").GetValue(answer));
                }
                else
                {
                    Console.WriteLine("Errors=" + string.Join(" | ", compiler.Errors));
                }
                PlayerLoop.Frame();
            }
        }

        /// <summary>
        /// The pattern is a regex, and '.' does not cross a newline, so Errors=.*error CS1525
        /// matches within a single log line.
        /// </summary>
        private static int Count(string log, string pattern)
        {
            return Regex.Matches(log, pattern).Count;
        }
    }
}
