/*
 * Finds the linker descriptor directories by walking up from the file of the assembly that holds
 * LinkerOptions, then picks the default or aggressive tree. Callers get an ordered search list:
 * the most specific subdirectories that exist come first, and the base directory comes last.
 */
using System;
using System.Collections.Generic;
using NiceIO;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro
{
    public static class DescriptorDirectoryUtils
    {
        public const string RootDirectoryName = "LinkerDescriptors";

        public const string DefaultDirectoryName = "Default";

        public const string AggressiveDirectoryName = "Aggressive";

        public const string MonoDirectoryName = "mono";

        public const string Net20DirectoryName = "20";

        public const string Net45DirectoryName = "45";

        private static NPath LinkerExecutableDirectory
        {
            get
            {
                var uri = new Uri(typeof(LinkerOptions).Assembly.CodeBase);
                var path = uri.LocalPath;
                // CodeBase is a URI, and LocalPath drops anything after a '#'. A path containing
                // that character would be cut short, so the unescaped fragment is appended to
                // restore it.
                if (!String.IsNullOrEmpty(uri.Fragment))
                    path += Uri.UnescapeDataString(uri.Fragment);
                return path.ToNPath();
            }
        }

        /// <summary>
        /// LinkerExecutableDirectory yields the assembly file itself, so the first Parent is its
        /// folder and the second is the folder above it. For /a/b/x.dll the root is
        /// /a/LinkerDescriptors.
        /// </summary>
        public static NPath RootDirectory => LinkerExecutableDirectory.Parent.Parent.Combine(RootDirectoryName);

        internal static NPath DefaultDirectory => RootDirectory.Combine(DefaultDirectoryName);

        private static NPath AggressiveDirectory => RootDirectory.Combine(AggressiveDirectoryName);

        public static NPath BaseDirectoryFor(bool aggressive) => aggressive ? AggressiveDirectory : DefaultDirectory;

        public static IEnumerable<NPath> DirectoriesFor(RuntimeProfile profile, DotnetRuntime runtime, bool aggressive)
        {
            var directory = aggressive ? AggressiveDirectory : DefaultDirectory;

            if (runtime == DotnetRuntime.Mono && directory.Combine(MonoDirectoryName).DirectoryExists())
            {
                yield return directory.Combine(MonoDirectoryName);
            }

            if (profile.IsProfileForNewMono && directory.Combine(Net45DirectoryName).DirectoryExists())
            {
                yield return directory.Combine(Net45DirectoryName);
            }

            if (!profile.IsProfileForNewMono && directory.Combine(Net20DirectoryName).DirectoryExists())
            {
                yield return directory.Combine(Net20DirectoryName);
            }

            // The base directory is yielded even if it is missing, unlike the subdirectories
            // above. For the Mono runtime with a new-Mono profile the order is mono, 45, then the
            // base.
            yield return directory;
        }
    }
}
