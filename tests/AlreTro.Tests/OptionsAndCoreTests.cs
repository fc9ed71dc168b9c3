/*
 * Runs the linker's command-line front end and core options end to end. Each test compiles small
 * C# sources into Dir through the LinkerTestBase helpers, then runs the linker with a chosen
 * argument list. It then checks the exit code, the captured text or the assemblies written to
 * OutDir. Assemblies read back with ReadOutput are disposed in using blocks before the next step.
 * One test changes the process's current directory and restores it in finally. Another copies the
 * mono runtime into a prefix of its own to run the linked program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace AlreTro.Tests
{
    /// <summary>
    /// Program.Main in AppSource reaches Used and LibUsed but never NotUsed or LibUnused, so a
    /// linked output is expected to keep the first pair and drop the second.
    /// </summary>
    public class OptionsAndCoreTests : LinkerTestBase
    {
        const string LibSource = @"
public class LibUsed { public string Name() { return ""lib""; } }
public class LibUnused { public void Never() { } }";

        const string AppSource = @"
public class Used { public string Name() { return ""used""; } }
public class NotUsed { public void Never() { } }
public static class Program { public static void Main() { System.Console.WriteLine(new Used().Name() + new LibUsed().Name()); } }";

        /// <summary>
        /// Prefix of a stack-trace frame; asserting it is absent shows that failures reach the
        /// output as plain messages with no exception trace.
        /// </summary>
        const string StackTraceLine = "   at ";

        /// <summary>
        /// RemoveEmptyEntries makes "" give an empty array, so that theory case runs the linker
        /// with no arguments at all; "--g 1" becomes ["--g", "1"], so theory values can never hold
        /// a space.
        /// </summary>
        static string[] Split(string args) => args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        // The field G is the option --g; -g is not an option and is listed as unknown.
        [Theory]
        [InlineData("", 0, "Usage:")]
        [InlineData("--help", 0, "--include-assembly")]
        [InlineData("--version", 0, "AlreTro ")]
        [InlineData("-g 1", 1, "Unknown arguments")]
        [InlineData("--g 1", 1, "Please use --disable-regen-guid")]
        [InlineData("--b=1", 1, "Please use --link-symbols")]
        [InlineData("--t 1", 1, "Please use --disable-keep-facades")]
        public void TheFrontDoorAnswersHelpVersionUnknownAndLegacyArguments(string args, int exitCode, string expected)
        {
            var (code, output) = LinkCapturing(Split(args));

            Assert.Equal(exitCode, code);
            Assert.Contains(expected, output);
            Assert.DoesNotContain(StackTraceLine, output);
            // Besides the "AlreTro " prefix, the printed version must match the version of the
            // assembly holding UnityDriver.
            if (args == "--version")
                Assert.Contains(typeof(UnityDriver).Assembly.GetName().Version.ToString(), output);
            // The unknown-argument listing shows each rejected argument after a tab and a space.
            if (args == "-g 1")
                Assert.Contains("\t -g", output);
        }

        [Theory]
        [InlineData("--use-editor-options", "The --dotnetprofile is required when --use-editor-options is used")]
        [InlineData("--use-editor-options --dotnetprofile net45", "The --dotnetruntime is required when --use-editor-options is used")]
        [InlineData("--use-editor-options --dotnetprofile unityjit --dotnetruntime mono --aggressive", "The --architecture is required when --use-editor-options and --aggressive are used")]
        [InlineData("--use-editor-options --dotnetprofile unityjit --dotnetruntime mono --aggressive --architecture x64", "The --platform is required when --use-editor-options and --aggressive are used")]
        [InlineData("--dotnetprofile net20 --aggressive", "The --aggressive option is not supported with the legacy mono profile `net20`")]
        [InlineData("--include-profile-search-dirs", "The --include-profile-search-dirs can only be used when the --dotnetprofile option is used")]
        [InlineData("--include-profile-descriptors", "The --include-profile-descriptors can only be used when the --dotnetprofile option is used")]
        public void EachCheckOfTheArgumentsStopsWithItsMessage(string args, string message)
        {
            // Every case gets "-o OutDir" so the last assertion can show that the check stops the
            // run before any output directory is created.
            var (code, output) = LinkCapturing(Split(args + " -o " + OutDir));

            Assert.Equal(1, code);
            // Equal after Trim, not Contains, means the message is the entire output with nothing
            // printed around it.
            Assert.Equal(message, output.Trim());
            Assert.False(Directory.Exists(OutDir));
        }

        [Fact]
        public void ARootedLibraryIsCopiedWholeAndAnActionPerAssemblyWins()
        {
            var lib = Compile("Lib.dll", LibSource);
            var two = Compile("Two.dll", "public class Two { public static string Name() { return \"two\"; } } public class TwoUnused { }");
            var three = Compile("Three.dll", "public class Three { public static string Name() { return \"three\"; } } public class ThreeUnused { }");
            var exe = Compile("App.exe", AppSource.Replace("new LibUsed().Name()", "new LibUsed().Name() + Two.Name() + Three.Name()"), lib, two, three);

            // Both App and Lib are given with -a, and "-p copy,Two" sets the copy action for Two
            // alone while Three keeps the default; so Two keeps TwoUnused and Three loses
            // ThreeUnused.
            Assert.Equal(0, Link("-a", exe, "-a", lib, "-p", "copy,Two", "-d", Dir, "-d", MonoLib, "-o", OutDir, "-l", "none"));

            // Byte equality, not just type presence, shows Lib.dll was written out unchanged.
            Assert.Equal(File.ReadAllBytes(lib), File.ReadAllBytes(Path.Combine(OutDir, "Lib.dll")));
            using (var app = ReadOutput("App.exe"))
                Assert.Null(Type(app, "NotUsed"));
            using (var output = ReadOutput("Two.dll"))
                Assert.NotNull(Type(output, "TwoUnused"));
            using (var output = ReadOutput("Three.dll"))
            {
                Assert.NotNull(Type(output, "Three"));
                Assert.Null(Type(output, "ThreeUnused"));
            }
        }

        [Fact]
        public void APublicRootKeepsPublicAndFamilyMembersAndLinksTheRest()
        {
            var lib = Compile("Lib.dll", @"
public class Pub
{
    public int PubF; private int privF; internal int asmF;
    public void PubM() { } protected void FamM() { } protected internal void FamOrAsmM() { }
    internal void AsmM() { } private void PrivM() { }
    class Hidden { }
    protected class Family { public void M() { } }
}
internal class Internal { public void M() { } }");

            // Lib.dll is given with -r and has no entry point; public and family-visible members
            // of public types stay, while private, internal and assembly-only members, and the
            // internal type, go.
            Assert.Equal(0, Link("-r", lib, "-d", MonoLib, "-o", OutDir, "-l", "none"));

            using (var output = ReadOutput("Lib.dll"))
            {
                var pub = Type(output, "Pub");
                // Constructors are filtered out because the compiler adds one to Pub; FamOrAsmM is
                // protected internal and stays with the family members.
                Assert.Equal(new[] { "FamM", "FamOrAsmM", "PubM" }, pub.Methods.Where(m => !m.IsConstructor).Select(m => m.Name).OrderBy(n => n));
                Assert.Equal(new[] { "PubF" }, pub.Fields.Select(f => f.Name));
                // The private nested Hidden goes while the protected nested Family stays.
                Assert.Equal(new[] { "Family" }, pub.NestedTypes.Select(t => t.Name));
                Assert.Null(Type(output, "Internal"));
            }
        }

        // "." and "bin" are searched unless --no-default-search-dirs; then a reference found only in "." is an error.
        [Fact]
        public void TheDefaultSearchDirectoriesCanBeRemoved()
        {
            var lib = Compile("Lib.dll", LibSource);
            var exe = Compile("App.exe", AppSource, lib);
            var cwd = Environment.CurrentDirectory;
            // Lib.dll exists only in Dir, so moving into Dir lets the default "." search find it;
            // finally restores the directory so a failed assert cannot leave later tests running
            // in Dir.
            Environment.CurrentDirectory = Dir;
            try
            {
                // No -d Dir and no -o: Lib is found only through the default search, and the
                // output goes to an "output" folder under the current directory.
                Assert.Equal(0, Link("-a", exe, "-d", MonoLib, "-l", "none"));
                Assert.True(File.Exists(Path.Combine(Dir, "output", "Lib.dll")));

                // The same link with the defaults removed cannot find Lib, so it exits with 1 and
                // a resolution error instead of a trace.
                var (code, output) = LinkCapturing("-a", exe, "-d", MonoLib, "--no-default-search-dirs", "-o", OutDir, "-l", "none");
                Assert.Equal(1, code);
                Assert.Contains("Error: Failed to resolve assembly: 'Lib, Version=0.0.0.0", output);
                Assert.DoesNotContain(StackTraceLine, output);
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void CopiedCoreAssembliesAreWrittenAsTheyAre()
        {
            var exe = Compile("App.exe", "public static class Program { public static void Main() { } }");

            // "-c copy" sets the action for core assemblies, and the byte comparison shows
            // mscorlib was written unchanged.
            Assert.Equal(0, Link("-a", exe, "-d", MonoLib, "-o", OutDir, "-c", "copy", "-l", "none"));

            Assert.Equal(File.ReadAllBytes(Path.Combine(MonoLib, "mscorlib.dll")), File.ReadAllBytes(Path.Combine(OutDir, "mscorlib.dll")));
        }

        // Mono loads its corlib from <prefix>/lib/mono/4.5 beside <prefix>/bin/mono, so a copy of the runtime in a
        // prefix of its own runs the program on the linked mscorlib.
        [Fact]
        public void ALinkedMscorlibKeepsWhatTheProgramUsesAndStillRunsIt()
        {
            var exe = Compile("App.exe", "public static class Program { public static void Main() { System.Console.WriteLine(typeof(object).Assembly.GetName().Name + \" on \" + typeof(object).Assembly.Location); } }");

            // "-c link" lets mscorlib itself be linked; a smaller file that still has
            // Console.WriteLine but no IsolatedStorageFile shows it was cut down to what Main
            // reaches.
            Assert.Equal(0, Link("-a", exe, "-d", MonoLib, "-o", OutDir, "-c", "link", "-l", "none"));

            var linked = Path.Combine(OutDir, "mscorlib.dll");
            Assert.True(new FileInfo(linked).Length < new FileInfo(Path.Combine(MonoLib, "mscorlib.dll")).Length);
            using (var corlib = ReadOutput("mscorlib.dll"))
            {
                Assert.NotNull(Method(corlib, "System.Console", "WriteLine"));
                Assert.Null(Type(corlib, "System.IO.IsolatedStorage.IsolatedStorageFile"));
            }

            var prefix = Path.Combine(Dir, "runtime");
            var corlibDir = Directory.CreateDirectory(Path.Combine(prefix, "lib", "mono", "4.5")).FullName;
            Directory.CreateDirectory(Path.Combine(prefix, "bin"));
            // Splits PATH on ':' and takes the first directory holding a file named mono.
            var mono = Environment.GetEnvironmentVariable("PATH").Split(':').Select(d => Path.Combine(d, "mono")).First(File.Exists);
            File.Copy(mono, Path.Combine(prefix, "bin", "mono"));
            File.Copy(linked, Path.Combine(corlibDir, "mscorlib.dll"));
            // chmod +x marks the copied mono executable before RunProcess starts it.
            Process.Start("chmod", $"+x \"{Path.Combine(prefix, "bin", "mono")}\"").WaitForExit();

            var output = RunProcess(Path.Combine(prefix, "bin", "mono"), Path.Combine(OutDir, "App.exe"));
            // The program prints its corlib's name and location, so the expected path proves it
            // ran on the linked copy and not the one in MonoLib.
            Assert.Equal("mscorlib on " + Path.Combine(corlibDir, "mscorlib.dll"), output.Trim());
        }

        [Fact]
        public void ALinkXmlKeepsWhatItNames()
        {
            var xlib = Compile("XLib.dll", @"namespace N {
public class All { public int F; public void M() { } }
public class Fields { public int F; public void M() { } }
public class Methods { public int F; public void M() { } }
public class Nothing { public int F; public void M() { } }
public class Members { public int F, G; public void Over(int x) { } public void Over(string s) { } public void Other() { } public void NotNamed() { } public int P { get; set; } public int Q { get; set; } }
public class WildA { } public class WildB { } public class Tame { }
public class Excluded { } public class Included { }
}");
            var referenced = Compile("Ref.dll", "public class RefUsed { public static void Touch() { } } public class RefKeep { }");
            Compile("NotRef.dll", "public class NotRefKeep { }");
            var exe = Compile("App.exe", "public static class Program { public static void Main() { RefUsed.Touch(); } }", referenced);
            var xml = Write("link.xml", @"<linker>
  <assembly fullname=""XLib"" windowsruntime=""true"">
    <type fullname=""N.All"" preserve=""all""/>
    <type fullname=""N.Fields"" preserve=""fields""/>
    <type fullname=""N.Methods"" preserve=""methods""/>
    <type fullname=""N.Nothing"" preserve=""nothing""/>
    <type fullname=""N.Members"">
      <method signature=""System.Void Over(System.Int32)""/>
      <method name=""Other""/>
      <field name=""F""/>
      <property name=""P""/>
    </type>
    <type fullname=""N.Wild*""/>
    <type fullname=""N.Excluded"" feature=""off""/>
    <type fullname=""N.Included"" feature=""on""/>
  </assembly>
  <assembly fullname=""Missing"" ignoreIfMissing=""1""/>
  <assembly fullname=""Ref"" ignoreIfUnreferenced=""1""><type fullname=""RefKeep""/></assembly>
  <assembly fullname=""NotRef"" ignoreIfUnreferenced=""1""><type fullname=""NotRefKeep""/></assembly>
</linker>");

            // "--disable-preserve-feature off" drops entries tagged feature="off", so N.Excluded
            // goes while N.Included, tagged "on", stays.
            Assert.Equal(0, Link("-a", exe, "-x", xml, "--disable-preserve-feature", "off", "-d", Dir, "-d", MonoLib, "-o", OutDir, "-l", "none"));

            using (var output = ReadOutput("XLib.dll"))
            {
                // The local helper sorts method signatures from MethodDefinition.ToString together
                // with plain field names, so each expectation is one sorted list mixing both.
                string[] Members(string type) => Type(output, "N." + type).Methods.Select(m => m.ToString())
                    .Concat(Type(output, "N." + type).Fields.Select(f => f.Name)).OrderBy(n => n).ToArray();

                // preserve="all" keeps F, M and the constructor; "fields" keeps only F; "methods"
                // keeps .ctor and M; "nothing" keeps no member at all.
                Assert.Equal(new[] { "F", "System.Void N.All::.ctor()", "System.Void N.All::M()" }, Members("All"));
                Assert.Equal(new[] { "F" }, Members("Fields"));
                Assert.Equal(new[] { "System.Void N.Methods::.ctor()", "System.Void N.Methods::M()" }, Members("Methods"));
                Assert.Empty(Members("Nothing"));
                // Only the named members stay: Over(int) by signature but not Over(string), Other
                // by name, F, and P with its accessors and backing field; G, Q and NotNamed go.
                Assert.Equal(new[] { "<P>k__BackingField", "F", "System.Int32 N.Members::get_P()", "System.Void N.Members::Other()", "System.Void N.Members::Over(System.Int32)", "System.Void N.Members::set_P(System.Int32)" }, Members("Members"));
                Assert.Equal(new[] { "P" }, Type(output, "N.Members").Properties.Select(p => p.Name));
                // The pattern N.Wild* matches WildA and WildB but not Tame.
                Assert.NotNull(Type(output, "N.WildA"));
                Assert.NotNull(Type(output, "N.WildB"));
                Assert.Null(Type(output, "N.Tame"));
                Assert.Null(Type(output, "N.Excluded"));
                Assert.NotNull(Type(output, "N.Included"));
            }
            // App references Ref, so the Ref entry applies and keeps RefKeep; nothing references
            // NotRef, so with ignoreIfUnreferenced it is not written at all, and Missing with
            // ignoreIfMissing does not fail the link.
            using (var output = ReadOutput("Ref.dll"))
                Assert.NotNull(Type(output, "RefKeep"));
            Assert.False(File.Exists(Path.Combine(OutDir, "NotRef.dll")));
        }

        [Fact]
        public void ALinkXmlNamingAMissingAssemblyStopsTheLink()
        {
            var xml = Write("link.xml", "<linker><assembly fullname=\"Nope\"/></linker>");

            // No -a input is given: the XML alone names Nope, and without ignoreIfMissing its
            // absence ends the link with exit code 1.
            var (code, output) = LinkCapturing("-x", xml, "-d", MonoLib, "-o", OutDir);

            Assert.Equal(1, code);
            // The error names the assembly's full name and the path of the link file that asked
            // for it.
            Assert.Contains($"Error: Unable to find the file for the assembly named 'Nope, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null' specified in link file '{xml}'.", output);
            Assert.DoesNotContain(StackTraceLine, output);
        }
    }
}
