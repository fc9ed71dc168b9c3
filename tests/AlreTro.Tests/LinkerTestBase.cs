/*
 * Shared base for the linker tests. Each test instance gets a fresh temporary directory, created
 * in the constructor and deleted in Dispose. Helpers compile C# into that directory, run the
 * driver in-process, with or without capturing the console, read outputs from OutDir with Cecil,
 * and run executables as separate processes.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Mono.Cecil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlreTro.Tests
{
    // Builds input assemblies from C# source, runs the program as its start does, and reads what it wrote.
    public abstract class LinkerTestBase : IDisposable
    {
        /// <summary>
        /// A fixed mono framework directory that tests pass as a -d search directory.
        /// </summary>
        protected const string MonoLib = "/usr/lib/mono/4.5";

        /// <summary>
        /// The "N" format gives a GUID without hyphens, so each test object's directory is unique.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "alretro-tests", Guid.NewGuid().ToString("N"));

        protected LinkerTestBase() => Directory.CreateDirectory(Dir);

        protected string OutDir => Path.Combine(Dir, "out");

        /// <summary>
        /// An IOException while deleting is ignored, leaving the directory behind. Other exceptions
        /// propagate.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }

        protected string Compile(string fileName, string source, params string[] references)
        {
            var path = Path.Combine(Dir, fileName);
            // System and System.Core are always referenced. -unsafe allows sizeof(IntPtr) and
            // -debug- writes no symbols.
            var parameters = new CompilerParameters(references.Concat(new[] { "System.dll", "System.Core.dll" }).ToArray(), path)
            {
                GenerateExecutable = path.EndsWith(".exe"),
                CompilerOptions = "-unsafe -debug-"
            };
            var results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            Assert.False(results.Errors.HasErrors, string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
            return path;
        }

        protected string Write(string fileName, string contents)
        {
            var path = Path.Combine(Dir, fileName);
            File.WriteAllText(path, contents);
            return path;
        }

        /// <summary>
        /// Runs the driver in this process and returns its exit code, so tests can assert 0 for
        /// success and 1 for errors.
        /// </summary>
        protected int Link(params string[] args) => new UnityDriver(args).RunDriver();

        // Runs the program with its console captured; returns the exit code and what it printed.
        protected (int ExitCode, string Output) LinkCapturing(params string[] args)
        {
            var stdout = Console.Out;
            var stderr = Console.Error;
            var writer = new StringWriter();
            Console.SetOut(writer);
            // Both streams go to one writer, so errors and normal output keep their relative order
            // in the captured text.
            Console.SetError(writer);
            try
            {
                return (Link(args), writer.ToString());
            }
            finally
            {
                // The original writers are restored even if Link throws, so later tests still
                // write to the real console.
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
        }

        protected AssemblyDefinition ReadOutput(string fileName) => AssemblyDefinition.ReadAssembly(Path.Combine(OutDir, fileName));

        protected static TypeDefinition Type(AssemblyDefinition assembly, string fullName) => assembly.MainModule.GetType(fullName);

        /// <summary>
        /// Returns null if the type or the method is missing, which lets tests assert that a member
        /// was removed.
        /// </summary>
        protected static MethodDefinition Method(AssemblyDefinition assembly, string typeName, string methodName) =>
            Type(assembly, typeName)?.Methods.FirstOrDefault(m => m.Name == methodName);

        protected static string RunUnderMono(string exe, params string[] args) => RunProcess("mono", new[] { exe }.Concat(args).ToArray());

        protected static string RunProcess(string fileName, params string[] args)
        {
            // Each argument is wrapped in double quotes so that paths containing spaces stay
            // whole.
            var info = new ProcessStartInfo(fileName, string.Join(" ", args.Select(a => $"\"{a}\"")))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using (var process = Process.Start(info))
            {
                // All of stdout is read before stderr, and the text is returned in that order.
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
