// Stand-in for Unity's Unity.IL2CPP library (MissingMethodStubber): written from its callers in src/,
// with only the members they use.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.ILPreProcessor;

namespace Unity.IL2CPP
{
    // Adds the types and methods that code refers to but that are missing from the assemblies named by the
    // references: each added method throws new <exceptionTypeName>(message).
    public class MissingMethodStubber
    {
        readonly Dictionary<ModuleDefinition, MethodReference> _exceptionConstructors = new Dictionary<ModuleDefinition, MethodReference>();

        public void AddMethodStubs(IEnumerable<AssemblyDefinition> assemblies, IEnumerable<TypeReference> unresolvedTypes, IEnumerable<MethodReference> unresolvedMethods, string exceptionTypeName, Func<MethodReference, string> exceptionMessageFor, bool stubMissingTypes)
        {
            var assemblyArray = assemblies.ToArray();

            if (stubMissingTypes)
            {
                foreach (var type in unresolvedTypes)
                {
                    var module = GetTypeModule(type, assemblyArray);
                    if (module != null)
                        GetOrAddType(module, type.GetElementType());
                }
            }

            foreach (var method in unresolvedMethods)
            {
                var element = method.GetElementMethod();
                var declaringType = element.DeclaringType.GetElementType();
                var module = GetTypeModule(declaringType, assemblyArray);
                if (module == null)
                    continue;

                var typeDefinition = stubMissingTypes ? GetOrAddType(module, declaringType) : FindType(module, declaringType, out _);
                if (typeDefinition != null)
                    AddMethodStub(typeDefinition, element, assemblyArray, exceptionTypeName, exceptionMessageFor(method));
            }
        }

        // The main module of the assembly (among assemblies) that the type's scope names, or null.
        public static ModuleDefinition GetTypeModule(TypeReference type, IEnumerable<AssemblyDefinition> assemblies)
        {
            var element = type.GetElementType();
            if (element is GenericParameter)
                return null;

            switch (element.Scope)
            {
                case ModuleDefinition module:
                    return assemblies.Contains(module.Assembly) ? module : null;
                case AssemblyNameReference name:
                    return assemblies.FirstOrDefault(a => a.Name.Name == name.Name)?.MainModule;
                case ModuleReference moduleReference:
                    var assembly = element.Module?.Assembly;
                    return assembly != null && assemblies.Contains(assembly) ? assembly.Modules.FirstOrDefault(m => m.Name == moduleReference.Name) : null;
                default:
                    return null;
            }
        }

        // Whether method implements interfaceMethod: through an explicit override of it, or as a virtual method
        // with its name and signature (the interface's generic arguments substituted).
        public static bool IsInterfaceImplementation(MethodReference interfaceMethod, MethodDefinition method)
        {
            if (!method.HasThis)
                return false;

            var element = interfaceMethod.GetElementMethod();
            foreach (var overridden in method.Overrides)
            {
                if (TypeReferenceEqualityComparer.AreEqual(overridden.DeclaringType.GetElementType(), element.DeclaringType.GetElementType())
                    && MethodReferenceComparer.AreSignaturesEqual(overridden.GetElementMethod(), element, TypeComparisonMode.SignatureOnly))
                    return true;
            }

            if (!method.IsVirtual || method.Name != element.Name || method.Parameters.Count != element.Parameters.Count)
                return false;
            if (method.GenericParameters.Count != element.GenericParameters.Count)
                return false;

            // Only the interface's own generic arguments are substituted: a generic method's !!N stay as they are on both sides.
            var resolver = TypeResolver.For(element.DeclaringType);
            if (!TypeReferenceEqualityComparer.AreEqual(resolver.Resolve(element.ReturnType), method.ReturnType, TypeComparisonMode.SignatureOnly))
                return false;
            for (var i = 0; i < method.Parameters.Count; i++)
            {
                if (!TypeReferenceEqualityComparer.AreEqual(resolver.Resolve(element.Parameters[i].ParameterType), method.Parameters[i].ParameterType, TypeComparisonMode.SignatureOnly))
                    return false;
            }
            return true;
        }

        static TypeDefinition FindType(ModuleDefinition module, TypeReference type, out bool forwarded)
        {
            forwarded = false;
            if (type.DeclaringType != null)
                return FindType(module, type.DeclaringType, out forwarded)?.NestedTypes.FirstOrDefault(t => t.Name == type.Name);

            var definition = module.GetType(type.Namespace, type.Name);
            if (definition != null)
                return definition;

            // A forwarder: the type lives (or should live) in another assembly.
            var exported = module.ExportedTypes.FirstOrDefault(e => e.IsForwarder && e.Namespace == type.Namespace && e.Name == type.Name);
            if (exported == null)
                return null;
            forwarded = true;
            try
            {
                return exported.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }

        static TypeDefinition GetOrAddType(ModuleDefinition module, TypeReference type)
        {
            var existing = FindType(module, type, out var forwarded);
            if (existing != null || forwarded)
                return existing;

            TypeDefinition declaringType = null;
            if (type.DeclaringType != null)
            {
                declaringType = GetOrAddType(module, type.DeclaringType);
                if (declaringType == null)
                    return null;
            }

            var attributes = (declaringType != null ? TypeAttributes.NestedPublic : TypeAttributes.Public) | TypeAttributes.Class | TypeAttributes.BeforeFieldInit;
            var baseType = module.TypeSystem.Object;
            if (type.IsValueType)
            {
                attributes |= TypeAttributes.Sealed | TypeAttributes.SequentialLayout;
                baseType = CoreLibraryType(module, "System", "ValueType");
            }

            var definition = new TypeDefinition(declaringType != null ? "" : type.Namespace, type.Name, attributes, baseType);

            // A nested type repeats the generic parameters of the types that hold it.
            var arity = declaringType?.GenericParameters.Count ?? 0;
            var tick = type.Name.LastIndexOf('`');
            if (tick >= 0 && int.TryParse(type.Name.Substring(tick + 1), out var ownArity))
                arity += ownArity;
            for (var i = 0; i < arity; i++)
                definition.GenericParameters.Add(new GenericParameter("T" + i, definition));

            if (declaringType != null)
                declaringType.NestedTypes.Add(definition);
            else
                module.Types.Add(definition);
            return definition;
        }

        void AddMethodStub(TypeDefinition type, MethodReference reference, AssemblyDefinition[] assemblies, string exceptionTypeName, string message)
        {
            var module = type.Module;
            var isConstructor = reference.Name == ".ctor" || reference.Name == ".cctor";

            var attributes = MethodAttributes.Public | MethodAttributes.HideBySig;
            if (isConstructor)
                attributes |= MethodAttributes.SpecialName | MethodAttributes.RTSpecialName;
            if (!reference.HasThis)
                attributes |= MethodAttributes.Static;
            else if (type.IsInterface)
                attributes |= MethodAttributes.Virtual | MethodAttributes.Abstract | MethodAttributes.NewSlot;
            else if (type.IsAbstract && !isConstructor)
                attributes |= MethodAttributes.Virtual | MethodAttributes.NewSlot;

            var stub = new MethodDefinition(reference.Name, attributes, module.TypeSystem.Void);
            for (var i = 0; i < reference.GenericParameters.Count; i++)
                stub.GenericParameters.Add(new GenericParameter("T" + i, stub));

            stub.ReturnType = Import(reference.ReturnType, type, stub, assemblies);
            foreach (var parameter in reference.Parameters)
                stub.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, Import(parameter.ParameterType, type, stub, assemblies)));

            // Another reference may already have brought the same method.
            if (type.Methods.Any(m => MethodReferenceComparer.AreSignaturesEqual(m, stub, TypeComparisonMode.SignatureOnly)))
                return;

            type.Methods.Add(stub);
            if (stub.IsAbstract)
                return;

            var il = stub.Body.GetILProcessor();
            il.Emit(OpCodes.Ldstr, message);
            il.Emit(OpCodes.Newobj, ExceptionConstructor(module, exceptionTypeName, assemblies));
            il.Emit(OpCodes.Throw);
        }

        // Brings a type of the reference's signature into the stub's module; types of that module are used as
        // definitions, so that the module never refers to its own assembly.
        static TypeReference Import(TypeReference type, TypeDefinition declaringType, MethodDefinition method, AssemblyDefinition[] assemblies)
        {
            var module = declaringType.Module;
            switch (type)
            {
                case GenericParameter parameter:
                {
                    var owner = parameter.Type == GenericParameterType.Method ? (IGenericParameterProvider)method : declaringType;
                    return parameter.Position < owner.GenericParameters.Count ? owner.GenericParameters[parameter.Position] : parameter;
                }
                case ArrayType array:
                {
                    var result = new ArrayType(Import(array.ElementType, declaringType, method, assemblies));
                    if (!array.IsVector)
                    {
                        result.Dimensions.Clear();
                        foreach (var dimension in array.Dimensions)
                            result.Dimensions.Add(dimension);
                    }
                    return result;
                }
                case ByReferenceType byReference:
                    return new ByReferenceType(Import(byReference.ElementType, declaringType, method, assemblies));
                case PointerType pointer:
                    return new PointerType(Import(pointer.ElementType, declaringType, method, assemblies));
                case PinnedType pinned:
                    return new PinnedType(Import(pinned.ElementType, declaringType, method, assemblies));
                case SentinelType sentinel:
                    return new SentinelType(Import(sentinel.ElementType, declaringType, method, assemblies));
                case RequiredModifierType required:
                    return new RequiredModifierType(Import(required.ModifierType, declaringType, method, assemblies), Import(required.ElementType, declaringType, method, assemblies));
                case OptionalModifierType optional:
                    return new OptionalModifierType(Import(optional.ModifierType, declaringType, method, assemblies), Import(optional.ElementType, declaringType, method, assemblies));
                case GenericInstanceType genericInstance:
                {
                    var result = new GenericInstanceType(Import(genericInstance.ElementType, declaringType, method, assemblies));
                    foreach (var argument in genericInstance.GenericArguments)
                        result.GenericArguments.Add(Import(argument, declaringType, method, assemblies));
                    return result;
                }
                case FunctionPointerType _:
                    return module.ImportReference(type);
            }

            if (GetTypeModule(type, assemblies) == module)
            {
                var local = FindType(module, type, out _);
                if (local != null && local.Module == module)
                    return local;
            }

            var definition = TypeReferenceEqualityComparer.TryResolve(type);
            if (definition != null)
                return definition.Module == module ? definition : module.ImportReference(definition);
            return module.ImportReference(type);
        }

        MethodReference ExceptionConstructor(ModuleDefinition module, string exceptionTypeName, AssemblyDefinition[] assemblies)
        {
            if (_exceptionConstructors.TryGetValue(module, out var cached))
                return cached;

            var dot = exceptionTypeName.LastIndexOf('.');
            var @namespace = dot < 0 ? "" : exceptionTypeName.Substring(0, dot);
            var name = exceptionTypeName.Substring(dot + 1);

            var corlibName = CoreLibraryName(module);
            var exceptionType = assemblies.FirstOrDefault(a => a.Name.Name == corlibName)?.MainModule.GetType(@namespace, name)
                ?? TypeReferenceEqualityComparer.TryResolve(CoreLibraryType(module, @namespace, name));
            var constructor = exceptionType?.Methods.FirstOrDefault(m => m.IsConstructor && !m.IsStatic && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.MetadataType == MetadataType.String);
            if (constructor == null)
                throw new InvalidOperationException($"Cannot find {exceptionTypeName}::.ctor(System.String) in {corlibName}, the core library of {module.Name}");

            return _exceptionConstructors[module] = module.ImportReference(constructor);
        }

        static string CoreLibraryName(ModuleDefinition module)
        {
            switch (module.TypeSystem.CoreLibrary)
            {
                case AssemblyNameReference name:
                    return name.Name;
                case ModuleDefinition corlib:
                    return corlib.Assembly.Name.Name;
                default:
                    return "mscorlib";
            }
        }

        static TypeReference CoreLibraryType(ModuleDefinition module, string @namespace, string name)
        {
            var scope = module.TypeSystem.CoreLibrary;
            if (scope is ModuleDefinition corlib)
                return corlib.GetType(@namespace, name);
            return new TypeReference(@namespace, name, module, scope);
        }
    }
}
