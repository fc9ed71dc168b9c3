/*
 * Tests for the linker's command-line inputs and flags. Each test compiles small C# assemblies
 * into its own temporary directory and runs the link in-process. It then checks what was written,
 * by reading the output with Cecil, by checking printed text and exit codes, or by running the
 * result under mono. LinkArgs builds the argument set most tests share, and CompileWith adds
 * compiler options and embedded resources. The tests cover API info files, descriptor directories,
 * i18n choice, custom steps and their parameters, embedded link XML, symbols, facades, attribute
 * and security flags, sweeping and unresolved references.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    public class InputsAndFlagsTests : LinkerTestBase
    {
        /// <summary>
        /// Kept has two members of every kind, so a test can show one of each pair kept and the
        /// other removed. Nothing refers to Gone.
        /// </summary>
        const string LibSource = @"
namespace N
{
    public class Kept
    {
        public int F; public int G;
        public void M() { } public void Other() { }
        public int P { get; set; } public int Q { get; set; }
        public event System.EventHandler E; public event System.EventHandler E2;
    }
    public class Gone { }
}";

        /// <summary>
        /// Reads only Kept.F, so linking this app needs Lib to be resolved.
        /// </summary>
        const string AppUsingLib = "public static class Program { public static void Main() { System.Console.WriteLine(new N.Kept().F); } }";

        /// <summary>
        /// Shape.Name is overridden by Square, so it has two implementations, while Square.Name and
        /// Only.Hi have one each. Unused is never created. Next(0, 1) always returns 0 because its
        /// upper bound is exclusive, so the program prints "squarehi0".
        /// </summary>
        const string VirtualsProgram = @"
public class Shape { public virtual string Name() { return ""shape""; } }
public class Square : Shape { public override string Name() { return ""square""; } }
public class Only { public virtual string Hi() { return ""hi""; } }
public class Unused { public virtual void A() { } public virtual void B() { } }
public static class Program { public static void Main() { Shape s = new Square(); System.Console.WriteLine(s.Name() + new Only().Hi() + new System.Random(1).Next(0, 1)); } }";

        /// <summary>
        /// The input is the root assembly, and both the test directory and MonoLib are searched.
        /// "-l none" stops any I18N assembly from being copied. Extra options come after these.
        /// </summary>
        string[] LinkArgs(string input, params string[] more) =>
            new[] { "-a", input, "-d", Dir, "-d", MonoLib, "-o", OutDir, "-l", "none" }.Concat(more).ToArray();

        // Compile with the compiler options and embedded resources the base helper does not give.
        string CompileWith(string fileName, string source, string options, string[] resources, params string[] references)
        {
            var path = Path.Combine(Dir, fileName);
            // Unlike the base Compile, this adds only System.dll as a reference and takes the
            // compiler options as given.
            var parameters = new CompilerParameters(references.Concat(new[] { "System.dll" }).ToArray(), path)
            {
                GenerateExecutable = path.EndsWith(".exe"),
                CompilerOptions = options
            };
            // Each entry is a file path that is embedded as a resource. The embedded link XML test
            // expects the resource to be named after the file, "Emb.xml".
            parameters.EmbeddedResources.AddRange(resources);
            var results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            // A compile error fails the test, with every error message in the assertion text.
            Assert.False(results.Errors.HasErrors, string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
            return path;
        }

        [Fact]
        public void AnApiInfoFileKeepsWhatItLists()
        {
            Compile("Lib.dll", LibSource);
            // Lists only M, F, P and E of N.Kept. A method is named by its return type and
            // signature.
            var api = Write("api.xml", @"<assemblies><assembly name=""Lib""><namespaces><namespace name=""N""><classes><class name=""Kept"">
<methods><method name=""Void M()""/></methods><fields><field name=""F""/></fields>
<properties><property name=""P""/></properties><events><event name=""E""/></events>
</class></classes></namespace></namespaces></assembly></assemblies>");

            // No -a root is given, so the API file is the only thing that keeps code in Lib.
            Assert.Equal(0, Link("-i", api, "-d", Dir, "-d", MonoLib, "-o", OutDir, "-l", "none"));

            using (var lib = ReadOutput("Lib.dll"))
            {
                var kept = Type(lib, "N.Kept");
                // With ordinal sorting, "M" comes before the lowercase accessor names. The
                // property brings both of its accessors and the event brings add and remove.
                // Other, the accessors of Q and E2, and the constructor (which would sort first as
                // ".ctor") are all gone.
                Assert.Equal(new[] { "M", "add_E", "get_P", "remove_E", "set_P" }, kept.Methods.Select(m => m.Name).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Contains(kept.Fields, f => f.Name == "F");
                Assert.DoesNotContain(kept.Fields, f => f.Name == "G");
                Assert.Equal(new[] { "P" }, kept.Properties.Select(p => p.Name));
                Assert.Equal(new[] { "E" }, kept.Events.Select(e => e.Name));
                // Gone is not listed, so the whole type is removed.
                Assert.Null(Type(lib, "N.Gone"));
            }
        }

        [Fact]
        public void ADescriptorDirectoryAppliesTheFilesOfAssembliesInTheLink()
        {
            var lib = Compile("Lib.dll", LibSource);
            var app = Compile("App.exe", AppUsingLib, lib);
            var descriptors = Path.Combine(Dir, "descriptors");
            Directory.CreateDirectory(descriptors);
            // The file is named after an assembly in the link, so its rule keeps Gone even though
            // the app never uses it.
            File.WriteAllText(Path.Combine(descriptors, "Lib.xml"), @"<linker><assembly fullname=""Lib""><type fullname=""N.Gone""/></assembly></linker>");
            // Applied, this one would fail the link: its assembly cannot be found.
            File.WriteAllText(Path.Combine(descriptors, "Missing.xml"), @"<linker><assembly fullname=""Missing""><type fullname=""X.Y""/></assembly></linker>");

            // -f points at the directory. The link succeeds, so Missing.xml was not applied.
            Assert.Equal(0, Link(LinkArgs(app, "-f", descriptors)));

            using (var output = ReadOutput("Lib.dll"))
                Assert.NotNull(Type(output, "N.Gone"));
        }

        [Theory]
        [InlineData("none", new string[0])]
        [InlineData("west", new[] { "I18N.West.dll", "I18N.dll" })]
        [InlineData(null, new[] { "I18N.CJK.dll", "I18N.MidEast.dll", "I18N.Other.dll", "I18N.Rare.dll", "I18N.West.dll", "I18N.dll" })]
        public void TheI18nOptionChoosesTheI18nAssembliesCopied(string i18n, string[] expected)
        {
            var app = Compile("App.exe", "public static class Program { public static void Main() { } }");

            // Built without LinkArgs so that -l can be left out entirely. Only the application and
            // MonoLib are involved.
            var args = new[] { "-a", app, "-d", MonoLib, "-o", OutDir };
            // A null value means no -l option at all. Per the expected data, that copies every
            // I18N assembly, "west" copies I18N.West.dll plus I18N.dll, and "none" copies nothing.
            Assert.Equal(0, Link(i18n == null ? args : args.Concat(new[] { "-l", i18n }).ToArray()));

            // With ordinal order, uppercase sorts before lowercase, so "I18N.dll" comes after
            // "I18N.West.dll".
            Assert.Equal(expected, Directory.GetFiles(OutDir, "I18N*.dll").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void TheDevirtualizeStepFinalizesMethodsWithOneImplementationAndReports()
        {
            var exe = Compile("App.exe", VirtualsProgram);

            // The step is named by its type alone, with no position. The -m pair only checks that
            // a parameter is accepted alongside it.
            var result = LinkCapturing(LinkArgs(exe, "-s", "AlreTro.DevirtualizeStep", "-m", "key=value"));

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("REPORT:", result.Output);
            // Two methods are finalized, Only.Hi and Square.Name. Shape.Name has an override, and
            // the sweep has already removed Unused's methods, so none of these are counted.
            Assert.Contains("finalizedMethods:2", result.Output);
            Assert.Contains("virtualCallsRemoved:2", result.Output);
            using (var output = ReadOutput("App.exe"))
            {
                Assert.True(Method(output, "Only", "Hi").IsFinal);
                Assert.True(Method(output, "Square", "Name").IsFinal);
                Assert.False(Method(output, "Shape", "Name").IsFinal);
            }
            // Making the methods final must not change what the program prints.
            Assert.Equal("squarehi0", RunUnderMono(Path.Combine(OutDir, "App.exe")).Trim());
        }

        [Fact]
        public void AStepFromAnotherAssemblyReadsTheParametersGiven()
        {
            var exe = Compile("App.exe", "public static class Program { public static void Main() { } }");
            // The step is compiled against the assembly that defines LinkContext, so the linker
            // can load it as an IStep.
            var step = Compile("Step.dll", @"
public class ParamStep : Mono.Linker.Steps.IStep
{
    public void Process(Mono.Linker.LinkContext context) { System.Console.WriteLine(context.HasParameter(""greeting"") + context.GetParameter(""greeting"")); }
}", typeof(Mono.Linker.LinkContext).Assembly.Location);

            // "TYPE,ASSEMBLY" loads ParamStep from the compiled Step.dll path.
            var result = LinkCapturing(LinkArgs(exe, "-s", "ParamStep," + step, "-m", "greeting=hello"));

            Assert.Equal(0, result.ExitCode);
            // HasParameter gives True and GetParameter gives hello, which are concatenated with no
            // separator.
            Assert.Contains("Truehello", result.Output);
        }

        // Before the sweep the step still sees Unused's two virtual methods.
        [Theory]
        [InlineData("+UnitySweepStep:AlreTro.DevirtualizeStep", "finalizedMethods:2")]
        [InlineData("-UnitySweepStep:AlreTro.DevirtualizeStep", "finalizedMethods:4")]
        public void ACustomStepRunsAfterOrBeforeTheNamedStep(string step, string report)
        {
            var exe = Compile("App.exe", VirtualsProgram);

            // "+NAME:TYPE" adds the step after the named step, and "-NAME:TYPE" adds it before.
            var result = LinkCapturing(LinkArgs(exe, "-s", step));

            Assert.Equal(0, result.ExitCode);
            Assert.Contains(report, result.Output);
        }

        [Theory]
        [InlineData("-s", "+NoSuchStep:AlreTro.DevirtualizeStep", "NoSuchStep")]
        [InlineData("-s", "-UnitySweepStep", "[+|-STEPNAME:]TYPE[,ASSEMBLY]")]
        [InlineData("-s", "AlreTro.NoSuchType", "AlreTro.NoSuchType")]
        [InlineData("-m", "novalue", "KEY=VALUE")]
        [InlineData("-l", "nowhere", "nowhere")]
        public void AMalformedStepParameterOrI18nValueIsAnError(string option, string value, string message)
        {
            // No App.exe is compiled here. The test only requires exit code 1 and output that
            // contains the expected text.
            var result = LinkCapturing("-a", Path.Combine(Dir, "App.exe"), "-o", OutDir, option, value);

            Assert.Equal(1, result.ExitCode);
            Assert.Contains(message, result.Output);
        }

        [Theory]
        [InlineData(null, true, false)]
        [InlineData("--disable-strip-resources", true, true)]
        [InlineData("--disable-embedded-link-xml", false, true)]
        public void AnEmbeddedLinkXmlIsAppliedAndStripped(string flag, bool applied, bool resourceLeft)
        {
            var xml = Write("Emb.xml", @"<linker><assembly fullname=""Emb""><type fullname=""E.Keep""/></assembly></linker>");
            // Emb.xml is embedded into Emb.dll and keeps E.Keep, which the app never uses.
            var lib = CompileWith("Emb.dll", "namespace E { public class Keep { } public class User { public void U() { } } }", "", new[] { xml });
            var app = Compile("App.exe", "public static class Program { public static void Main() { new E.User().U(); } }", lib);

            Assert.Equal(0, Link(flag == null ? LinkArgs(app) : LinkArgs(app, flag)));

            using (var output = ReadOutput("Emb.dll"))
            {
                // E.Keep can survive only through the embedded XML, because Main reaches only
                // User.U.
                Assert.Equal(applied, Type(output, "E.Keep") != null);
                Assert.Equal(resourceLeft, output.MainModule.Resources.Any(r => r.Name == "Emb.xml"));
            }
        }

        [Fact]
        public void SymbolsAreLinkedAndTheMvidKeptOnlyWhenAsked()
        {
            // "-debug" makes the compiler write an .mdb symbol file beside the exe, which the next
            // line asserts.
            var app = CompileWith("App.exe", "public static class Program { public static void Main() { System.Console.WriteLine(1); } }", "-debug", new string[0]);
            Assert.True(File.Exists(app + ".mdb"));
            Guid inputMvid;
            using (var input = AssemblyDefinition.ReadAssembly(app))
                inputMvid = input.MainModule.Mvid;

            // By default, no symbol file is written and the output gets a new MVID.
            Assert.Equal(0, Link(LinkArgs(app)));
            Assert.False(File.Exists(Path.Combine(OutDir, "App.exe.mdb")));
            using (var output = ReadOutput("App.exe"))
                Assert.NotEqual(inputMvid, output.MainModule.Mvid);

            // --link-symbols writes the symbols, and --disable-regen-guid keeps the input's MVID.
            Assert.Equal(0, Link(LinkArgs(app, "--link-symbols", "--disable-regen-guid")));
            // ReadSymbols loads the linked .mdb, so the sequence points checked below come from
            // it.
            using (var output = AssemblyDefinition.ReadAssembly(Path.Combine(OutDir, "App.exe"), new ReaderParameters { ReadSymbols = true }))
            {
                Assert.Equal(inputMvid, output.MainModule.Mvid);
                Assert.NotEmpty(Method(output, "Program", "Main").DebugInformation.SequencePoints);
            }
        }

        // Lib2 was built against a Fac that defined N.Kept; Fac now only forwards it. The app does not use Lib2's use of it.
        [Theory]
        [InlineData(null, true)]
        [InlineData("--disable-keep-facades", false)]
        public void AFacadeIsKeptUnlessDisabled(string flag, bool kept)
        {
            var lib = Compile("Lib.dll", LibSource);
            var fac = Compile("Fac.dll", "namespace N { public class Kept { public int F; } }");
            var lib2 = Compile("Lib2.dll", "public class Plain { public static void S() { } } public class UsesFac { public static int X() { return new N.Kept().F; } }", fac);
            // Fac.dll is overwritten with a version that only forwards N.Kept to Lib. Lib2 still
            // refers to Fac.
            Compile("Fac.dll", "[assembly: System.Runtime.CompilerServices.TypeForwardedTo(typeof(N.Kept))]", lib);
            var app = Compile("App.exe", "public static class Program { public static void Main() { Plain.S(); } }", lib2);

            // Main calls only Plain.S, so nothing in the app needs Fac through Lib2's use of it.
            Assert.Equal(0, Link(flag == null ? LinkArgs(app) : LinkArgs(app, flag)));

            // Lib2 is written in both cases, and only the facade depends on the flag.
            Assert.Equal(kept, File.Exists(Path.Combine(OutDir, "Fac.dll")));
            Assert.True(File.Exists(Path.Combine(OutDir, "Lib2.dll")));
        }

        /// <summary>
        /// Critical has SecurityCritical and a declarative security demand. OnlyAttr is only ever
        /// an attribute, but AlsoUsedAttr is also constructed. Item's Name is named only in the
        /// DebuggerDisplay string, and Unused is referenced by nothing.
        /// </summary>
        const string MembersProgram = @"
using System;
using System.Diagnostics;
using System.Security;
using System.Security.Permissions;
public class OnlyAttr : Attribute { }
public class AlsoUsedAttr : Attribute { }
[DebuggerDisplay(""{Name}"")] public class Item { public string Name { get { return ""n""; } } }
public class Unused { }
public static class Program
{
    [SecurityCritical, SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)] static void Critical() { }
    [OnlyAttr, AlsoUsedAttr] public static void Main() { Critical(); Console.WriteLine(new Item() != null && new AlsoUsedAttr() != null); }
}";

        [Fact]
        public void SecurityAttributeAndDebuggerFlagsChangeWhatIsKept()
        {
            var exe = Compile("App.exe", MembersProgram);

            // Default link: security data and OnlyAttr stay, and get_Name is removed because only
            // the debugger display string names it.
            Assert.Equal(0, Link(LinkArgs(exe)));
            using (var output = ReadOutput("App.exe"))
            {
                var critical = Method(output, "Program", "Critical");
                Assert.True(critical.HasSecurityDeclarations);
                Assert.Contains(critical.CustomAttributes, a => a.AttributeType.Name == "SecurityCriticalAttribute");
                Assert.NotNull(Type(output, "OnlyAttr"));
                Assert.Null(Method(output, "Item", "get_Name"));
            }

            // --strip-security removes the security declaration and the SecurityCritical
            // attribute. --used-attrs-only drops OnlyAttr along with its use on Main.
            // --keep-debug-members keeps get_Name.
            Assert.Equal(0, Link(LinkArgs(exe, "--strip-security", "--used-attrs-only", "--keep-debug-members")));
            using (var output = ReadOutput("App.exe"))
            {
                var critical = Method(output, "Program", "Critical");
                Assert.False(critical.HasSecurityDeclarations);
                Assert.Empty(critical.CustomAttributes);
                Assert.Null(Type(output, "OnlyAttr"));
                Assert.Equal(new[] { "AlsoUsedAttr" }, Method(output, "Program", "Main").CustomAttributes.Select(a => a.AttributeType.Name));
                Assert.NotNull(Method(output, "Item", "get_Name"));
                Assert.Null(Type(output, "Unused"));
            }
            // Main prints True, because both objects are non-null.
            Assert.Equal("True", RunUnderMono(Path.Combine(OutDir, "App.exe")).Trim());
        }

        [Fact]
        public void NoSweepRemovesNothing()
        {
            var exe = Compile("App.exe", MembersProgram);

            // With --no-sweep, Unused survives even though nothing refers to it.
            Assert.Equal(0, Link(LinkArgs(exe, "--no-sweep")));

            using (var output = ReadOutput("App.exe"))
                Assert.NotNull(Type(output, "Unused"));
        }

        [Fact]
        public void AnUnresolvableReferenceFailsTheLinkUnlessSkipped()
        {
            var lib = Compile("Lib.dll", LibSource);
            var app = Compile("App.exe", AppUsingLib, lib);
            // Lib is deleted after App was compiled against it, so its reference cannot be
            // resolved.
            File.Delete(lib);
            var args = new[] { "-a", app, "-d", MonoLib, "-o", OutDir, "-l", "none" };

            // Without a skip flag the link fails with exit code 1 and names Lib.
            var failed = LinkCapturing(args);
            Assert.Equal(1, failed.ExitCode);
            Assert.Contains("Failed to resolve assembly: 'Lib", failed.Output);

            // --skip-unresolved lets the link finish and still write App.exe, and it still
            // mentions Lib in its output.
            var skipped = LinkCapturing(args.Concat(new[] { "--skip-unresolved" }).ToArray());
            Assert.Equal(0, skipped.ExitCode);
            Assert.Contains("Lib", skipped.Output);
            Assert.True(File.Exists(Path.Combine(OutDir, "App.exe")));

            // Adding --silent leaves the captured output empty.
            var silent = LinkCapturing(args.Concat(new[] { "--skip-unresolved", "--silent" }).ToArray());
            Assert.Equal(0, silent.ExitCode);
            Assert.Equal("", silent.Output);
        }
    }
}
