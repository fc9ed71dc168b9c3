using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace AlreTro
{
    /// <summary>
    /// Resolves an AssemblyReference to an Assembly from a set of directories
    /// </summary>
    /// <seealso cref="Mono.Linker.AssemblyResolver"/>
    public abstract class LocalDirectoryAssemblyResolver : Mono.Linker.AssemblyResolver
    {
        /// <summary>
        /// Directory list comes from GetSearchDirectories on the base resolver; this class only
        /// probes them.
        /// </summary>
        protected LocalDirectoryAssemblyResolver()
        {
        }

        /// <summary>
        /// The reader parameters used to control the loading of the Assemblies.
        /// </summary>
        internal ReaderParameters ReaderParameters { get; set; }

        /// <summary>
        /// Resolve an AssemblyNameReference name into an AssemblyDefinition.
        /// </summary>
        /// <param name="name">The name of the AssemblyName to resolve.</param>
        /// <exception cref="AssemblyResolutionException">Thrown when the AssemblyDefinition could not be found.</exception>
        public override AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            // A null ReaderParameters property falls back to fresh default parameters on each
            // call.
            return Resolve(name, ReaderParameters ?? new ReaderParameters());
        }

        /// <summary>
        /// Resolve an AssemblyNameReference name into an AssemblyDefinition.
        /// </summary>
        /// <param name="name">The AssemblyName to resolve.</param>
        /// <param name="parameters">The parameters to use when loading the AssemblyDefinition.</param>
        /// <exception cref="AssemblyResolutionException">Thrown when the AssemblyDefinition could not be found.</exception>
        public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            // A null argument gets the same fallback as the single-argument overload.
            if (parameters == null)
                parameters = ReaderParameters ?? new ReaderParameters();

            // Directories are probed first; ResolveFailure handlers run only after a miss, and if
            // both fail this throws rather than returning null.
            var asm = SearchDirectory(name, GetSearchDirectories(), parameters);
            if (asm != null)
                return asm;

            // With several handlers attached, invoking the multicast delegate returns only the
            // last handler's result.
            if (ResolveFailure != null)
            {
                asm = ResolveFailure(this, name);

                if (asm != null)
                    return asm;
            }

            throw new AssemblyResolutionException(name);
        }

        /// <summary>
        /// Search an Assembly in a set of directories.
        /// </summary>
        /// <param name="name">The name reference to find.</param>
        /// <param name="directories">The directories to probe for the Assembly.</param>
        /// <param name="parameters">The parameters to use when loading the AssemblyDefinition.</param>
        protected virtual AssemblyDefinition SearchDirectory(AssemblyNameReference name, IEnumerable<string> directories, ReaderParameters parameters)
        {
            // Windows Runtime names try .winmd before .dll, all others try .exe before .dll.
            var extensions = name.IsWindowsRuntime ? new[] { ".winmd", ".dll" } : new[] { ".exe", ".dll" };
            // Directory order wins over extension order: a .dll in an earlier directory is
            // returned before a .exe in a later one.
            foreach (var directory in directories)
            {
                foreach (var extension in extensions)
                {
                    // Only the simple name forms the file name; the version, culture and public
                    // key of the reference are not compared with the file found.
                    string file = Path.Combine(directory, name.Name + extension);
                    if (File.Exists(file))
                    {
                        // A file that is not a readable image is skipped so the search goes on
                        // with the next extension or directory; other exceptions propagate.
                        try
                        {
                            return GetAssembly(file, parameters);
                        }
                        catch (BadImageFormatException)
                        {
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Resolve an AssemblyFile name into an AssemblyDefinition.
        /// </summary>
        /// <param name="fullName">The full name of the AssemblyReference to resolve.</param>
        /// <exception cref="AssemblyResolutionException">Thrown when the AssemblyDefinition could not be found.</exception>
        public virtual AssemblyDefinition Resolve(string fullName)
        {
            // Passes fresh defaults, so the ReaderParameters property is not consulted on this
            // path.
            return Resolve(fullName, new ReaderParameters());
        }

        /// <summary>
        /// Resolve an AssemblyFile name into an AssemblyDefinition.
        /// </summary>
        /// <param name="fullName">The full name of the AssemblyReference to resolve.</param>
        /// <param name="parameters">The parameters to use when loading the AssemblyDefinition.</param>
        /// <exception cref="AssemblyResolutionException">Thrown when the AssemblyDefinition could not be found.</exception>
        public virtual AssemblyDefinition Resolve(string fullName, ReaderParameters parameters)
        {
            if (fullName == null)
                throw new ArgumentNullException("fullName");

            return Resolve(AssemblyNameReference.Parse(fullName), parameters);
        }

        /// <summary>
        /// Attempt to resolve an assembly that could not be found
        /// </summary>
        public event AssemblyResolveEventHandler ResolveFailure;


        /// <summary>
        /// Returns an AssemblyDefinition loaded from a specific file.
        /// </summary>
        /// <param name="file">The file containing the Assembly</param>
        /// <param name="parameters">The parameters to use when loading the AssemblyDefinition.</param>
        AssemblyDefinition GetAssembly(string file, ReaderParameters parameters)
        {
            // The parameters object is changed in place, so modules read from it resolve their own
            // references through this resolver; a shared ReaderParameters instance keeps this
            // resolver after the first load.
            if (parameters.AssemblyResolver == null)
                parameters.AssemblyResolver = this;

            return ModuleDefinition.ReadModule(file, parameters).Assembly;
        }
    }
}
