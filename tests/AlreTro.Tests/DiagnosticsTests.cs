/*
 * Runs the linker over small compiled programs with its diagnostic switches and checks the files
 * those switches leave behind. These are report logs and an HTML page in the AlreTro_Diagnostics
 * folder under the output folder, dependency graphs in plain or gzipped XML, dated snapshot
 * folders of inputs and outputs, and a pause file that holds the link until it is deleted. The
 * last two tests check that the editor option sets expand into descriptors and final arguments
 * that keep or strip the expected members. Several tests share one Program source, whose NotUsed
 * class, IsDebug branch and Marker attribute give each log something to record.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    public class DiagnosticsTests : LinkerTestBase
    {
        const string Program = @"
public class Used { public string Name() { return ""used""; } }
public class NotUsed { public void Never() { } }
public class MarkerAttribute : System.Attribute { }
public static class Program
{
    static bool IsDebug() { return false; }
    [Marker] public static void Main() { if (IsDebug()) System.Console.WriteLine(""debug""); System.Console.WriteLine(new Used().Name()); }
}";

        /// <summary>
        /// The report, roots, snapshot location and pause files are all expected in this folder
        /// inside the output folder.
        /// </summary>
        string Diagnostics => Path.Combine(OutDir, "AlreTro_Diagnostics");

        string Diagnostic(string file) => File.ReadAllText(Path.Combine(Diagnostics, file));

        /// <summary>
        /// Turns a dependency graph file into "begin -&gt; end" strings, one per edge element under
        /// the root, read from the b and e attributes. A name ending in .gz is decompressed on the
        /// fly, so both the default gzipped file and a plain XML file can be compared the same way.
        /// </summary>
        static string[] Edges(string file)
        {
            using (var stream = File.OpenRead(file))
            using (var xml = file.EndsWith(".gz") ? new GZipStream(stream, CompressionMode.Decompress) : (Stream)stream)
                return XDocument.Load(xml).Root.Elements("edge").Select(e => $"{e.Attribute("b").Value} -> {e.Attribute("e").Value}").ToArray();
        }

        [Fact]
        public void EnableReportWritesWhatTheLinkDid()
        {
            var exe = Compile("App.exe", Program);
            var args = new[] { "-a", exe, "-d", MonoLib, "-o", OutDir, "-l", "none", "--enable-report", "--enable-feature-for-user", "All" };

            Assert.Equal(0, Link(args));

            // The original log holds the arguments exactly as passed, one token per line, so it
            // must equal the array.
            Assert.Equal(args, File.ReadAllLines(Path.Combine(Diagnostics, "Arguments-Original.log")));
            // The final log writes each option as name=value. The two tokens
            // "--enable-feature-for-user" and "All" passed above therefore come back as the single
            // line "--enable-feature-for-user=All".
            Assert.Contains("--enable-feature-for-user=All", File.ReadAllLines(Path.Combine(Diagnostics, "Arguments-Final.log")));
            Assert.Contains("Link => App", Diagnostic("AssemblyActions-BeforeMark.log"));
            Assert.Contains("Parse => ", Diagnostic("MethodActions-BeforeMark.log"));
            Assert.Contains("All => Mono.Interop.ComInteropProxy", Diagnostic("TypePreserve-BeforeMark.log"));
            // Exactly two roots are expected: the Program type and its Main method, both from the
            // App assembly.
            Assert.Equal(new[] { "App: Program", "App: System.Void Program::Main()" }, File.ReadAllLines(Path.Combine(Diagnostics, "Roots.log")));
            // NotUsed has no reference from Main, so the sweep report must list it as removed
            // entirely.
            Assert.Contains("# ENTIRELY # NotUsed", Diagnostic("SweepReport.log"));
            Assert.Contains("MarkerAttribute", Diagnostic("KeptAttributes.log"));
            Assert.Contains("System.Void Program::Main()", Diagnostic("Modifications.log"));
            Assert.Contains("Processing embedded link xml mscorlib.xml of mscorlib", Diagnostic("Messages.log"));
            // the page loads the decompressed dependency file by its bare name: it must lie beside it
            Assert.Contains("$.get(\"linker-dependencies.xml\"", Diagnostic("linkreport.html"));
            // Marker sits on Main, so the graph must hold an edge from Main to MarkerAttribute.
            Assert.Contains("<edge b=\"System.Void Program::Main()\" e=\"MarkerAttribute\"", Diagnostic("linker-dependencies.xml"));
        }

        [Fact]
        public void DependenciesAreWrittenWhereAskedAndReducedTracingKeepsLinkedAssembliesOnly()
        {
            var exe = Compile("App.exe", Program);

            // Without --enable-report, dumping dependencies must not create the diagnostics
            // folder. The graph goes to the default gzipped file in the output folder instead.
            Assert.Equal(0, Link("-a", exe, "-d", MonoLib, "-o", OutDir, "-l", "none", "--dump-dependencies"));
            Assert.False(Directory.Exists(Diagnostics));
            var full = Edges(Path.Combine(OutDir, "linker-dependencies.xml.gz"));
            // The full trace includes edges from linker steps and into mscorlib types such as
            // System.Object.
            Assert.Contains("Mono.Linker.Steps.ResolveFromAssemblyStep -> System.Void Program::Main()", full);
            Assert.Contains("System.Void Program::Main() -> System.Void Used::.ctor()", full);
            Assert.Contains("Used -> System.Object", full);

            // a name without .gz is written as plain XML, and the report page finds it beside itself
            var file = Path.Combine(Dir, "deps", "reduced.xml");
            // A second link, into its own output folder, names a plain .xml dependencies file
            // outside the output folder and turns on the report and reduced tracing.
            Assert.Equal(0, Link("-a", exe, "-d", MonoLib, "-o", Path.Combine(Dir, "out2"), "-l", "none", "--enable-report", "--dependencies-file", file, "--reduced-tracing"));
            // Naming a file replaces the default one: no gzipped graph may appear in the second
            // output folder.
            Assert.False(File.Exists(Path.Combine(Dir, "out2", "linker-dependencies.xml.gz")));
            // The report folder must hold a byte-for-byte copy under the same bare file name. The
            // report page loads that name, as checked in the first test.
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(Dir, "out2", "AlreTro_Diagnostics", "reduced.xml")));
            var reduced = Edges(file);
            Assert.Contains("System.Void Program::Main() -> System.Void Used::.ctor()", reduced);
            // Reduced tracing keeps the Main to Used constructor edge but drops every edge that
            // touches mscorlib types such as System.Object and System.Console.
            Assert.DoesNotContain("Used -> System.Object", reduced);
            Assert.DoesNotContain(reduced, e => e.Contains("System.Console"));
        }

        /// <summary>
        /// Compiles Lib.dll, then reopens it with Cecil in read-write mode and writes it back in
        /// place with an embedded Lib.xml link descriptor that preserves Kept. The descriptor lives
        /// inside the assembly, so the snapshot test can check that it gets extracted. The using
        /// block disposes the assembly after the write, so later steps read the finished file.
        /// </summary>
        string CompileLibraryWithEmbeddedLinkXml()
        {
            var lib = Compile("Lib.dll", "public class Kept { } public class ByDescriptor { }");
            using (var assembly = AssemblyDefinition.ReadAssembly(lib, new ReaderParameters { ReadWrite = true }))
            {
                var xml = "<linker><assembly fullname=\"Lib\"><type fullname=\"Kept\" preserve=\"all\"/></assembly></linker>";
                assembly.MainModule.Resources.Add(new EmbeddedResource("Lib.xml", ManifestResourceAttributes.Public, Encoding.UTF8.GetBytes(xml)));
                assembly.Write();
            }
            return lib;
        }

        [Fact]
        public void SnapshotCopiesInputsAndOutputsUnderADatedFolder()
        {
            var lib = CompileLibraryWithEmbeddedLinkXml();
            var exe = Compile("Use.exe", "public static class Program { public static void Main() { } }", lib);
            var linkXml = Write("extra.xml", "<linker><assembly fullname=\"Use\"><type fullname=\"Program\" preserve=\"all\"/></assembly></linker>");
            Directory.CreateDirectory(Path.Combine(Dir, "desc"));
            // This descriptor sits in a subfolder passed with -f, so the snapshot must keep its
            // relative path desc/Lib.xml.
            Write("desc/Lib.xml", "<linker><assembly fullname=\"Lib\"><type fullname=\"ByDescriptor\" preserve=\"all\"/></assembly></linker>");
            var snapshots = Path.Combine(Dir, "snapshots");

            Assert.Equal(0, Link("-a", exe, "-a", lib, "-d", MonoLib, "-x", linkXml, "-f", Path.Combine(Dir, "desc"), "-o", OutDir, "-l", "none",
                "--enable-snapshot", "--snapshot-out", snapshots));

            // Exactly one dated folder must be created. Its name is the date and time in
            // year-month-day-hour-minute-second form, joined by dashes and followed by a word
            // suffix.
            var dated = Assert.Single(Directory.GetDirectories(snapshots));
            Assert.Matches(@"^\d{4}-\d\d-\d\d-\d\d-\d\d-\d\d-\w+$", Path.GetFileName(dated));
            // The location log holds the full dated folder path and nothing else.
            Assert.Equal(dated, File.ReadAllText(Path.Combine(Diagnostics, "SnapshotLocation.log")));
            // The inputs cover both assemblies, the mscorlib found through -d, the -x descriptor,
            // the -f descriptor with its subfolder, and the embedded descriptor. That last one is
            // saved as assembly name, "EmbeddedResource" and resource name.
            foreach (var input in new[] { "Use.exe", "Lib.dll", "mscorlib.dll", "extra.xml", "desc/Lib.xml", "Lib-EmbeddedResource-Lib.xml" })
                Assert.True(File.Exists(Path.Combine(dated, "input", input)), input);
            Assert.Contains("\"Kept\"", File.ReadAllText(Path.Combine(dated, "input", "Lib-EmbeddedResource-Lib.xml")));
            Assert.True(File.Exists(Path.Combine(dated, "output", "Use.exe")));
            Assert.True(File.Exists(Path.Combine(dated, "output", "Lib.dll")));
        }

        [Fact]
        public void SnapshotWithoutSnapshotOutGoesUnderTempAndFindsAssembliesFromTheCurrentDirectory()
        {
            CompileLibraryWithEmbeddedLinkXml();
            Compile("Use.exe", "public static class Program { public static void Main() { System.Console.WriteLine(typeof(Kept)); } }", Path.Combine(Dir, "Lib.dll"));
            var current = Environment.CurrentDirectory;
            // The working directory is process-wide, so it is restored in finally even when the
            // link throws. Otherwise later tests would resolve relative paths against Dir.
            Environment.CurrentDirectory = Dir;
            try
            {
                // Lib.dll is found through the default search directory `.`, so its file name is relative
                Assert.Equal(0, Link("-a", "Use.exe", "-d", MonoLib, "-o", OutDir, "-l", "none", "--enable-snapshot"));
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }

            var dated = File.ReadAllText(Path.Combine(Diagnostics, "SnapshotLocation.log"));
            try
            {
                // With no --snapshot-out, the dated folder is expected under AlreTro/Snapshots in
                // the system temp folder.
                Assert.StartsWith(Path.Combine(Path.GetTempPath(), "AlreTro", "Snapshots") + "/", dated);
                Assert.True(File.Exists(Path.Combine(dated, "input", "Lib.dll")));
                Assert.True(File.Exists(Path.Combine(dated, "output", "Lib.dll")));
            }
            finally
            {
                // The snapshot lies outside the test's own folders, so it is deleted here whether
                // the assertions pass or not.
                Directory.Delete(dated, true);
            }
        }

        [Fact]
        public async Task PausesWaitUntilTheResumeFileIsDeleted()
        {
            var exe = Compile("App.exe", Program);
            var pauseFile = Path.Combine(Diagnostics, "DeleteToResume.txt");
            var linked = Path.Combine(OutDir, "App.exe");

            // The link runs on a background task so the test can watch for its pause file.
            // LinkCapturing returns the exit code together with the console output.
            var run = Task.Run(() => LinkCapturing("-a", exe, "-d", MonoLib, "-o", OutDir, "-l", "none", "--enable-pause", "--enable-exit-pause"));

            WaitFor(() => File.Exists(pauseFile));
            // Waiting 1.5 seconds after the file appears shows that the link really blocks, rather
            // than just being slow to finish.
            Thread.Sleep(1500);
            Assert.False(run.IsCompleted);
            // The first pause comes before the linked exe is written.
            Assert.False(File.Exists(linked));
            File.Delete(pauseFile);

            // The first pause file was deleted above, so this waits for a new one, the exit pause.
            // By then the linked exe must already exist.
            WaitFor(() => File.Exists(pauseFile));
            Assert.True(File.Exists(linked));
            Thread.Sleep(1500);
            Assert.False(run.IsCompleted);
            File.Delete(pauseFile);

            // WhenAny against a 30 second delay fails the test instead of hanging if deleting the
            // second file does not let the link finish.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(30))));
            var (exitCode, output) = await run;
            Assert.Equal(0, exitCode);
            Assert.Contains($"To resume, delete {pauseFile}", output);
        }

        /// <summary>
        /// Polls the condition every 50 ms and fails the test with "timed out" once 60 seconds pass
        /// without it becoming true.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.Now.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void EditorOptionsLinkTheProfileWithItsDescriptorsAndKeepDebugMembersForDevelopment()
        {
            // Describe is referenced only from the DebuggerDisplay string, and Never is referenced
            // from nowhere.
            var exe = Compile("Dbg.exe", @"
[System.Diagnostics.DebuggerDisplay(""{Describe()}"")]
public class Shown { public int X; public string Describe() { return ""x""; } public string Never() { return """"; } }
public static class Program { public static void Main() { System.Console.WriteLine(new Shown().X); } }");

            // no -d: mscorlib is found through the profile's search directory
            Assert.Equal(0, Link("-a", exe, "-o", OutDir, "--use-editor-options", "--dotnetprofile", "net45", "--dotnetruntime", "mono",
                "--include-profile-search-dirs", "--editor-settings-flag", "Development"));

            using (var output = ReadOutput("Dbg.exe"))
            {
                // In the Development setting, the method named in DebuggerDisplay must survive
                // while the unreferenced Never is removed.
                Assert.NotNull(Method(output, "Shown", "Describe"));
                Assert.Null(Method(output, "Shown", "Never"));
            }
            using (var original = AssemblyDefinition.ReadAssembly(Path.Combine(MonoLib, "mscorlib.dll")))
            using (var corlib = ReadOutput("mscorlib.dll"))
            {
                // Fewer types than the original prove that mscorlib was linked, not copied.
                Assert.True(corlib.MainModule.Types.Count < original.MainModule.Types.Count);
                // Default/mscorlib.xml: preserve="methods"; Default/45/mscorlib.xml: preserve="fields"
                const string helpers = "System.Runtime.CompilerServices.RuntimeHelpers";
                Assert.Equal(Type(original, helpers).Methods.Count, Type(corlib, helpers).Methods.Count);
                Assert.Equal(Type(original, "System.Threading.Tasks.Task").Fields.Count, Type(corlib, "System.Threading.Tasks.Task").Fields.Count);
            }
        }

        [Fact]
        public void AggressiveEditorOptionsNeedNoArchitectureOnAndroidAndApplyTheAggressiveSet()
        {
            var rootLib = Compile("Root.dll", "public class Referenced { } public class Unreferenced { }");
            // ComOnly and RemotingOnly are kept only by descriptor entries tied to the com and
            // remoting features. UnusedAttribute is applied to Main, and Referenced is the root
            // library's only type named from code.
            var exe = Compile("Agg.exe", @"
public class ComOnly { } public class RemotingOnly { } public class Always { }
public class UnusedAttribute : System.Attribute { }
public static class Program { [Unused] public static void Main() { System.Console.WriteLine(typeof(Referenced)); } }", rootLib);
            var linkXml = Write("agg.xml", @"<linker><assembly fullname=""Agg"">
  <type fullname=""ComOnly"" feature=""com"" preserve=""all""/>
  <type fullname=""RemotingOnly"" feature=""remoting"" preserve=""all""/>
  <type fullname=""Always"" preserve=""all""/>
</assembly></linker>");

            // mscorlib skipped: the core modifications are not what this checks, and a full link of it is slow
            Assert.Equal(0, Link("-a", exe, "-x", linkXml, "--include-unity-root-assembly", rootLib, "-p", "skip,mscorlib", "-o", OutDir,
                "--use-editor-options", "--dotnetprofile", "net45", "--dotnetruntime", "il2cpp", "--aggressive", "--platform", "Android",
                "--include-profile-search-dirs", "--enable-report"));

            using (var output = ReadOutput("Agg.exe"))
            {
                // Always has no feature, so its descriptor entry keeps it. The aggressive set must
                // drop both feature-tied types and the attribute on Main.
                Assert.NotNull(Type(output, "Always"));
                Assert.Null(Type(output, "ComOnly"));
                Assert.Null(Type(output, "RemotingOnly"));
                Assert.Null(Type(output, "UnusedAttribute"));
            }
            using (var root = ReadOutput("Root.dll"))
            {
                // The root library keeps only what Main names. This fits the LessConservative root
                // strategy that the final arguments are expected to show.
                Assert.NotNull(Type(root, "Referenced"));
                Assert.Null(Type(root, "Unreferenced"));
            }
            var final = File.ReadAllLines(Path.Combine(Diagnostics, "Arguments-Final.log"));
            // The final arguments log shows what the aggressive editor options expanded into: the
            // root strategy, core inlining, no sre preservation, and the Aggressive descriptor
            // directory.
            Assert.Contains("--unity-root-strategy=LessConservative", final);
            Assert.Contains("--enable-feature-for-core=Inlining", final);
            Assert.Contains("--disable-preserve-feature=sre", final);
            Assert.Contains(final, a => a.StartsWith("--descriptor-directory=") && a.EndsWith("/LinkerDescriptors/Aggressive"));
            Assert.True(File.Exists(Path.Combine(Diagnostics, "Modifications.log")));
        }
    }
}
