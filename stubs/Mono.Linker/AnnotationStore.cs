// Stand-in for the old Mono linker library (Mono.Linker): written from its callers in src/, with only the members they use.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker
{
    public class AnnotationStore
    {
        readonly Dictionary<AssemblyDefinition, AssemblyAction> _assemblyActions = new Dictionary<AssemblyDefinition, AssemblyAction>();
        readonly Dictionary<MethodDefinition, MethodAction> _methodActions = new Dictionary<MethodDefinition, MethodAction>();
        readonly Dictionary<TypeDefinition, TypePreserve> _typePreserves = new Dictionary<TypeDefinition, TypePreserve>();
        readonly HashSet<IMetadataTokenProvider> _marked = new HashSet<IMetadataTokenProvider>();
        readonly HashSet<CustomAttribute> _markedAttributes = new HashSet<CustomAttribute>();
        readonly HashSet<IMetadataTokenProvider> _processed = new HashSet<IMetadataTokenProvider>();
        readonly Dictionary<MethodDefinition, List<MethodDefinition>> _overrides = new Dictionary<MethodDefinition, List<MethodDefinition>>();
        readonly Dictionary<MethodDefinition, List<MethodDefinition>> _baseMethods = new Dictionary<MethodDefinition, List<MethodDefinition>>();
        readonly Dictionary<AssemblyDefinition, HashSet<string>> _resourcesToRemove = new Dictionary<AssemblyDefinition, HashSet<string>>();

        public AnnotationStore(LinkContext context)
        {
            Context = context;
        }

        protected LinkContext Context { get; }

        public Tracer Tracer => Context.Tracer;

        public IDictionary<AssemblyDefinition, AssemblyAction> AssemblyActions => _assemblyActions;

        public IDictionary<MethodDefinition, MethodAction> MethodActions => _methodActions;

        public IDictionary<TypeDefinition, TypePreserve> TypePreserves => _typePreserves;

        public IEnumerable<IMetadataTokenProvider> MarkedItems => _marked.Select(item => item);

        public ICollection<AssemblyDefinition> GetAssemblies()
        {
            return _assemblyActions.Keys;
        }

        public AssemblyAction GetAction(AssemblyDefinition assembly)
        {
            if (_assemblyActions.TryGetValue(assembly, out var action))
                return action;
            throw new NotSupportedException($"No action is set for the assembly {assembly.FullName}.");
        }

        public bool HasAction(AssemblyDefinition assembly)
        {
            return _assemblyActions.ContainsKey(assembly);
        }

        public void SetAction(AssemblyDefinition assembly, AssemblyAction action)
        {
            _assemblyActions[assembly] = action;
        }

        public MethodAction GetAction(MethodDefinition method)
        {
            return _methodActions.TryGetValue(method, out var action) ? action : MethodAction.Nothing;
        }

        public void SetAction(MethodDefinition method, MethodAction action)
        {
            _methodActions[method] = action;
        }

        public void Mark(IMetadataTokenProvider provider)
        {
            _marked.Add(provider);
            Tracer.AddDependency(provider);
        }

        public bool IsMarked(IMetadataTokenProvider provider)
        {
            return _marked.Contains(provider);
        }

        public void Mark(CustomAttribute attribute)
        {
            _markedAttributes.Add(attribute);
        }

        public bool IsMarked(CustomAttribute attribute)
        {
            return _markedAttributes.Contains(attribute);
        }

        public void Processed(IMetadataTokenProvider provider)
        {
            _processed.Add(provider);
        }

        public bool IsProcessed(IMetadataTokenProvider provider)
        {
            return _processed.Contains(provider);
        }

        public void SetPreserve(TypeDefinition type, TypePreserve preserve)
        {
            // Fields and methods preserved by two entries are all of it.
            if (_typePreserves.TryGetValue(type, out var existing) && existing != preserve)
                preserve = TypePreserve.All;

            // Here any two different values end as All, so Nothing followed by Fields stores All;
            // the Mono linker instead keeps whichever value preserves more (Fields in that case)
            // and turns only Fields with Methods into All.
            _typePreserves[type] = preserve;
        }

        public TypePreserve GetPreserve(TypeDefinition type)
        {
            return _typePreserves.TryGetValue(type, out var preserve) ? preserve : TypePreserve.Nothing;
        }

        public bool IsPreserved(TypeDefinition type)
        {
            return _typePreserves.ContainsKey(type);
        }

        public void AddOverride(MethodDefinition @base, MethodDefinition @override)
        {
            AddToList(_overrides, @base, @override);
        }

        public List<MethodDefinition> GetOverrides(MethodDefinition method)
        {
            return _overrides.TryGetValue(method, out var list) ? list : null;
        }

        public void AddBaseMethod(MethodDefinition method, MethodDefinition @base)
        {
            AddToList(_baseMethods, method, @base);
        }

        public List<MethodDefinition> GetBaseMethods(MethodDefinition method)
        {
            return _baseMethods.TryGetValue(method, out var list) ? list : null;
        }

        public void AddResourceToRemove(AssemblyDefinition assembly, string name)
        {
            if (!_resourcesToRemove.TryGetValue(assembly, out var names))
                _resourcesToRemove[assembly] = names = new HashSet<string>();
            names.Add(name);
        }

        public HashSet<string> GetResourcesToRemove(AssemblyDefinition assembly)
        {
            return _resourcesToRemove.TryGetValue(assembly, out var names) ? names : null;
        }

        static void AddToList(Dictionary<MethodDefinition, List<MethodDefinition>> map, MethodDefinition key, MethodDefinition value)
        {
            if (!map.TryGetValue(key, out var list))
                map[key] = list = new List<MethodDefinition>();
            if (!list.Contains(value))
                list.Add(value);
        }
    }
}
