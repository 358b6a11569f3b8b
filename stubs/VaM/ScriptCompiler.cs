// Stand-in for DynamicCSharp's DynamicCSharp.Compiler.ScriptCompiler (in VaM's Assembly-CSharp): compiles with Roslyn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;

namespace DynamicCSharp.Compiler
{
    public class ScriptCompiler
    {
        private string[] errors = new string[0];
        private string[] warnings = new string[0];
        private byte[] assemblyData;
        private byte[] symbolsData;

        public string[] Errors { get { return errors; } }
        public string[] Warnings { get { return warnings; } }
        public byte[] AssemblyData { get { return assemblyData; } }
        public byte[] SymbolsData { get { return symbolsData; } }

        // Compiles the files against the running framework and the given references into a DLL in memory.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CompileFiles(string[] sourceFiles, params string[] extraReferences)
        {
            assemblyData = null;
            symbolsData = null;
            List<SyntaxTree> trees = new List<SyntaxTree>();
            foreach (string file in sourceFiles)
                trees.Add(CSharpSyntaxTree.ParseText(File.ReadAllText(file), path: file));
            Dictionary<string, string> paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator))
                paths[Path.GetFileNameWithoutExtension(path)] = path;
            List<string> missing = new List<string>();
            foreach (string reference in extraReferences ?? new string[0])
            {
                if (File.Exists(reference)) paths[Path.GetFileNameWithoutExtension(reference)] = Path.GetFullPath(reference);
                else if (!paths.ContainsKey(Path.GetFileNameWithoutExtension(reference))) missing.Add("error CS0006: Metadata file '" + reference + "' could not be found");
            }
            CSharpCompilation compilation = CSharpCompilation.Create(
                "DynamicAssembly" + Guid.NewGuid().ToString("N"),
                trees,
                paths.Values.Select(path => (MetadataReference)MetadataReference.CreateFromFile(path)),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            using (MemoryStream dll = new MemoryStream())
            {
                EmitResult emitted = compilation.Emit(dll);
                errors = missing.Concat(emitted.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Select(d => d.ToString())).ToArray();
                warnings = emitted.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Warning).Select(d => d.ToString()).ToArray();
                if (!emitted.Success || errors.Length > 0) return false;
                assemblyData = dll.ToArray();
                return true;
            }
        }
    }
}
