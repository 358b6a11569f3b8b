// Test helpers: a VaM folder on disk, and a fresh start of VaM with the plug-in, in a process of its own, for each run.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace VaMLeanCore.Tests
{
    public sealed class VamFolder : IDisposable
    {
        /// <summary>
        /// A fresh folder under the temp directory for each instance, so runs never share files;
        /// Dispose deletes it with everything in it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "vam-" + Guid.NewGuid().ToString("N"));

        public VamFolder()
        {
            Directory.CreateDirectory(Root);
        }

        public string Write(string relativePath, string text)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        // AddonPackages/<uid>.var holding the entries; meta.json is "{}" unless given.
        public string AddVar(string uid, params (string Name, string Text)[] entries)
        {
            string path = Path.Combine(Root, "AddonPackages", uid + ".var");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                // meta.json is appended only when no entry has that name, so a given meta.json is
                // never doubled in the archive.
                if (!Array.Exists(entries, e => e.Name == "meta.json")) entries = [.. entries, ("meta.json", "{}")];
                foreach (var entry in entries)
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry.Name).Open())) writer.Write(entry.Text);
            }
            return path;
        }

        public static string Morph(string id, string displayName)
        {
            return "{\"id\":\"" + id + "\",\"displayName\":\"" + displayName + "\",\"group\":\"Test\",\"region\":\"Body\",\"min\":\"0\",\"max\":\"1\",\"numDeltas\":\"1\",\"isPoseControl\":\"false\",\"formulas\":[]}";
        }

        // Runs a public static method of a test class as a game: a new process, with this folder as VaM's folder,
        // the plug-in started by the Chainloader before it and quit after it. Returns all the process printed.
        public string Run(Action game)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // The order must match Program.Main: type name, method name, then the folder.
            // Type.GetType with a bare full name looks in the test assembly, so the game must be a
            // public static method declared there.
            foreach (string arg in new[] { typeof(Program).Assembly.Location, game.Method.DeclaringType.FullName, game.Method.Name, Root })
                start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                // Standard error is read in the background while standard output is read to its
                // end, so a full error pipe cannot block the child while the parent waits.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                // A non-zero exit fails the test, with everything the process printed as the
                // message.
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Relative paths in a game, such as "scanned.txt" or "AddonPackages/...", resolve
            // inside the VaM folder.
            Directory.SetCurrentDirectory(args[2]);
            Chainloader.Initialize(Path.Combine(args[2], "VaM.exe"));
            Chainloader.Start();
            try
            {
                Type.GetType(args[0]).GetMethod(args[1]).Invoke(null, null);
                return 0;
            }
            catch (TargetInvocationException exception)
            {
                Console.WriteLine("Game failed: " + exception.InnerException);
                return 1;
            }
            finally
            {
                // Quit runs even when the game throws, so the plug-in is always shut down; a game
                // that quits by itself still reaches this second Quit.
                PlayerLoop.Quit();
            }
        }
    }
}
