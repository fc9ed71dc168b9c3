/*
 * When reporting is enabled, writes two files to the diagnostics directory. One holds the command
 * line as handed to the constructor, and the other holds the arguments rebuilt from the current
 * LinkerOptions state, so the two can be compared.
 */
using Unity.Options;
using NiceIO;

namespace AlreTro.Steps.Diagnostic.Reports
{
    public class EarlyReportGenerationStep : BaseUnityStep
    {
        public const string OriginalArgumentFileName = "Arguments-Original.log";
        public const string FinalArgumentFileName = "Arguments-Final.log";

        private readonly string[] _originalCommandLineArguments;

        public EarlyReportGenerationStep(string[] originalCommandLineArguments)
        {
            _originalCommandLineArguments = originalCommandLineArguments;
        }

        protected override void Process()
        {
            if (!LinkerOptions.EnableReport)
                return;

            Context.DiagnosticsOutputDirectory.EnsureDirectoryExists();

            DumpArgumentsFile(_originalCommandLineArguments, Context.DiagnosticsOutputDirectory.Combine(OriginalArgumentFileName));
            DumpArgumentsFile(OptionsParser.RecreateArgumentsFromCurrentState(typeof(LinkerOptions)), Context.DiagnosticsOutputDirectory.Combine(FinalArgumentFileName));
        }

        /// <summary>
        /// Writes one argument per line.
        /// </summary>
        private static void DumpArgumentsFile(string[] args, NPath outputFilePath)
        {
            outputFilePath.WriteAllLines(args);
        }
    }
}
