/*
 * Extends the linker's context with Unity state: reader parameters wired to one shared
 * UnityAssemblyResolver with a Windows Runtime aware metadata resolver, sets that collect
 * unresolved types and methods, option flags, and snapshot and diagnostics output paths. Both
 * constructors end in the second, which hands the context's reader parameters back to the resolver
 * so its own reads match those done by Load. Load reads an assembly from a path, caches it in the
 * resolver, and reads symbols and sets its action only when SeenFirstTime reports it new. The
 * assembly list comes from the annotation store, which the factory passed to the base constructor
 * creates as a UnityAnnotationStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro
{
    public class UnityLinkContext : LinkContext, IAssemblyLoader
    {
        internal const string DefaultSnapshotDirectoryUnderTemp = "AlreTro//Snapshots";
        public const string DiagnosticsDirectoryName = "AlreTro_Diagnostics";

        private readonly UnityAssemblyResolver _unityResolver;
        private WindowsRuntimeProjections _windowsRuntimeProjections;

        private HashSet<TypeReference> _unresolvedTypes;
        private HashSet<MethodReference> _unresolvedMethods;
        private readonly AssemblyDependenciesComponent _assemblyDependencies;

        /// <summary>
        /// Creates a fresh resolver and passes it on, so resolver, reader parameters and metadata
        /// resolver all share one instance.
        /// </summary>
        public UnityLinkContext(Pipeline pipeline, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer)
            :this(pipeline, new UnityAssemblyResolver(), typeComparer, methodComparer)
        {
        }

        public UnityLinkContext(Pipeline pipeline, UnityAssemblyResolver resolver, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer)
            : base(pipeline, resolver, new ReaderParameters()
            {
                AssemblyResolver = resolver,
                MetadataResolver = new WindowsRuntimeAwareMetadataResolver(resolver),
                ApplyWindowsRuntimeProjections = true,
            }, new UnityUnintializedContextFactory())
        {
            // The same resolver instance is kept here for caching in Load and for the lazily built
            // projections.
            _unityResolver = resolver;
            _assemblyDependencies = new AssemblyDependenciesComponent();
            // The sets use the caller's comparers, so two references that the comparer judges
            // equal are stored once.
            _unresolvedTypes = new HashSet<TypeReference>(typeComparer);
            _unresolvedMethods = new HashSet<MethodReference>(methodComparer);

            // Without this, assemblies the resolver loads by itself could be read with settings
            // that differ from Load's.
            resolver.ReaderParameters = ReaderParameters;
            Features = new Features();
            ModificationTracker = new Modification.Stats.ModificationTracker(this);
        }

        public WindowsRuntimeProjections WindowsRuntimeProjections
        {
            get
            {
                // Built on first use and reused after that.
                if (_windowsRuntimeProjections == null)
                    _windowsRuntimeProjections = new WindowsRuntimeProjections(_unityResolver);

                return _windowsRuntimeProjections;
            }
        }

        /// <summary>
        /// The cast succeeds because UnityUnintializedContextFactory creates a
        /// UnityAnnotationStore; any other store type would throw InvalidCastException here.
        /// </summary>
        public new UnityAnnotationStore Annotations { get { return (UnityAnnotationStore)base.Annotations; } }
        public new UnityTracer Tracer => (UnityTracer)base.Tracer;
        public NPath[] DescriptorDirectories { get; set; }
        public Features Features { get; private set; }
        public Modification.Stats.ModificationTracker ModificationTracker { get; private set; }

        /// <summary>
        /// Returns the live set rather than a copy, so an enumeration running during
        /// AddUnresolvedType sees the change.
        /// </summary>
        public IEnumerable<TypeReference> UnresolvedTypes
        {
            get
            {
                return _unresolvedTypes;
            }
        }

        public IEnumerable<MethodReference> UnresolvedMethods
        {
            get
            {
                return _unresolvedMethods;
            }
        }

        public AssemblyDependenciesComponent AssemblyDependencies
        {
            get
            {
                return _assemblyDependencies;
            }
        }

        /// <summary>
        /// Stays null until SetupSnapshotOutput runs.
        /// </summary>
        public NPath SnapshotOutputDirectory { get; private set; }

        public NPath DiagnosticsOutputDirectory
        {
            // Recomputed on each read and never created on disk; an output directory of "out"
            // gives "out/AlreTro_Diagnostics".
            get { return OutputDirectory.ToNPath().Combine(DiagnosticsDirectoryName); }
        }

        public DotnetRuntime DotnetRuntime { get; set; }
        public RuntimeProfile DotnetProfile { get; set; }
        public Architecture Architecture { get; set; }
        public RuntimePlatform Platform { get; set; }
        public bool EnableEngineModuleStripping { get; set; }
        public bool DisableEngineModuleSupport { get; set; }
        public bool KeepOverloadsOfRequiredByNative { get; set; }
        public bool DisableRequiredByNativeForFieldsAndProperties { get; set; }
        public bool IncludeUnityEngine { get; set; }
        public bool NoSweepMode { get; set; }
        public bool KeepLinkTimeAttributes { get; set; }
        public UnityRootResolutionStrategy UnityRootStrategy { get; set; }

        public void AddUnresolvedType(TypeReference type)
        {
            _unresolvedTypes.Add(type);
        }

        public void AddUnresolvedMethod(MethodReference method)
        {
            _unresolvedMethods.Add(method);
        }

        public IEnumerable<NPath> GetLinkXmlFilesFromDescriptorDirectory()
        {
            // With no descriptor directories, the result is an empty sequence rather than null.
            if (DescriptorDirectories == null || DescriptorDirectories.Length == 0)
                return Enumerable.Empty<NPath>();

            // The name set is captured now, but the filter runs lazily: "Assembly-CSharp.xml"
            // passes only if an assembly named Assembly-CSharp is loaded.
            var assemblyNames = new HashSet<string>(GetAssemblies().Select(asm => asm.Name.Name));
            return DescriptorDirectories.SelectMany(d => d.Files("*.xml"))
                .Where(f => assemblyNames.Contains(f.FileNameWithoutExtension));
        }

        public override ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly)
        {
            // Each reference the dependency component records is resolved by name, and the results
            // are gathered into a new list.
            return AssemblyDependencies.GetReferencedAssembliesFor(assembly).Select(reference => Resolve(reference.Name)).ToList();
        }

        public void SetupSnapshotOutput(string userDefinedOutput)
        {
            NPath snapshotTempOutput;
            // Environment variables in the user path are expanded, so "%TEMP%\snaps" becomes a
            // path under the temp folder.
            if (!string.IsNullOrEmpty(userDefinedOutput))
                snapshotTempOutput = Environment.ExpandEnvironmentVariables(userDefinedOutput).ToNPath();
            else snapshotTempOutput = NPath.SystemTemp.Combine(DefaultSnapshotDirectoryUnderTemp);

            snapshotTempOutput.EnsureDirectoryExists();

            //generate a somewhat userfriendly random name
            string randomName = Path.GetRandomFileName().Replace(".", "");
            // The local time to the second comes first, so directories sort by time, and the
            // random suffix keeps two runs in the same second apart.
            string directoryName = string.Format("{0}-{1}",
                DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss"),
                randomName);
            SnapshotOutputDirectory = snapshotTempOutput.Combine(directoryName).EnsureDirectoryExists();
        }

        public bool HasAssembly(string name)
        {
            // Matches the simple assembly name exactly and with case.
            return Annotations.GetAssemblies().Any(n => n.Name.Name == name);
        }

        public override AssemblyDefinition[] GetAssemblies()
        {
            // Copies into a new array, so callers get a snapshot that they cannot use to change
            // the store.
            var collection = Annotations.GetAssemblies();
            var retval = new AssemblyDefinition[collection.Count];
            collection.CopyTo(retval, 0);
            return retval;
        }

        public AssemblyDefinition Load(string name)
        {
            AssemblyDefinition returnValue = AssemblyDefinition.ReadAssembly(name, ReaderParameters);
            // Cached before the first-time check, so a repeated load still refreshes the
            // resolver's cache.
            _unityResolver.CacheAssembly(returnValue);

            if (SeenFirstTime(returnValue))
            {
                SafeReadSymbols(returnValue);
                SetAction(returnValue);
            }

            return returnValue;
        }

        public void LogMessage()
        {
            // Writes an empty message through the base overload.
            LogMessage(string.Empty);
        }
    }
}
