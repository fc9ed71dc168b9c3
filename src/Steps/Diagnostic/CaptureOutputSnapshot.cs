/*
 * Empties the "output" folder of the snapshot directory, then copies the top-level files and
 * directories of the link output into it. It also writes the snapshot folder's parent path into a
 * log file in the diagnostics directory, so the snapshots can be found, and prints that location.
 */
using Mono.Cecil;
using NiceIO;

namespace AlreTro.Steps.Diagnostic
{
    public class CaptureOutputSnapshot : BaseUnityStep
    {
        public const string DirectoryName = "output";
        public const string SnapshotInfoFileName = "SnapshotLocation.log";

        protected override void Process()
        {
            var outputPath = Context.OutputDirectory.ToNPath();
            var captureOutput = Context.SnapshotOutputDirectory.Combine(DirectoryName).DeleteContents();

            Context.DiagnosticsOutputDirectory.Combine(SnapshotInfoFileName).WriteAllText(captureOutput.Parent);

            outputPath.Files().Copy(captureOutput);
            outputPath.Directories().Copy(captureOutput);

            Context.LogMessage();
            Context.LogMessage($"Snapshots captured to : {Context.SnapshotOutputDirectory}");
            Context.LogMessage();
        }
    }
}
