using System;
using System.Threading;
using NiceIO;

namespace AlreTro
{
    /// <summary>
    /// Helper class to Pause the application until a file is deleted
    /// </summary>
    /// <remarks>
    /// This is useful for allowing a debugger to be attached to the process and then continue execution
    /// without the need to enable calling of <see cref="System.Diagnostics.Debugger.Break"/>
    /// </remarks>
    internal static class Pauser
    {
        /// <summary>
        /// Deleting this file is what resumes a paused run.
        /// </summary>
        internal const string PauseFileName = "DeleteToResume.txt";
        const int FilePollInterval = 1000; // miliseconds
        /// <summary>
        /// If EnablePause is enable will pause app at startup
        /// </summary>
        internal static void StartupPauseIfEnabled()
        {
            if (!LinkerOptions.EnablePause)
                return;
            Pause();
        }

        /// <summary>
        /// If EnableExitPause is enable will pause app before exit
        /// </summary>
        internal static void ExitPauseIfEnabled()
        {
            if (!LinkerOptions.EnableExitPause)
                return;
            Pause();
        }

        internal static void Pause()
        {
            // With no output directory there is nowhere to put the file, so the pause is skipped.
            if (LinkerOptions.Out == null)
                return;
            var pauseFile = LinkerOptions.Out.Combine("AlreTro_Diagnostics", PauseFileName);
            // Removes any leftover file first so the wait always starts from a freshly written
            // file.
            pauseFile.DeleteIfExists();
            pauseFile.WriteAllText("AlreTro is paused.  Delete this file to resume execution.");
            Console.WriteLine($"AlreTro is paused.  To resume, delete {pauseFile}");

            // Polls once per second with no timeout. The process waits until the file is deleted.
            while (pauseFile.FileExists())
                Thread.Sleep(FilePollInterval);
        }
    }
}
