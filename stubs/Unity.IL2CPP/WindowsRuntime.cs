// Stand-in for Unity's Unity.IL2CPP.Common library (Windows Runtime support): written from its callers in src/,
// with only the members they use. Cecil has a WindowsRuntimeProjections of its own, but it is internal.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.Common
{
    // The published pairs of CLR types and the Windows Runtime types they are projected to.
    public class WindowsRuntimeProjections
    {
        class Pair
        {
            public string ClrAssembly;
            public string ClrNamespace;
            public string ClrName;
            public string WinRTNamespace;
            public string WinRTName;
        }

        static readonly Pair[] Pairs =
        {
            P("mscorlib", "System.Collections.Generic", "IEnumerable`1", "Windows.Foundation.Collections", "IIterable`1"),
            P("mscorlib", "System.Collections.Generic", "IList`1", "Windows.Foundation.Collections", "IVector`1"),
            P("mscorlib", "System.Collections.Generic", "IReadOnlyList`1", "Windows.Foundation.Collections", "IVectorView`1"),
            P("mscorlib", "System.Collections.Generic", "IDictionary`2", "Windows.Foundation.Collections", "IMap`2"),
            P("mscorlib", "System.Collections.Generic", "IReadOnlyDictionary`2", "Windows.Foundation.Collections", "IMapView`2"),
            P("mscorlib", "System.Collections.Generic", "KeyValuePair`2", "Windows.Foundation.Collections", "IKeyValuePair`2"),
            P("mscorlib", "System.Collections", "IEnumerable", "Windows.UI.Xaml.Interop", "IBindableIterable"),
            P("mscorlib", "System.Collections", "IList", "Windows.UI.Xaml.Interop", "IBindableVector"),
            P("System", "System.Collections.Specialized", "INotifyCollectionChanged", "Windows.UI.Xaml.Interop", "INotifyCollectionChanged"),
            P("System", "System.Collections.Specialized", "NotifyCollectionChangedEventHandler", "Windows.UI.Xaml.Interop", "NotifyCollectionChangedEventHandler"),
            P("System", "System.Collections.Specialized", "NotifyCollectionChangedEventArgs", "Windows.UI.Xaml.Interop", "NotifyCollectionChangedEventArgs"),
            P("System", "System.Collections.Specialized", "NotifyCollectionChangedAction", "Windows.UI.Xaml.Interop", "NotifyCollectionChangedAction"),
            P("System", "System.ComponentModel", "INotifyPropertyChanged", "Windows.UI.Xaml.Data", "INotifyPropertyChanged"),
            P("System", "System.ComponentModel", "PropertyChangedEventHandler", "Windows.UI.Xaml.Data", "PropertyChangedEventHandler"),
            P("System", "System.ComponentModel", "PropertyChangedEventArgs", "Windows.UI.Xaml.Data", "PropertyChangedEventArgs"),
            P("System", "System.Windows.Input", "ICommand", "Windows.UI.Xaml.Input", "ICommand"),
            P("mscorlib", "System", "IDisposable", "Windows.Foundation", "IClosable"),
            P("mscorlib", "System", "Nullable`1", "Windows.Foundation", "IReference`1"),
            P("mscorlib", "System", "DateTimeOffset", "Windows.Foundation", "DateTime"),
            P("mscorlib", "System", "TimeSpan", "Windows.Foundation", "TimeSpan"),
            P("mscorlib", "System", "EventHandler`1", "Windows.Foundation", "EventHandler`1"),
            P("System", "System", "Uri", "Windows.Foundation", "Uri"),
            P("mscorlib", "System", "Type", "Windows.UI.Xaml.Interop", "TypeName"),
            P("mscorlib", "System", "AttributeUsageAttribute", "Windows.Foundation.Metadata", "AttributeUsageAttribute"),
            P("mscorlib", "System", "AttributeTargets", "Windows.Foundation.Metadata", "AttributeTargets"),
            P("mscorlib", "System.Runtime.InteropServices.WindowsRuntime", "EventRegistrationToken", "Windows.Foundation", "EventRegistrationToken"),
        };

        static readonly Version WindowsRuntimeVersion = new Version(255, 255, 255, 255);

        readonly IAssemblyResolver _resolver;
        readonly Dictionary<string, TypeDefinition> _toWindowsRuntime = new Dictionary<string, TypeDefinition>();
        readonly Dictionary<string, TypeDefinition> _toClr = new Dictionary<string, TypeDefinition>();

        public WindowsRuntimeProjections(IAssemblyResolver resolver)
        {
            _resolver = resolver;
        }

        static Pair P(string clrAssembly, string clrNamespace, string clrName, string winRTNamespace, string winRTName)
        {
            return new Pair { ClrAssembly = clrAssembly, ClrNamespace = clrNamespace, ClrName = clrName, WinRTNamespace = winRTNamespace, WinRTName = winRTName };
        }

        // The Windows Runtime type a CLR type is projected to; the type itself when it has none or it cannot be found.
        public TypeDefinition ProjectToWindowsRuntime(TypeDefinition type)
        {
            if (type == null || type.IsWindowsRuntime || type.DeclaringType != null)
                return type;
            var pair = Pairs.FirstOrDefault(p => p.ClrNamespace == type.Namespace && p.ClrName == type.Name);
            if (pair == null)
                return type;

            if (!_toWindowsRuntime.TryGetValue(type.FullName, out var projected))
                _toWindowsRuntime[type.FullName] = projected = FindWindowsRuntimeType(pair.WinRTNamespace, pair.WinRTName);
            return projected ?? type;
        }

        // The CLR type a Windows Runtime type is projected from; the type itself when it has none or it cannot be found.
        public TypeDefinition ProjectToClr(TypeDefinition type)
        {
            if (type == null || type.DeclaringType != null)
                return type;
            var pair = Pairs.FirstOrDefault(p => p.WinRTNamespace == type.Namespace && p.WinRTName == type.Name);
            if (pair == null)
                return type;

            if (!_toClr.TryGetValue(type.FullName, out var projected))
                _toClr[type.FullName] = projected = FindClrType(pair);
            return projected ?? type;
        }

        TypeDefinition FindWindowsRuntimeType(string @namespace, string name)
        {
            // The whole API is in Windows.winmd; the split metadata names its files after namespaces.
            var candidates = new List<string> { "Windows" };
            var parts = @namespace.Split('.');
            for (var count = parts.Length; count > 1; count--)
                candidates.Add(string.Join(".", parts.Take(count)));

            foreach (var assemblyName in candidates)
            {
                var assembly = TryResolve(new AssemblyNameReference(assemblyName, WindowsRuntimeVersion) { IsWindowsRuntime = true });
                var type = assembly?.Modules.Select(m => m.GetType(@namespace, name)).FirstOrDefault(t => t != null);
                if (type != null)
                    return type;
            }
            return null;
        }

        TypeDefinition FindClrType(Pair pair)
        {
            foreach (var assemblyName in new[] { pair.ClrAssembly, "System.Runtime" }.Distinct())
            {
                var assembly = TryResolve(new AssemblyNameReference(assemblyName, new Version(4, 0, 0, 0)));
                if (assembly == null)
                    continue;
                var type = assembly.MainModule.GetType(pair.ClrNamespace, pair.ClrName);
                if (type != null)
                    return type;

                var forwarded = assembly.MainModule.ExportedTypes.FirstOrDefault(e => e.Namespace == pair.ClrNamespace && e.Name == pair.ClrName);
                if (forwarded != null)
                {
                    try
                    {
                        type = forwarded.Resolve();
                    }
                    catch (AssemblyResolutionException)
                    {
                    }
                    if (type != null)
                        return type;
                }
            }
            return null;
        }

        AssemblyDefinition TryResolve(AssemblyNameReference name)
        {
            try
            {
                return _resolver.Resolve(name);
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }
    }

    // Resolves type references into Windows Runtime metadata (.winmd) as Windows Runtime assemblies; everything else
    // as Cecil's own resolver does.
    public class WindowsRuntimeAwareMetadataResolver : MetadataResolver
    {
        static readonly Version WindowsRuntimeVersion = new Version(255, 255, 255, 255);

        public WindowsRuntimeAwareMetadataResolver(IAssemblyResolver assemblyResolver) : base(assemblyResolver)
        {
        }

        public override TypeDefinition Resolve(TypeReference type)
        {
            var elementType = type?.GetElementType();
            if (elementType is GenericParameter || !(elementType?.Scope is AssemblyNameReference name))
                return base.Resolve(type);
            if (!name.IsWindowsRuntime && name.Version != WindowsRuntimeVersion)
                return base.Resolve(type);

            var windowsRuntimeName = name;
            if (!name.IsWindowsRuntime)
                windowsRuntimeName = new AssemblyNameReference(name.Name, name.Version) { IsWindowsRuntime = true };

            AssemblyDefinition assembly = null;
            try
            {
                assembly = AssemblyResolver.Resolve(windowsRuntimeName);
            }
            catch (AssemblyResolutionException)
            {
            }

            var found = assembly?.Modules.Select(m => FindType(m, elementType)).FirstOrDefault(t => t != null);
            return found ?? base.Resolve(type);
        }

        static TypeDefinition FindType(ModuleDefinition module, TypeReference type)
        {
            if (type.DeclaringType == null)
                return module.GetType(type.Namespace, type.Name);
            return FindType(module, type.DeclaringType)?.NestedTypes.FirstOrDefault(t => t.Name == type.Name);
        }
    }
}
