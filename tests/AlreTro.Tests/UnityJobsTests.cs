/*
 * Checks the linker's Unity rules and several other features against small compiled inputs. These
 * cover root strategies, engine modules and facades, preserve and link-time attributes, link.xml
 * stubs, --skip-unresolved, class-library rules, and COM and Windows Runtime interfaces. Most
 * tests compile a minimal UnityEngine from UnityEngineSource plus user code, link them, and
 * inspect the output with Mono.Cecil through Has, Type, Method and AttributeNames. Some also run
 * the result under mono. WriteWindowsRuntimeApp builds Windows.winmd directly with Cecil and
 * rewrites App.exe's reference to it. Dependencies reads the gzipped dump that --dump-dependencies
 * leaves in OutDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace AlreTro.Tests
{
    public class UnityJobsTests : LinkerTestBase
    {
        /// <summary>
        /// UnityEngine types the tests compile against: Object, MonoBehaviour, ScriptableObject and
        /// the scripting attributes, with UnityEngineModuleAssembly applied to the assembly itself.
        /// </summary>
        const string UnityEngineSource = @"
[assembly: UnityEngine.UnityEngineModuleAssembly]
namespace UnityEngine
{
    [System.AttributeUsage(System.AttributeTargets.Assembly)] public class UnityEngineModuleAssembly : System.Attribute { }
    public class Object { }
    public class MonoBehaviour : Object { }
    public class ScriptableObject : Object { }
    public class RuntimeInitializeOnLoadMethodAttribute : System.Attribute { }
}
namespace UnityEngine.Scripting
{
    public class PreserveAttribute : System.Attribute { }
    public class RequiredByNativeCodeAttribute : System.Attribute { }
    public class UsedByNativeCodeAttribute : System.Attribute { }
}";

        /// <summary>
        /// The first link in the preserve test expects none of these names left in User.exe, and
        /// the --keep-link-time-attributes link expects every one of them.
        /// </summary>
        static readonly string[] LinkTimeAttributes =
        {
            "PreserveAttribute", "MyPreserve", "RequiredByNativeCodeAttribute", "UsedByNativeCodeAttribute",
            "RuntimeInitializeOnLoadMethodAttribute", "PreserveBodyAttribute"
        };

        [Theory]
        [InlineData("UltraConservative")]
        [InlineData("LessConservative")]
        [InlineData("RootMonoBehaviours")]
        public void UnityRootsKeepMonoBehavioursAsTheStrategySays(string strategy)
        {
            var engine = Compile("UnityEngine.dll", UnityEngineSource);
            var lib = Compile("Lib.dll", @"
public class LibBehaviour : UnityEngine.MonoBehaviour { }
public static class LibUtil { public static void Use() { } }", engine);
            // A string field leads through String/TrimType to Enum, whose fields are strings again.
            var user = Compile("User.exe", @"
public class Settings { public int Volume; }
public class Player : UnityEngine.MonoBehaviour
{
    public Settings settings; public string title;
    void Start() { System.Console.WriteLine(); } void Update() { }
}
public class Data : UnityEngine.ScriptableObject { public int Value; }
public class Plain { public void Foo() { } }
public static class Program { public static void Main() { LibUtil.Use(); } }", engine, lib);

            // User.exe is passed with --include-unity-root-assembly rather than -a; Lib is reached
            // from it only through LibUtil.Use and LibBehaviour.
            Assert.Equal(0, Link("--include-unity-root-assembly", user, "--unity-root-strategy", strategy, "-d", Dir, "-d", MonoLib, "-o", OutDir));

            using (var output = ReadOutput("User.exe"))
            {
                // Player keeps its constructor, its serialized fields and Start under every
                // strategy, and Settings.Volume stays through the settings field.
                Assert.True(Has(output, "Player", ".ctor") && Has(output, "Player", "settings") && Has(output, "Player", "title") && Has(output, "Player", "Start"));
                Assert.True(Has(output, "Settings", "Volume"));
                // Only UltraConservative keeps Update; the other two strategies drop it.
                Assert.Equal(strategy == "UltraConservative", Has(output, "Player", "Update"));
                Assert.True(Has(output, "Data", ".ctor") && Has(output, "Data", "Value"));
                Assert.True(Has(output, "Program", "Main"));
                // Plain is neither a Unity object nor used, so every strategy removes it.
                Assert.Null(Type(output, "Plain"));
            }
            using (var output = ReadOutput("UnityEngine.dll"))
                Assert.NotNull(Type(output, "UnityEngine.MonoBehaviour"));
            using (var output = ReadOutput("Lib.dll"))
                Assert.Equal(strategy != "RootMonoBehaviours", Type(output, "LibBehaviour") != null);
        }

        [Fact]
        public void AMonoBehaviourWhoseBaseTypeIsGoneStopsTheLink()
        {
            var engine = Compile("UnityEngine.dll", UnityEngineSource);
            var lib = Compile("Lib.dll", "public class Base : UnityEngine.MonoBehaviour { } public class Other { }", engine);
            var user = Compile("User.exe", "public class Broken : Base { } public static class Program { public static void Main() { } }", engine, lib);
            // Lib.dll is overwritten without Base after User.exe was built against it, so Broken's
            // base type cannot be resolved at link time.
            Compile("Lib.dll", "public class Other { }");

            var (exitCode, output) = LinkCapturing("--include-unity-root-assembly", user, "-d", Dir, "-d", MonoLib, "-o", OutDir);

            Assert.Equal(1, exitCode);
            Assert.Contains("Failed to resolve base type Base for type Broken in assembly User", output);
        }

        // args, the unused AudioModule kept, [RequiredByNativeCode] field kept, overload of a [RequiredByNativeCode] method kept,
        // [RequiredByNativeCode] methods kept, the UnityEngine facade kept
        [Theory]
        [InlineData("", true, true, false, true, true)]
        [InlineData("--disable-required-by-native-for-fields-and-properties", true, false, false, true, true)]
        [InlineData("--enable-engine-module-stripping --keep-overloads-of-required-by-native", false, true, true, true, true)]
        [InlineData("--enable-engine-module-stripping --disable-required-by-native-for-fields-and-properties", false, false, false, true, true)]
        [InlineData("--disable-engine-module-support --disable-keep-facades", false, false, false, false, false)]
        [InlineData("--disable-engine-module-support --disable-keep-facades --include-unity-engine", false, false, false, false, true)]
        public void EngineModulesAreKeptOrStrippedAsTheOptionsSay(string args, bool audioKept, bool fieldKept, bool overloadKept, bool requiredKept, bool facadeKept)
        {
            var core = Compile("UnityEngine.CoreModule.dll", UnityEngineSource + @"
namespace UnityEngine
{
    public class Camera
    {
        [Scripting.RequiredByNativeCode] static void FireOnPreCull(Camera c) { }
        static void FireOnPreCull(Camera c, int i) { }
        [Scripting.RequiredByNativeCode] int nativeField;
        [Scripting.RequiredByNativeCode] int NativeProp { get { return nativeField; } }
        public void NotNative() { }
    }
}");
            var audio = Compile("UnityEngine.AudioModule.dll", @"[assembly: UnityEngine.UnityEngineModuleAssembly]
namespace UnityEngine { public class AudioSource { [Scripting.RequiredByNativeCode] void OnAudio() { } } }", core);
            var physics = Compile("UnityEngine.PhysicsModule.dll", @"[assembly: UnityEngine.UnityEngineModuleAssembly]
namespace UnityEngine { public class Rigidbody { public void AddForce() { } [Scripting.RequiredByNativeCode] void OnCollide() { } public void Unused() { } } }", core);
            Compile("UnityEngine.dll", @"using System.Runtime.CompilerServices;
[assembly: TypeForwardedTo(typeof(UnityEngine.MonoBehaviour))]
[assembly: TypeForwardedTo(typeof(UnityEngine.AudioSource))]
[assembly: TypeForwardedTo(typeof(UnityEngine.Rigidbody))]", core, audio, physics);
            var user = Compile("User.exe", @"
public class Player : UnityEngine.MonoBehaviour { }
public static class Program { public static void Main() { new UnityEngine.Rigidbody().AddForce(); } }", core, physics);

            // The theory's extra options follow the fixed arguments; User.exe references
            // CoreModule and PhysicsModule but never AudioModule or the UnityEngine facade.
            Assert.Equal(0, Link(new[] { "-a", user, "-d", Dir, "-d", MonoLib, "-o", OutDir }.Concat(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray()));

            // AudioModule is written though nothing uses it, unless
            // --enable-engine-module-stripping or --disable-engine-module-support is given.
            Assert.Equal(audioKept, File.Exists(Path.Combine(OutDir, "UnityEngine.AudioModule.dll")));
            // The facade survives unless --disable-keep-facades is given, and
            // --include-unity-engine brings it back even then.
            Assert.Equal(facadeKept, File.Exists(Path.Combine(OutDir, "UnityEngine.dll")));
            using (var output = ReadOutput("UnityEngine.CoreModule.dll"))
            {
                // The [RequiredByNativeCode] field and property stay unless fields and properties
                // are excluded or engine module support is disabled.
                Assert.Equal(fieldKept, Has(output, "UnityEngine.Camera", "nativeField"));
                Assert.Equal(fieldKept, Has(output, "UnityEngine.Camera", "NativeProp"));
                // Counts FireOnPreCull overloads: both stay only with
                // --keep-overloads-of-required-by-native; a removed Camera gives null, which
                // compares as false.
                Assert.Equal(overloadKept, Type(output, "UnityEngine.Camera")?.Methods.Count(m => m.Name == "FireOnPreCull") == 2);
                // The attributed methods in CoreModule and PhysicsModule stay in every row except
                // those that disable engine module support.
                Assert.Equal(requiredKept, Has(output, "UnityEngine.Camera", "FireOnPreCull"));
                Assert.False(Has(output, "UnityEngine.Camera", "NotNative"));
                // CoreModule keeps its UnityEngineModuleAssembly marker in every row.
                Assert.Contains(output.CustomAttributes, a => a.AttributeType.Name == "UnityEngineModuleAssembly");
            }
            using (var output = ReadOutput("UnityEngine.PhysicsModule.dll"))
            {
                Assert.Equal(requiredKept, Has(output, "UnityEngine.Rigidbody", "OnCollide"));
                Assert.False(Has(output, "UnityEngine.Rigidbody", "Unused"));
            }
        }

        [Fact]
        public void PreserveAttributesKeepWhatTheyMarkAndLinkTimeAttributesAreRemoved()
        {
            var engine = Compile("UnityEngine.dll", UnityEngineSource);
            // [Preserve] on Lib's assembly is expected to keep LibA and N.LibB, which Main does
            // not fully use; Copied gets the copy action below, so its attributes are left alone.
            var lib = Compile("Lib.dll", "[assembly: UnityEngine.Scripting.Preserve] public class LibA { } namespace N { public class LibB { } }", engine);
            var copied = Compile("Copied.dll", "[UnityEngine.Scripting.Preserve] public class CopiedType { }", engine);
            var user = Compile("User.exe", @"
using UnityEngine.Scripting;
public class PreserveBodyAttribute : System.Attribute { }
namespace AOT { public class MonoPInvokeCallbackAttribute : System.Attribute { public MonoPInvokeCallbackAttribute(System.Type t) { } } }
public class MyPreserve : PreserveAttribute { }
[Preserve] public class KeptType { public void NotKept() { } }
public class Members
{
    [Preserve] public int keptField;
    public int droppedField;
    [Preserve] public int KeptProp { get; set; }
    [Preserve, UnityEngine.RuntimeInitializeOnLoadMethod, RequiredByNativeCode, UsedByNativeCode] public static void KeptMethod() { }
    [MyPreserve] public static void KeptByDerived() { }
    public static void Dropped() { }
    [AOT.MonoPInvokeCallback(typeof(Members))] public static void Callback() { System.Console.WriteLine(); }
    [System.Obsolete] public static void Other() { System.Console.WriteLine(); }
}
public static class Program
{
    static void Empty() { }
    [PreserveBody] static void Preserved() { Empty(); }
    public static void Main() { new LibA(); new CopiedType(); Preserved(); Members.Callback(); Members.Other(); }
}", engine, lib, copied);

            // The link runs with --used-attrs-only and the EmptyNonReturningMethodRemoval feature
            // on, and Copied keeps the copy action.
            Assert.Equal(0, Link("-a", user, "-d", Dir, "-d", MonoLib, "-o", OutDir, "--used-attrs-only", "--enable-feature", "EmptyNonReturningMethodRemoval", "-p", "copy,Copied"));

            using (var output = ReadOutput("User.exe"))
            {
                // [Preserve] on a type keeps the type and its constructor but not its other
                // methods.
                Assert.True(Has(output, "KeptType", ".ctor"));
                Assert.False(Has(output, "KeptType", "NotKept"));
                // Each marked member stays: MyPreserve derives from PreserveAttribute and counts
                // too, and the [Preserve] auto property keeps both accessors.
                foreach (var member in new[] { "keptField", "KeptProp", "get_KeptProp", "set_KeptProp", "KeptMethod", "KeptByDerived" })
                    Assert.True(Has(output, "Members", member), member);
                Assert.False(Has(output, "Members", "droppedField") || Has(output, "Members", "Dropped"));
                // Preserved only calls the empty Empty(); [PreserveBody] keeps that call in its
                // body even with EmptyNonReturningMethodRemoval on.
                Assert.Contains(Method(output, "Program", "Preserved").Body.Instructions, i => (i.Operand as MethodReference)?.Name == "Empty");
                Assert.Empty(AttributeNames(output).Intersect(LinkTimeAttributes));
                // MonoPInvokeCallback survives on Callback, while Obsolete is dropped from Other
                // under --used-attrs-only.
                Assert.Single(Method(output, "Members", "Callback").CustomAttributes);
                Assert.Empty(Method(output, "Members", "Other").CustomAttributes);
            }
            using (var output = ReadOutput("Lib.dll"))
                Assert.True(Has(output, "LibA", ".ctor") && Has(output, "N.LibB", ".ctor"));
            using (var output = ReadOutput("UnityEngine.dll"))
                Assert.Contains("UnityEngineModuleAssembly", AttributeNames(output));
            using (var output = ReadOutput("Copied.dll"))
                Assert.Contains("PreserveAttribute", AttributeNames(output));

            // A second link into the same OutDir with --keep-link-time-attributes keeps all of
            // them in User.exe, yet the assembly-level Preserve on Lib.dll is still gone.
            Assert.Equal(0, Link("-a", user, "-d", Dir, "-d", MonoLib, "-o", OutDir, "--keep-link-time-attributes"));
            using (var output = ReadOutput("User.exe"))
                Assert.Empty(LinkTimeAttributes.Except(AttributeNames(output)));
            using (var output = ReadOutput("Lib.dll"))
                Assert.DoesNotContain("PreserveAttribute", AttributeNames(output));
        }

        [Fact]
        public void LinkXmlStubsReplaceTheBodiesOfMethodsThatAreNotPreserved()
        {
            var app = Compile("App.exe", @"
public class Svc
{
    public int Used() { return 42; }
    public int Unused() { return System.Environment.TickCount; }
    public void Forced() { System.Console.WriteLine(""forced body""); }
}
public class KeptAll { public void M() { System.Console.WriteLine(""kept body""); } public class Inner { public void N() { System.Console.WriteLine(""inner body""); } } }
public class KeptMethods { public void M() { } }
public static class Program
{
    public static void Main()
    {
        var s = new Svc();
        System.Console.WriteLine(s.Used());
        new KeptAll().M();
        new KeptAll.Inner().N();
        try { s.Forced(); } catch (System.Exception e) { System.Console.WriteLine(e.Message); }
    }
}");
            // IfNotUsed stubs a body only when nothing else keeps the method; Force stubs it
            // unless preserve="all" or "methods" covers the type or its enclosing type. So
            // KeptAll.M, KeptAll/Inner.N and KeptMethods.M keep their bodies.
            var xml = Write("link.xml", @"<linker><assembly fullname=""App"">
  <type fullname=""Svc""><method name=""Used"" stub=""IfNotUsed""/><method name=""Unused"" stub=""IfNotUsed""/><method name=""Forced"" stub=""Force""/></type>
  <type fullname=""KeptAll"" preserve=""all""><method name=""M"" stub=""Force""/></type>
  <type fullname=""KeptAll/Inner""><method name=""N"" stub=""Force""/></type>
  <type fullname=""KeptMethods"" preserve=""methods""><method signature=""System.Void M()"" stub=""Force""/></type>
</assembly></linker>");

            Assert.Equal(0, Link("-a", app, "-x", xml, "-d", MonoLib, "-o", OutDir));

            const string message = "Error: called method that was explicitly stubbed by a link xml file";
            using (var output = ReadOutput("App.exe"))
            {
                // A stubbed body starts by loading the message string, so the first instruction's
                // operand is that text.
                Assert.Equal(message, Method(output, "Svc", "Unused").Body.Instructions[0].Operand);
                Assert.Equal(message, Method(output, "Svc", "Forced").Body.Instructions[0].Operand);
                // Used is called from Main, so IfNotUsed leaves its body, which starts by loading
                // 42.
                Assert.Equal(OpCodes.Ldc_I4_S, Method(output, "Svc", "Used").Body.Instructions[0].OpCode);
                Assert.Equal(OpCodes.Ret, Method(output, "KeptMethods", "M").Body.Instructions[0].OpCode);
            }
            // Forced throws with the stub message at run time; Main catches it and prints it as
            // the last line.
            Assert.Equal($"42\nkept body\ninner body\n{message}", RunUnderMono(Path.Combine(OutDir, "App.exe")).Trim());
        }

        [Fact]
        public void SkipUnresolvedStubsWhatTheReferencedAssemblyNoLongerHas()
        {
            // Lib.dll is first built with Api.Gone, GoneType, IThing.Old and Shape.Draw so App.exe
            // can reference them, then overwritten below by a version lacking them.
            Compile("Lib.dll", @"
public class Api { public static void Present() { } public static int Gone(int x) { return x; } }
public class GoneType { public void Hello() { } }
public interface IThing { void Kept(); void Old(); }
public abstract class Shape { public abstract void Draw(); }");
            var app = Compile("App.exe", @"
public class Thing : IThing { public void Kept() { } public void Old() { System.Console.WriteLine(""old""); } }
public class Circle : Shape { public override void Draw() { System.Console.WriteLine(""draw""); } }
public static class Program
{
    public static void Main()
    {
        Api.Present();
        IThing t = new Thing(); t.Kept(); t.Old();
        Shape s = new Circle(); s.Draw();
        try { Api.Gone(1); } catch (System.Exception e) { System.Console.WriteLine(e.Message); }
        try { new GoneType().Hello(); } catch (System.Exception e) { System.Console.WriteLine(e.Message); }
    }
}", Path.Combine(Dir, "Lib.dll"));
            Compile("Lib.dll", "public class Api { public static void Present() { } } public interface IThing { void Kept(); } public abstract class Shape { }");

            // --skip-unresolved lets the link finish despite the references that no longer
            // resolve.
            Assert.Equal(0, Link("-a", app, "--skip-unresolved", "-d", Dir, "-d", MonoLib, "-o", OutDir));

            using (var output = ReadOutput("App.exe"))
                Assert.True(Has(output, "Thing", "Old") && Has(output, "Circle", "Draw"));
            // Each call to a member missing from Lib becomes a stub that throws with "called
            // non-existent method" and the member's signature, caught and printed by Main.
            Assert.Equal(
                "old\ndraw\nError: called non-existent method System.Int32 Api::Gone(System.Int32)\nError: called non-existent method System.Void GoneType::.ctor()",
                RunUnderMono(Path.Combine(OutDir, "App.exe")).Trim());
        }

        [Fact]
        public void ClassLibraryRulesKeepWhatMonosLibrariesLoadByName()
        {
            // CryptoConfig.CreateFromName and WebRequest.Create get their names only at run time
            // from args, so any type kept behind them comes from rules for those libraries, not
            // from calls in App.
            var app = Compile("App.exe", @"
public static class Program
{
    static long Widen(int x) { return (ushort)x; }
    public static void Main(string[] args)
    {
        System.Console.WriteLine(System.Security.Cryptography.CryptoConfig.CreateFromName(args[0]));
        System.Console.WriteLine(System.Net.WebRequest.Create(args[1]));
        System.Console.WriteLine(Widen(args.Length));
    }
}");

            // "-c link" links mscorlib and System.dll as well; --dump-dependencies writes the
            // gzipped edge file that Dependencies reads.
            Assert.Equal(0, Link("-a", app, "-c", "link", "-d", MonoLib, "-o", OutDir, "-l", "none", "--dump-dependencies"));

            using (var output = ReadOutput("mscorlib.dll"))
                Assert.True(Has(output, "System.Security.Cryptography.RIPEMD160Managed", ".ctor"));
            using (var output = ReadOutput("System.dll"))
                Assert.True(Has(output, "System.Net.HttpRequestCreator", "Create") && Has(output, "System.Net.FileWebRequestCreator", "Create"));
            var edges = Dependencies();
            Assert.Contains(Edge("System.Object System.Security.Cryptography.CryptoConfig::CreateFromName(System.String)", "System.Void System.Security.Cryptography.RIPEMD160Managed::.ctor()"), edges);
            Assert.Contains(Edge("System.Net.WebRequest", "System.Net.HttpRequestCreator"), edges);
            // The (ushort) cast in Widen gives an edge from that method to System.UInt16.
            Assert.Contains(Edge("System.Int64 Program::Widen(System.Int32)", "System.UInt16"), edges);
        }

        [Fact]
        public void ComImportInterfacesKeepImplementedMethodsAndGetStrippedSlotsForTheRest()
        {
            var app = Compile("App.exe", @"
using System.Runtime.InteropServices;
[ComImport, Guid(""11111111-1111-1111-1111-111111111111""), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IImplemented { void A(); void B(); }
[ComImport, Guid(""22222222-2222-2222-2222-222222222222""), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUsed { void Called(); int NotCalled(int x, string s); void AlsoNotCalled(); }
public class Impl : IImplemented { public void A() { } public void B() { } }
public static class Program
{
    static void Use(object o) { ((IUsed)o).Called(); }
    public static void Main(string[] args) { new Impl(); if (args.Length > 5) Use(null); }
}");

            Assert.Equal(0, Link("-a", app, "-d", MonoLib, "-o", OutDir));

            using (var output = ReadOutput("App.exe"))
            {
                // IImplemented keeps A and B because Impl implements them.
                Assert.True(Has(output, "IImplemented", "A") && Has(output, "IImplemented", "B"));
                // IUsed keeps Called, while each uncalled member stays in its place renamed
                // $__Stripped<index>_<name>, so the count and order of slots match the source
                // interface.
                Assert.Equal(new[] { "Called", "$__Stripped0_NotCalled", "$__Stripped1_AlsoNotCalled" }, Type(output, "IUsed").Methods.Select(m => m.Name));
                var stripped = Method(output, "IUsed", "$__Stripped0_NotCalled");
                // A stripped slot becomes an abstract void method with no parameters.
                Assert.True(stripped.IsAbstract && !stripped.HasParameters && stripped.ReturnType.MetadataType == MetadataType.Void);
            }
        }

        [Fact]
        public void WindowsRuntimeKeepsProjectedPairsAndStubsTheParametersOfOverridableInterfaces()
        {
            var app = WriteWindowsRuntimeApp("public static void Main(string[] args) { Use(new System.Uri(\"http://x\")); }");

            Assert.Equal(0, Link("-a", app, "--skip-unresolved", "-d", Dir, "-d", MonoLib, "-d", MonoLib + "/Facades", "-o", OutDir));

            using (var output = ReadOutput("Windows.winmd"))
            {
                // Windows.winmd is written back still marked as Windows Runtime, with its
                // WindowsRuntime runtime version.
                Assert.True(output.Name.IsWindowsRuntime && output.MainModule.RuntimeVersion.StartsWith("WindowsRuntime"));
                Assert.NotNull(Type(output, "Windows.Foundation.Uri"));
                Assert.NotNull(Type(output, "Windows.Test.Widget"));
                Assert.Null(Type(output, "Windows.Test.Unused"));
                // OnUsed, called through Program.Use, keeps its name; OnDraw is never called and
                // stays in first place as a stripped slot.
                Assert.Equal(new[] { "$__Stripped0_OnDraw", "OnUsed" }, Type(output, "Windows.Test.IWidgetOverrides").Methods.Select(m => m.Name));
                var stripped = Method(output, "Windows.Test.IWidgetOverrides", "$__Stripped0_OnDraw");
                // Unlike the COM case, the slot on this [Overridable] interface keeps its shape:
                // string parameter and return become System.Object, and Int32 stays.
                Assert.Equal(new[] { "System.Object", "System.Int32" }, stripped.Parameters.Select(p => p.ParameterType.FullName));
                Assert.Equal("System.Object", stripped.ReturnType.FullName);
            }
        }

        [Fact]
        public void AggressiveModeAddsTheDefaultDescriptorsOnlyWhenWindowsRuntimeIsInUse()
        {
            // The same app with Use(args), so no Uri is created; Plain.exe has no Windows Runtime
            // reference.
            var app = WriteWindowsRuntimeApp("public static void Main(string[] args) { Use(args); }");
            var plain = Compile("Plain.exe", "public static class Program { public static void Main() { } }");

            // Both inputs link into the same OutDir one after another, and each Dependencies call
            // reads the dump of the link just done.
            foreach (var input in new[] { app, plain })
            {
                Assert.Equal(0, Link("-a", input, "--aggressive", "--skip-unresolved", "-d", Dir, "-d", MonoLib, "-d", MonoLib + "/Facades", "-o", OutDir, "--dump-dependencies"));

                var edges = Dependencies();
                // The Windows and mscorlib default descriptors show up as edge sources only for
                // the Windows Runtime app; EndsWith matches the descriptor file and the type it
                // keeps without depending on the text before them.
                Assert.Equal(input == app, edges.Any(e => e.EndsWith("Default/Windows.xml)\" e=\"Windows.Foundation.IClosable\" />")));
                Assert.Equal(input == app, edges.Any(e => e.EndsWith("Default/45/mscorlib.xml)\" e=\"System.Runtime.CompilerServices.AsyncTaskMethodBuilder\" />")));
            }
        }

        // App.exe with Program.Use(object) calling IWidgetOverrides.OnUsed on a Widget, beside a Windows.winmd with
        // IClosable, Uri, a Widget whose IWidgetOverrides is [Overridable], and an unused class.
        string WriteWindowsRuntimeApp(string main)
        {
            const TypeAttributes windowsRuntime = (TypeAttributes)0x4000;
            // Interfaces here are Import plus windowsRuntime, runtime classes are sealed, and
            // every interface member has the slot shape: public, abstract, virtual and NewSlot.
            const TypeAttributes import = TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract | TypeAttributes.Import | windowsRuntime;
            const TypeAttributes runtimeClass = TypeAttributes.Public | TypeAttributes.Sealed | windowsRuntime;
            const MethodAttributes slot = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Abstract | MethodAttributes.NewSlot | MethodAttributes.HideBySig;

            // The WindowsRuntime runtime version and the IsWindowsRuntime name flag mark the
            // module as Windows Runtime, which the assertions on Windows.winmd read back.
            var module = ModuleDefinition.CreateModule("Windows", ModuleKind.Dll);
            module.RuntimeVersion = "WindowsRuntime 1.4";
            module.Assembly.Name.IsWindowsRuntime = true;
            // App.exe's reference below is given this same version, so the two match.
            module.Assembly.Name.Version = new Version(255, 255, 255, 255);
            var types = module.TypeSystem;

            var closable = new TypeDefinition("Windows.Foundation", "IClosable", import);
            closable.Methods.Add(new MethodDefinition("Close", slot, types.Void));
            // OverridableAttribute derives from System.Attribute imported into the module, and its
            // constructor is runtime-implemented with no IL body.
            var overridable = new TypeDefinition("Windows.Foundation.Metadata", "OverridableAttribute", runtimeClass, module.ImportReference(typeof(Attribute)));
            var overridableCtor = new MethodDefinition(".ctor", MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, types.Void) { ImplAttributes = MethodImplAttributes.Runtime };
            overridable.Methods.Add(overridableCtor);
            var overrides = new TypeDefinition("Windows.Test", "IWidgetOverrides", import);
            // OnDraw takes a string and an int and returns a string, the shape the stripped slot
            // is checked against.
            var onDraw = new MethodDefinition("OnDraw", slot, types.String);
            onDraw.Parameters.Add(new ParameterDefinition("label", ParameterAttributes.None, types.String));
            onDraw.Parameters.Add(new ParameterDefinition("count", ParameterAttributes.None, types.Int32));
            overrides.Methods.Add(onDraw);
            overrides.Methods.Add(new MethodDefinition("OnUsed", slot, types.Void));
            var widget = new TypeDefinition("Windows.Test", "Widget", runtimeClass, types.Object);
            // The [Overridable] attribute sits on Widget's interface implementation, not on the
            // interface type.
            var implementation = new InterfaceImplementation(overrides);
            implementation.CustomAttributes.Add(new CustomAttribute(overridableCtor));
            widget.Interfaces.Add(implementation);
            foreach (var type in new[] { closable, overridable, overrides, widget, new TypeDefinition("Windows.Foundation", "Uri", runtimeClass, types.Object), new TypeDefinition("Windows.Test", "Unused", runtimeClass, types.Object) })
                module.Types.Add(type);
            module.Write(Path.Combine(Dir, "Windows.winmd"));

            // Compiled against a plain Windows.dll with the same names, then pointed at the Windows Runtime metadata.
            Directory.CreateDirectory(Path.Combine(Dir, "stub"));
            var stub = Compile("stub/Windows.dll", "namespace Windows.Test { public interface IWidgetOverrides { void OnUsed(); } public sealed class Widget { } }");
            var app = Compile("App.exe", @"public static class Program
{
    static void Use(object o) { if (o is Windows.Test.Widget) ((Windows.Test.IWidgetOverrides)o).OnUsed(); }
    " + main + @"
}", stub);
            // InMemory reading lets assembly.Write overwrite the same App.exe path inside the
            // using block.
            using (var assembly = AssemblyDefinition.ReadAssembly(app, new ReaderParameters { InMemory = true }))
            {
                // Single throws unless exactly one reference is named Windows; marking it
                // IsWindowsRuntime with the winmd's version makes it match the assembly written
                // above.
                var reference = assembly.MainModule.AssemblyReferences.Single(r => r.Name == "Windows");
                reference.IsWindowsRuntime = true;
                reference.Version = new Version(255, 255, 255, 255);
                assembly.Write(app);
            }

            return app;
        }

        /// <summary>
        /// Reads linker-dependencies.xml.gz from the last --dump-dependencies link; each line is
        /// trimmed so Edge strings match regardless of indentation, and duplicate lines collapse in
        /// the set.
        /// </summary>
        HashSet<string> Dependencies()
        {
            using (var reader = new StreamReader(new GZipStream(File.OpenRead(Path.Combine(OutDir, "linker-dependencies.xml.gz")), CompressionMode.Decompress)))
                return new HashSet<string>(reader.ReadToEnd().Split('\n').Select(line => line.Trim()));
        }

        /// <summary>
        /// Gives the edge element as it appears on one trimmed dump line; Edge("A", "B") is
        /// &lt;edge b="A" e="B" /&gt;.
        /// </summary>
        static string Edge(string from, string to) => $"<edge b=\"{from}\" e=\"{to}\" />";

        /// <summary>
        /// True when the type exists and has a method, field or property with that exact simple
        /// name; a removed type gives false rather than an exception, and overloads are not told
        /// apart.
        /// </summary>
        static bool Has(AssemblyDefinition assembly, string typeName, string member)
        {
            var type = Type(assembly, typeName);
            return type != null && (type.Methods.Any(m => m.Name == member) || type.Fields.Any(f => f.Name == member) || type.Properties.Any(p => p.Name == member));
        }

        /// <summary>
        /// Gathers distinct attribute type names from the assembly and from every type, nested ones
        /// included through GetTypes, plus their methods, fields and properties; module and
        /// parameter attributes are not looked at.
        /// </summary>
        static IEnumerable<string> AttributeNames(AssemblyDefinition assembly)
        {
            var providers = new List<ICustomAttributeProvider> { assembly };
            foreach (var type in assembly.MainModule.GetTypes())
                providers.AddRange(new ICustomAttributeProvider[] { type }.Concat(type.Methods).Concat(type.Fields).Concat(type.Properties));
            return providers.SelectMany(p => p.CustomAttributes).Select(a => a.AttributeType.Name).Distinct();
        }
    }
}
