/*
 * Compiles small C# programs, links them against the Mono class libraries through the linker's
 * command line, and checks two things: which types are left in the linked output, and that the
 * output still runs under Mono. Each test asserts a zero exit code from the link before it
 * inspects anything.
 */
using System.IO;
using Xunit;

namespace AlreTro.Tests
{
    public class CoreLinkingTests : LinkerTestBase
    {
        /// <summary>
        /// Main reaches Used but nothing reaches NotUsed, so the first test expects the one type to
        /// survive the link and the other to be removed.
        /// </summary>
        const string TwoClassesProgram = @"
public class Used { public string Name() { return ""used""; } }
public class NotUsed { public void Never() { } }
public static class Program { public static void Main() { System.Console.WriteLine(new Used().Name()); } }";

        [Fact]
        public void AnExeIsLinkedFromItsEntryPointAndStillRuns()
        {
            var exe = Compile("App.exe", TwoClassesProgram);

            Assert.Equal(0, Link("-a", exe, "-d", MonoLib, "-o", OutDir));

            using (var output = ReadOutput("App.exe"))
            {
                Assert.NotNull(Type(output, "Used"));
                Assert.Null(Type(output, "NotUsed"));
            }
            // The link is expected to write the app alone: no mscorlib.dll may appear in the
            // output folder.
            Assert.False(File.Exists(Path.Combine(OutDir, "mscorlib.dll")));
            // Running the linked exe and reading "used" proves the kept Name method and its caller
            // were left intact.
            Assert.Equal("used", RunUnderMono(Path.Combine(OutDir, "App.exe")).Trim());
        }

        [Fact]
        public void ATypeCreatedThroughANewConstraintKeepsItsDefaultConstructor()
        {
            // Made is never constructed by name, only through new T() in a generic method, so
            // nothing in Main names its constructor.
            var exe = Compile("App.exe", @"
public class Made { public Made() { System.Console.WriteLine(""made""); } }
public static class Program
{
    static T Create<T>() where T : new() { return new T(); }
    public static void Main() { Create<Made>(); }
}");

            Assert.Equal(0, Link("-a", exe, "-d", MonoLib, "-o", OutDir, "-l", "none"));

            // The program prints "made" only if the linker kept Made's parameterless constructor,
            // which the link reaches only through the new() constraint.
            Assert.Equal("made", RunUnderMono(Path.Combine(OutDir, "App.exe")).Trim());
        }
    }
}
