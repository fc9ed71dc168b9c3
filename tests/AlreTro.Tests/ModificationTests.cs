/*
 * Tests for the linker's IL modification features. Each test builds App.exe from a small program
 * with Consts appended, links it with some features enabled, and checks the IL of Program's
 * methods with Cecil. Most tests then run the original and the linked exe under mono and require
 * identical output. LinkApp sets _exe, so it must run before AssertRunsAsBefore. Neither LinkApp
 * nor the tests that build their own arguments pass -l.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace AlreTro.Tests
{
    public class ModificationTests : LinkerTestBase
    {
        /// <summary>
        /// Methods that return a constant or do nothing, used as targets for inlining and for
        /// removing empty calls.
        /// </summary>
        const string Consts = @"
public static class Consts
{
    public static int Answer() { return 42; }
    public static bool Yes() { return true; }
    public static bool No() { return false; }
    public static void Nothing() { }
}";

        /// <summary>
        /// The last compiled input exe, which AssertRunsAsBefore runs as the reference.
        /// </summary>
        string _exe;

        // Compiles App.exe from the source (with Consts), links it with the options and reads the linked App.exe
        AssemblyDefinition LinkApp(string source, params string[] options) => LinkApp(new string[0], source, options);

        AssemblyDefinition LinkApp(string[] references, string source, params string[] options)
        {
            _exe = Compile("App.exe", source + Consts, references);
            Assert.Equal(0, Link(new[] { "-a", _exe, "-d", MonoLib, "-o", OutDir }.Concat(options).ToArray()));
            return ReadOutput("App.exe");
        }

        /// <summary>
        /// Compares the whole output, stdout then stderr, of the original and the linked program.
        /// </summary>
        void AssertRunsAsBefore() => Assert.Equal(RunUnderMono(_exe), RunUnderMono(Path.Combine(OutDir, "App.exe")));

        /// <summary>
        /// Always reads from type Program, so every method inspected here must be declared there.
        /// </summary>
        static Instruction[] Body(AssemblyDefinition assembly, string method) => Method(assembly, "Program", method).Body.Instructions.ToArray();

        static Code[] Codes(AssemblyDefinition assembly, string method) => Body(assembly, method).Select(i => i.OpCode.Code).ToArray();

        /// <summary>
        /// Matches by method name alone, whatever type declares the method.
        /// </summary>
        static bool Calls(AssemblyDefinition assembly, string method, string callee) =>
            Body(assembly, method).Any(i => i.Operand is MethodReference m && m.Name == callee);

        [Fact]
        public void ConstantCompareReductionFoldsACompareOfConstants()
        {
            // a holds the constant 3, so the linker can compute a < 4 and remove the compare.
            using (var output = LinkApp(@"
public static class Program { public static void Main() { int a = 3; bool b = a < 4; System.Console.WriteLine(b); } }",
                "--enable-feature", "ConstantCompareReduction"))
            {
                Assert.DoesNotContain(Code.Clt, Codes(output, "Main"));
            }
            AssertRunsAsBefore();
        }

        // Two implements one interface method twice, so the call through I<string> has no single target
        [Fact]
        public void InliningReplacesACallReturningAConstantButNotOneThatMayRunAStaticConstructor()
        {
            // WithInit has a static constructor that prints, so its call is kept. The program
            // prints "init 47": the static constructor writes "init " when One is called, then 42
            // + 1 + 4 is printed.
            using (var output = LinkApp(@"
public static class WithInit { static WithInit() { System.Console.Write(""init ""); } public static int One() { return 1; } }
public interface I<T> { int Foo(T t); }
public class Two : I<int>, I<string> { int I<int>.Foo(int t) { return 3; } int I<string>.Foo(string t) { return 4; } }
public static class Program { public static void Main() { System.Console.WriteLine(Consts.Answer() + WithInit.One() + ((I<string>)new Two()).Foo("""")); } }",
                "--enable-feature", "Inlining"))
            {
                Assert.False(Calls(output, "Main", "Answer"));
                // 42 is too large for the ldc.i4.0 to ldc.i4.8 forms but fits in a signed byte, so
                // the inlined constant is ldc.i4.s.
                Assert.Contains(Body(output, "Main"), i => i.OpCode.Code == Code.Ldc_I4_S && (sbyte)i.Operand == 42);
                Assert.True(Calls(output, "Main", "One"));
            }
            AssertRunsAsBefore();
        }

        [Theory]
        [InlineData("mono", true)]
        [InlineData("il2cpp", false)]
        public void InlineGettersLoadsTheFieldAndMakesItPublicWhenTheRuntimeChecksVisibility(string runtime, bool madePublic)
        {
            // With mono the private _v is made public so Program can load it directly. With il2cpp
            // it stays private.
            using (var output = LinkApp(@"
public class Box { int _v; public Box(int v) { _v = v; } public int V { get { return _v; } } }
public static class Program { public static void Main() { System.Console.WriteLine(new Box(7).V); } }",
                "--enable-feature", "InlineGetters", "--allow-visibility-changes", "--dotnetruntime", runtime))
            {
                Assert.False(Calls(output, "Main", "get_V"));
                Assert.Contains(Code.Ldfld, Codes(output, "Main"));
                Assert.Equal(madePublic, Type(output, "Box").Fields.Single().IsPublic);
            }
            // The linked program runs only when the field was made public, because with il2cpp it
            // now reads a private field from Program.
            if (madePublic)
                AssertRunsAsBefore();
        }

        [Fact]
        public void InlineSettersStoresTheFields()
        {
            // One setter is static and one is an instance setter, so inlining must produce both
            // stsfld and stfld. The program prints 7.
            using (var output = LinkApp(@"
public class Box { static int s_count; int _v; public static int Count { get { return s_count; } set { s_count = value; } } public int V { get { return _v; } set { _v = value; } } }
public static class Program { public static void Main() { var b = new Box(); b.V = 3; Box.Count = 4; System.Console.WriteLine(b.V + Box.Count); } }",
                "--enable-feature", "InlineSetters", "--allow-visibility-changes"))
            {
                Assert.False(Calls(output, "Main", "set_V") || Calls(output, "Main", "set_Count"));
                Assert.Contains(Code.Stfld, Codes(output, "Main"));
                Assert.Contains(Code.Stsfld, Codes(output, "Main"));
            }
            AssertRunsAsBefore();
        }

        [Fact]
        public void EmptyNonReturningMethodRemovalDropsCallsToEmptyMethodsWhoseArgumentsDoNothing()
        {
            // Nothing's call is removed. The call to Ignore stays because its argument comes from
            // Say, which prints, so the output is "said done".
            using (var output = LinkApp(@"
public static class Program
{
    static void Ignore(string s) { }
    static string Say(string s) { System.Console.Write(s); return s; }
    public static void Main() { Consts.Nothing(); Ignore(Say(""said "")); System.Console.WriteLine(""done""); }
}",
                "--enable-feature", "EmptyNonReturningMethodRemoval"))
            {
                Assert.False(Calls(output, "Main", "Nothing"));
                Assert.True(Calls(output, "Main", "Ignore"));
            }
            AssertRunsAsBefore();
        }

        [Fact]
        public void CleanupEmptyBranchesPopsTheConditionOfABranchToTheNextInstruction()
        {
            using (var output = LinkApp(@"
public static class Program
{
    static void Check(bool f) { if (f) { } System.Console.WriteLine(""checked""); }
    public static void Main() { Check(true); }
}",
                "--enable-feature", "CleanupEmptyBranches"))
            {
                // The branch on f has an empty body, so it becomes a pop of the loaded argument
                // and the method goes straight on to the WriteLine.
                Assert.Equal(new[] { Code.Ldarg_0, Code.Pop, Code.Ldstr, Code.Call, Code.Ret }, Codes(output, "Check"));
            }
            AssertRunsAsBefore();
        }

        // A ?: meeting at a call or at a compare, and a call in a compare, keep their values on every path
        [Fact]
        public void InliningAndCleanupEmptyBranchesKeepValuesThatComeFromTwoPaths()
        {
            // Pick ignores its argument, so Picked always gives 5 and Main prints 10, then "F 1",
            // then "chosen". The linked assembly is not inspected, only run.
            LinkApp(@"
public static class Program
{
    static int Pick(int x) { return 5; }
    static int F(int v) { System.Console.WriteLine(""F "" + v); return v; }
    static int Picked(bool f) { return Pick(f ? 1 : 2); }
    static void Called(int x) { if (x == F(1)) { } }
    static void Chosen(int x, bool f) { if (x == (f ? 1 : 2)) { } System.Console.WriteLine(""chosen""); }
    public static void Main() { System.Console.WriteLine(Picked(true) + Picked(false)); Called(7); Chosen(3, true); }
}",
                "--enable-feature", "Inlining", "--enable-feature", "CleanupEmptyBranches").Dispose();
            AssertRunsAsBefore();
        }

        // Only a value pushed by a lone instruction goes with its store: the object a ldfld pops, and the exception a
        // catch starts with, are popped instead
        [Fact]
        public void CleanupStrandedUnusedStoresDropsStoresNeverRead()
        {
            // a and b are never read, so both stores go. Per the comment above, the value from c.F
            // and the caught exception each leave a pop.
            using (var output = LinkApp(@"
public class C { public int F = 5; }
public static class Program
{
    static int M(C c)
    {
        int a = 5;
        int b = c.F;
        try { try { return c.F; } finally { System.Console.Write(""f""); } }
        catch (System.Exception e) { return 0; }
    }
    public static void Main() { System.Console.WriteLine(M(new C())); }
}",
                "--enable-feature", "CleanupStrandedUnusedStores"))
            {
                var codes = Codes(output, "M");
                Assert.DoesNotContain(Code.Stloc_0, codes);
                Assert.DoesNotContain(Code.Stloc_1, codes);
                Assert.Equal(2, codes.Count(c => c == Code.Pop));
                // The nested try and its handlers must survive, giving two handlers.
                Assert.Equal(2, Method(output, "Program", "M").Body.ExceptionHandlers.Count);
            }
            AssertRunsAsBefore();
        }

        [Fact]
        public void CleanupUnusedLocalsRemovesUnusedLocalsAndKeepsAddressLoads()
        {
            // The unused int is removed, and only the struct local remains.
            using (var output = LinkApp(@"
public struct S { public int X; public override string ToString() { return ""S"" + X; } }
public static class Program { public static void Main() { int unused; S s = new S(); s.X = 2; System.Console.WriteLine(s.ToString()); } }",
                "--enable-feature", "CleanupUnusedLocals"))
            {
                var body = Method(output, "Program", "Main").Body;
                Assert.Equal("S", body.Variables.Single().VariableType.Name);
                // All three uses of s take its address, and those loads must stay.
                Assert.Equal(3, body.Instructions.Count(i => i.OpCode.Code == Code.Ldloca_S));
            }
            AssertRunsAsBefore();
        }

        [Fact]
        public void EmptyScopeRemovalRemovesEmptyTryBlocks()
        {
            // Both empty try blocks are removed along with their finally and catch.
            using (var output = LinkApp(@"
public static class Program
{
    public static void Main()
    {
        try { } finally { }
        try { } catch (System.Exception) { }
        System.Console.WriteLine(""scoped"");
    }
}",
                "--enable-feature", "EmptyScopeRemoval"))
            {
                Assert.False(Method(output, "Program", "Main").Body.HasExceptionHandlers);
            }
            AssertRunsAsBefore();
        }

        // The try block is left by a leave that goes back, which runs the finally
        [Fact]
        public void UnreachableBranchRemovalRemovesTheBranchNeverTaken()
        {
            // Loop prints "afafaf-3": it goes back twice while i is below 3, runs the finally
            // every time, then prints "-" and returns 3.
            using (var output = LinkApp(@"
public static class Program
{
    static int Loop()
    {
        int i = 0;
    again:
        System.Console.Write(""a"");
        try { i++; if (i < 3) goto again; } finally { System.Console.Write(""f""); }
        System.Console.Write(""-"");
        bool b = false;
        if (b) { System.Console.WriteLine(""never""); }
        return i;
    }
    public static void Main() { System.Console.WriteLine(Loop()); }
}",
                "--enable-feature", "UnreachableBranchRemoval"))
            {
                Assert.DoesNotContain(Body(output, "Loop"), i => "never".Equals(i.Operand));
                // The finally's "f" must remain even though the goto leaves the try block.
                Assert.Contains(Body(output, "Loop"), i => "f".Equals(i.Operand));
            }
            AssertRunsAsBefore();
        }

        [Theory]
        [InlineData("x86", Code.Ldc_I4_4, "4")]
        [InlineData("x64", Code.Ldc_I4_8, "8")]
        public void ArchitectureFixingReplacesTheSizeOfAPointer(string architecture, Code size, string printed)
        {
            // sizeof(IntPtr) is replaced by a constant for the given architecture.
            using (var output = LinkApp(@"
public static class Program { public static unsafe void Main() { System.Console.WriteLine(sizeof(System.IntPtr)); } }",
                "--enable-feature", "ArchitectureFixing", "--architecture", architecture))
            {
                Assert.Equal(size, Codes(output, "Main")[0]);
            }
            // The linked exe prints the baked-in size, whatever machine runs it, so it is not
            // compared with the original.
            Assert.Equal(printed, RunUnderMono(Path.Combine(OutDir, "App.exe")).Trim());
        }

        [Fact]
        public void AMethodWithPreserveBodyIsLeftAlone()
        {
            // Bodies of methods marked PreserveBody, including through its subclass Keep, are not
            // inlined into. Inlined itself is inlined into Main.
            using (var output = LinkApp(@"
public class PreserveBodyAttribute : System.Attribute { }
public class KeepAttribute : PreserveBodyAttribute { }
public static class Program
{
    [PreserveBody] static int Kept() { return Consts.Answer(); }
    [Keep] static int AlsoKept() { return Consts.Answer(); }
    static int Inlined() { return Consts.Answer(); }
    public static void Main() { System.Console.WriteLine(Kept() + AlsoKept() + Inlined()); }
}",
                "--enable-feature", "Inlining"))
            {
                Assert.True(Calls(output, "Kept", "Answer"));
                Assert.True(Calls(output, "AlsoKept", "Answer"));
                Assert.False(Calls(output, "Main", "Inlined"));
            }
            AssertRunsAsBefore();
        }

        // A copied assembly is written as it was read: a field made public there would stay private
        [Fact]
        public void AnAssemblyThatIsNotLinkedIsLeftAlone()
        {
            // Lib has a getter that could be inlined and a compare that could be folded. "-p
            // copy,Lib" copies Lib instead of linking it.
            var lib = Compile("Lib.dll", @"
public class Box { int _v; public Box(int v) { _v = v; } public int V { get { return _v; } } public static bool Small() { int a = 3; return a < 4; } }");
            using (var output = LinkApp(new[] { lib }, @"
public static class Program { public static void Main() { System.Console.WriteLine(new Box(7).V + "" "" + Box.Small()); } }",
                "-d", Dir, "-p", "copy,Lib", "--enable-feature", "All", "--allow-visibility-changes", "--enable-report"))
            {
                Assert.True(Calls(output, "Main", "get_V"));
            }
            // The report lists no edit to any Box member.
            Assert.DoesNotContain("Box::", File.ReadAllText(Path.Combine(OutDir, "AlreTro_Diagnostics", "Modifications.log")));
            AssertRunsAsBefore();
        }

        [Theory]
        [InlineData(false, false, "--enable-feature-for-core", "All")]
        [InlineData(true, false, "--enable-feature-for-core", "ConstantCompareReduction", "--enable-feature-for-user", "Inlining")]
        [InlineData(true, true, "--enable-feature-for-user", "All")]
        public void AFeatureRunsOnlyOnTheGroupsItIsEnabledFor(bool inlined, bool folded, params string[] features)
        {
            // Only ConstantCompareReduction and Inlining touch Main. Features enabled for the core
            // group leave user code alone, so the first case changes nothing.
            using (var output = LinkApp(@"
public static class Program { public static void Main() { int a = 3; bool b = a < 4; System.Console.WriteLine(Consts.Answer() + "" "" + b); } }",
                features))
            {
                Assert.Equal(inlined, !Calls(output, "Main", "Answer"));
                Assert.Equal(folded, !Codes(output, "Main").Contains(Code.Clt));
            }
            AssertRunsAsBefore();
        }

        // Program comes first, so each caller waits in the queue for its callees; IsEven and IsOdd wait on each other
        [Fact]
        public void ACallerIsProcessedAfterItsCallees()
        {
            // Outer reaches Answer through Middle.Get. Once its callees have been processed, Outer
            // just returns 42 and can be inlined into Main. IsEven and IsOdd call each other, yet
            // their calls to Yes and No are still inlined.
            using (var output = LinkApp(@"
public static class Program
{
    public static void Main() { System.Console.WriteLine(Outer() + "" "" + IsEven(4)); }
    static int Outer() { return Middle.Get(); }
    static bool IsEven(int n) { if (n == 0) return Consts.Yes(); return IsOdd(n - 1); }
    static bool IsOdd(int n) { if (n == 0) return Consts.No(); return IsEven(n - 1); }
}
public static class Middle { public static int Get() { return Consts.Answer(); } }",
                "--enable-feature", "Inlining"))
            {
                Assert.False(Calls(output, "Main", "Outer"));
                Assert.False(Calls(output, "IsEven", "Yes"));
                Assert.False(Calls(output, "IsOdd", "No"));
            }
            AssertRunsAsBefore();
        }

        // Once Nothing() is gone, the inner try is empty and its catch shares its last leave with the try of the finally;
        // Main waits on Nested (Inlining), so a skipped abort must let Nested go
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnAbortedEditStopsTheLinkUnlessSkipped(bool skip)
        {
            // Nothing throws, so Nested returns "b".
            var exe = Compile("App.exe", @"
public static class Program
{
    static string Nested()
    {
        try { try { Consts.Nothing(); } catch (System.ArgumentException) { return ""a""; } finally { Consts.Nothing(); } }
        catch (System.Exception e) { return e.Message; }
        return ""b"";
    }
    public static void Main() { System.Console.WriteLine(Nested()); }
}" + Consts);
            var args = new[] { "-a", exe, "-d", MonoLib, "-o", OutDir, "--enable-feature", "EmptyNonReturningMethodRemoval", "--enable-feature", "EmptyScopeRemoval", "--enable-feature", "Inlining" };
            // Both ways an AbortedEditException is reported. Only --skip-modification-exceptions
            // gives exit code 0.
            var (exitCode, printed) = LinkCapturing(skip ? args.Concat(new[] { "--skip-modification-exceptions" }).ToArray() : args);

            Assert.Contains("AbortedEditException", printed);
            Assert.Equal(skip ? 0 : 1, exitCode);
            if (skip)
                Assert.Equal("b", RunUnderMono(Path.Combine(OutDir, "App.exe")).Trim());
        }

        [Fact]
        public void TheReportListsEachEdit()
        {
            // --enable-report writes Modifications.log under AlreTro_Diagnostics in the output
            // directory, naming each method changed and the feature that changed it.
            LinkApp(@"
public static class Program { public static void Main() { int a = 3; bool b = a < 4; System.Console.WriteLine(Consts.Answer() + "" "" + b); } }",
                "--enable-feature", "Inlining", "--enable-feature", "ConstantCompareReduction", "--enable-report").Dispose();

            var log = File.ReadAllText(Path.Combine(OutDir, "AlreTro_Diagnostics", "Modifications.log"));
            Assert.Contains("System.Void Program::Main()", log);
            Assert.Contains("Feature : Inlining", log);
            Assert.Contains("Feature : ConstantCompareReduction", log);
        }

        // MONO_PATH makes mono load the linked mscorlib
        [Fact]
        public void TheCoreLinkedWithEveryFeatureStillRuns()
        {
            // "-c link" links the core assemblies as well, and every feature is enabled for them.
            LinkApp(@"
public static class Program { public static void Main() { System.Console.WriteLine(string.Join("","", new[] { ""a"", ""b"" }) + 42.ToString(""X"")); } }",
                "-c", "link", "--enable-feature-for-core", "All", "--enable-report").Dispose();

            Assert.Contains("mscorlib", File.ReadAllText(Path.Combine(OutDir, "AlreTro_Diagnostics", "Modifications.log")));
            // The original runs before MONO_PATH is set, so it uses the installed core.
            var before = RunUnderMono(_exe);
            Environment.SetEnvironmentVariable("MONO_PATH", OutDir);
            try
            {
                Assert.Equal(before, RunUnderMono(Path.Combine(OutDir, "App.exe")));
            }
            finally
            {
                // MONO_PATH is cleared even if the assertion fails, so later tests run against the
                // installed core.
                Environment.SetEnvironmentVariable("MONO_PATH", null);
            }
        }
    }
}
