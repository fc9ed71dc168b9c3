// Stand-in for the old Mono linker library (Mono.Linker): written from its callers in src/, with only the members they use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker
{
    public class LinkContext
    {
        readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();

        public LinkContext(Pipeline pipeline, AssemblyResolver resolver, ReaderParameters readerParameters, UnintializedContextFactory factory)
        {
            Pipeline = pipeline;
            Resolver = resolver;
            ReaderParameters = readerParameters;
            if (ReaderParameters.AssemblyResolver == null)
                ReaderParameters.AssemblyResolver = resolver;

            Actions = new Dictionary<string, AssemblyAction>(StringComparer.OrdinalIgnoreCase);
            OutputDirectory = "output";
            CoreAction = AssemblyAction.Skip;
            UserAction = AssemblyAction.Link;
            StripResources = true;

            Annotations = factory.CreateAnnotationStore(this);
            Tracer = factory.CreateTracer(this);
        }

        public Pipeline Pipeline { get; }

        public AnnotationStore Annotations { get; }

        public Tracer Tracer { get; }

        public AssemblyResolver Resolver { get; }

        public ReaderParameters ReaderParameters { get; }

        public ILogger Logger { get; set; }

        public string OutputDirectory { get; set; }

        public AssemblyAction CoreAction { get; set; }

        public AssemblyAction UserAction { get; set; }

        public IDictionary<string, AssemblyAction> Actions { get; }

        public bool LinkSymbols { get; set; }

        public bool KeepTypeForwarderOnlyAssemblies { get; set; }

        public bool KeepMembersForDebugger { get; set; }

        public bool KeepUsedAttributeTypesOnly { get; set; }

        public bool IgnoreUnresolved { get; set; }

        public bool StripResources { get; set; }

        public bool EnableReducedTracing { get; set; }

        public string[] ExcludedFeatures { get; set; }

        public bool IsFeatureExcluded(string featureName)
        {
            return ExcludedFeatures != null && Array.IndexOf(ExcludedFeatures, featureName) >= 0;
        }

        public void SetParameter(string key, string value)
        {
            _parameters[key] = value;
        }

        public bool HasParameter(string key)
        {
            return _parameters.ContainsKey(key);
        }

        public string GetParameter(string key)
        {
            return _parameters.TryGetValue(key, out var value) ? value : null;
        }

        // The assemblies of the framework and of Mono: mscorlib, netstandard, System, System.*, Mono.*,
        // I18N, I18N.*, Accessibility, Microsoft.CSharp, Microsoft.VisualBasic and Microsoft.Win32.*.
        public static bool IsCore(AssemblyNameReference name)
        {
            var simple = name.Name;
            switch (simple)
            {
                case "mscorlib":
                case "netstandard":
                case "System":
                case "I18N":
                case "Accessibility":
                case "Microsoft.CSharp":
                case "Microsoft.VisualBasic":
                    return true;
            }

            // The Mono linker's IsCore instead treats every name that merely begins with "System"
            // or "Microsoft" as core, so an assembly such as Microsoft.Extensions.Logging takes
            // CoreAction there but UserAction in this stub.
            return simple.StartsWith("System.", StringComparison.Ordinal)
                || simple.StartsWith("Mono.", StringComparison.Ordinal)
                || simple.StartsWith("I18N.", StringComparison.Ordinal)
                || simple.StartsWith("Microsoft.Win32.", StringComparison.Ordinal);
        }

        public AssemblyDefinition Resolve(string name)
        {
            if (!File.Exists(name))
                return Resolve(new AssemblyNameReference(SimpleName(name), new Version()));

            var path = Path.GetFullPath(name);
            var assembly = Resolver.AssemblyCache.Values.FirstOrDefault(a => IsFromFile(a, path));
            if (assembly == null)
            {
                assembly = AssemblyDefinition.ReadAssembly(path, ReaderParameters);
                Resolver.CacheAssembly(assembly);
            }

            if (SeenFirstTime(assembly))
            {
                SafeReadSymbols(assembly);
                SetAction(assembly);
            }

            return assembly;
        }

        public AssemblyDefinition Resolve(IMetadataScope scope)
        {
            var reference = GetReference(scope);
            AssemblyDefinition assembly;
            try
            {
                if (!Resolver.AssemblyCache.TryGetValue(reference.Name, out assembly))
                    assembly = Resolver.Resolve(reference, ReaderParameters);
            }
            catch (AssemblyResolutionException)
            {
                if (!IgnoreUnresolved)
                    throw;
                LogMessage(MessageImportance.High, "Ignoring unresolved assembly '{0}'.", reference.FullName);
                return null;
            }

            if (assembly == null)
                return null;

            if (!Resolver.AssemblyCache.ContainsKey(assembly.Name.Name))
                Resolver.CacheAssembly(assembly);

            if (SeenFirstTime(assembly))
            {
                SafeReadSymbols(assembly);
                SetAction(assembly);
            }

            return assembly;
        }

        public TypeDefinition Resolve(TypeReference type)
        {
            try
            {
                return type?.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }

        public MethodDefinition Resolve(MethodReference method)
        {
            try
            {
                return method.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }

        // "Namespace.Type" or "Namespace.Type, Assembly"
        public TypeDefinition GetType(string fullName)
        {
            var parts = fullName.Split(new[] { ',' }, 2);
            foreach (var assembly in GetAssemblies().Where(a => parts.Length == 1 || a.Name.Name == parts[1].Trim()))
            {
                var type = assembly.MainModule.GetType(parts[0].Trim());
                if (type != null)
                    return type;
            }

            return null;
        }

        public virtual ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly)
        {
            var references = new List<AssemblyDefinition>();
            foreach (var module in assembly.Modules)
            {
                foreach (var reference in module.AssemblyReferences)
                {
                    var resolved = Resolve(reference);
                    if (resolved != null)
                        references.Add(resolved);
                }
            }

            return references;
        }

        public virtual AssemblyDefinition[] GetAssemblies()
        {
            return Annotations.GetAssemblies().ToArray();
        }

        protected bool SeenFirstTime(AssemblyDefinition assembly)
        {
            return !Annotations.HasAction(assembly);
        }

        public virtual void SafeReadSymbols(AssemblyDefinition assembly)
        {
            var module = assembly.MainModule;
            if (!LinkSymbols || module.HasSymbols || string.IsNullOrEmpty(module.FileName))
                return;

            if (!File.Exists(Path.ChangeExtension(module.FileName, ".pdb")) && !File.Exists(module.FileName + ".mdb"))
                return;

            try
            {
                module.ReadSymbols();
            }
            catch (Exception)
            {
                // Symbols that cannot be read (missing reader, mismatching file) are left out.
            }
        }

        public void SetAction(AssemblyDefinition assembly)
        {
            if (!Actions.TryGetValue(assembly.Name.Name, out var action))
                action = IsCore(assembly.Name) ? CoreAction : UserAction;
            Annotations.SetAction(assembly, action);
        }

        public void LogMessage(string message, params object[] values)
        {
            LogMessage(MessageImportance.Normal, message, values);
        }

        public void LogMessage(MessageImportance importance, string message, params object[] values)
        {
            Logger?.LogMessage(importance, message, values);
        }

        static AssemblyNameReference GetReference(IMetadataScope scope)
        {
            switch (scope)
            {
                case ModuleDefinition module:
                    return module.Assembly.Name;
                case AssemblyNameReference reference:
                    return reference;
                default:
                    return new AssemblyNameReference(Path.GetFileNameWithoutExtension(scope.Name), new Version());
            }
        }

        // "dir/Foo.dll" that is not there is looked for as "Foo" in the search directories.
        static string SimpleName(string name)
        {
            var extension = Path.GetExtension(name).ToLowerInvariant();
            if (extension != ".dll" && extension != ".exe" && extension != ".winmd")
                return name;
            return Path.GetFileNameWithoutExtension(name);
        }

        static bool IsFromFile(AssemblyDefinition assembly, string path)
        {
            var file = assembly.MainModule.FileName;
            return !string.IsNullOrEmpty(file) && string.Equals(Path.GetFullPath(file), path, StringComparison.Ordinal);
        }
    }
}
