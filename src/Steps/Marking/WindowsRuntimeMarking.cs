using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using System.Collections.Generic;
using Unity.IL2CPP.Common;
using System.Linq;
using System;
using Unity.IL2CPP.Metadata;
using Unity.IL2CPP.Portability;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// Keeps WinRT types and their CLR projections alive together. The queue is processed only once
    /// the main module of some .winmd assembly is marked.
    /// </summary>
    public class WindowsRuntimeMarking : BaseLazyMarkStepExtension
    {
        public WindowsRuntimeMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        WindowsRuntimeProjections WindowsRuntimeProjections => Context.WindowsRuntimeProjections;

        bool AreAnyWinmdAssembliesMarked()
        {
            // Only assemblies whose main module file name ends in ".winmd" count. This is
            // re-evaluated every time the queue is checked.
            return Context.GetAssemblies().Where(asm => asm.MainModule.FileName.EndsWith(".winmd")).Any(asm => Annotations.IsMarked(asm.MainModule));
        }

        protected override bool ShouldProcessQueue
        {
            get { return AreAnyWinmdAssembliesMarked(); }
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForOverridenInteropMethods(type);
            DoAdditionalTypeProcessingForWindowsRuntimeType(type);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            if (method.DeclaringType.IsWindowsRuntime)
            {
                if (method.IsStatic)
                {
                    // The first constructor argument of each Static attribute is cast to
                    // TypeReference and names a statics interface. Its methods with the same name
                    // and a signature that matches regardless of staticness are marked, together
                    // with the method's explicit overrides.
                    IEnumerable<TypeReference> interfaces = method.DeclaringType.CustomAttributes.Where(ca => ca.AttributeType.FullName == "Windows.Foundation.Metadata.StaticAttribute").Select(ca => (TypeReference)ca.ConstructorArguments[0].Value);
                    IEnumerable<MethodReference> methodsToMark = interfaces.Select(i => i.Resolve()).SelectMany(i => i.Methods).Where(m => m.Name == method.Name && VirtualMethodResolution.MethodSignaturesMatchIgnoreStaticness(m, method)).Concat(method.Overrides);
                    foreach (MethodReference m in methodsToMark)
                        MarkMethod(m);
                }
                else if (method.IsConstructor)
                    MarkWindowsRuntimeFactory(method);
            }
            else
            {
                // Mark corresponding WinRT methods that we project
                TypeDefinition projectedWinRTType = WindowsRuntimeProjections.ProjectToWindowsRuntime(method.DeclaringType);
                // The projection returns the same type when none exists, so this reference check
                // separates projected types from unprojected ones.
                if (projectedWinRTType != method.DeclaringType)
                {
                    MarkMethods(projectedWinRTType);
                }
            }
        }

        public override void ProcessMethod(MethodDefinition method)
        {
            TypeDefinition declaringType = method.DeclaringType;
            if (declaringType.IsWindowsRuntime && declaringType.Namespace == "Windows.Foundation.Collections" && method.Name == "GetView")
            {
                // If some code calls IVector<T>.GetView or IMap<TKey, TValue>.GetView, the method will be internally calling either
                // IVectorView<T> IVectorViewToReadOnlyCollectionAdapter::Create(IList<Object> data) or
                // IMapView<K,V> IMapViewToReadOnlyDictionaryAdapter::Create(IDictionary<Object, Object> data)
                // Therefore, we must mark appropriate overloads for ReadOnlyCollection and ReadOnlyDictionary
                bool map = declaringType.Name == "IMap`2";
                bool vector = declaringType.Name == "IVector`1";
                if (map || vector)
                {
                    string name = map ? "ReadOnlyDictionary`2" : "ReadOnlyCollection`1";
                    string paramName = map ? "IDictionary`2" : "IList`1";
                    // The scope is taken from Void so that the reference resolves against the
                    // assembly that defines the core system types.
                    TypeReference t = new TypeReference("System.Collections.ObjectModel", name, declaringType.Module, declaringType.Module.TypeSystem.Void.Scope);
                    TypeDefinition td = t.Resolve();
                    foreach (MethodDefinition md in td.Methods)
                    {
                        // Only instance constructors taking a single parameter qualify.
                        if (!md.HasThis || !md.IsConstructor)
                            continue;

                        if (md.Parameters.Count != 1)
                            continue;

                        TypeDefinition paramType = md.Parameters[0].ParameterType.Resolve();
                        // The parameter is matched by namespace and generic name only, so its type
                        // arguments are ignored.
                        if (paramType.Namespace == "System.Collections.Generic" && paramType.Name == paramName)
                            MarkMethod(md);
                    }
                }
            }

            if (declaringType.IsWindowsRuntime && declaringType.Namespace == "Windows.UI.Xaml.Interop" && declaringType.Name == "IBindableVector" && method.Name == "GetView")
            {
                // If some code calls void IBindableVector.GetView, the method will be internally calling the
                // ListToBindableVectorViewAdapter constructor.
                // We need to protect that constructor.

                AssemblyNameReference asmRef = new AssemblyNameReference("System.Runtime.WindowsRuntime.UI.Xaml", new System.Version(4, 0, 0, 0));
                // Resolve can return null or throw. In either case no constructor is marked.
                TypeReference ltbvva = new TypeReference("System.Runtime.InteropServices.WindowsRuntime.Xaml", "ListToBindableVectorViewAdapter", declaringType.Module, asmRef);
                try
                {
                    TypeDefinition ltbvvad = ltbvva.Resolve();
                    if (ltbvvad != null)
                    {
                        foreach (MethodDefinition m in ltbvvad.Methods)
                        {
                            if (m.IsConstructor)
                                MarkMethod(m);
                        }
                    }
                }
                catch (AssemblyResolutionException)
                {
                    // If the System.Runtime.WindowsRuntime assembly isn't referenced, mscorlib will have mangled references to
                    // WinRT.  This result in AssemblyResolutionException.  Since mscorlib won't be stripped, we can just ignore
                    // thrown exceptions.
                }
            }

            if (declaringType.IsWindowsRuntime && declaringType.Namespace == "Windows.UI.Xaml.Input" && declaringType.Name == "ICommand")
            {
                AssemblyNameReference asmRef = new AssemblyNameReference("System.Runtime.WindowsRuntime.UI.Xaml", new System.Version(4, 0, 0, 0));
                TypeReference eh = new TypeReference("Windows.UI.Xaml.Input", "ICommandEventHelper", declaringType.Module, asmRef);
                try
                {
                    TypeDefinition ehd = eh.Resolve();
                    if (ehd != null)
                        MarkMethods(ehd);
                }
                catch (AssemblyResolutionException)
                {
                    // If the System.Runtime.WindowsRuntime assembly isn't referenced, Foundation / Blue will have mangled references to
                    // WinRT.  This result in AssemblyResolutionException.
                    // Until we can disambiguate between using WinRT & using Foundation, we can't simply throw an exception, otherwise
                    // all projects using Foundation will fail linking
                }

                // The scope is taken from Object so that the lookup goes to the core library.
                TypeReference windowsRuntimeMarshal = new TypeReference("System.Runtime.InteropServices.WindowsRuntime", "WindowsRuntimeMarshal", declaringType.Module, declaringType.Module.TypeSystem.Object.Scope);
                TypeDefinition wrmd = windowsRuntimeMarshal.Resolve();
                // SingleOrDefault yields null when no method matches and throws when more than one
                // matches the name and parameter count.
                MethodDefinition addEventHandler = wrmd.Methods.SingleOrDefault(m => m.Name == "AddEventHandler" && m.Parameters.Count == 3);
                if (addEventHandler != null)
                    MarkMethod(addEventHandler);

                MethodDefinition removeEventHandler = wrmd.Methods.SingleOrDefault(m => m.Name == "RemoveEventHandler" && m.Parameters.Count == 2);
                if (removeEventHandler != null)
                    MarkMethod(removeEventHandler);
            }
        }

        void DoAdditionalTypeProcessingForWindowsRuntimeType(TypeDefinition type)
        {
            if (type.IsWindowsRuntime)
            {
                // For every WinRT type we mark, we must also keep-live the corresponding .NET type
                TypeDefinition projectedClrType = WindowsRuntimeProjections.ProjectToClr(type);
                // The projected type, and possibly its factories, are kept only when a distinct
                // CLR type exists.
                if (projectedClrType != type)
                {
                    MarkType(projectedClrType);

                    // If we preserve a WinRT type and its equivalent .NET type has an instance constructor then we must preserve a factory constructor
                    // This is needed for AppX because .NET will not handle WinRT constructor invocation correctly so a factory is needed (due to constraints)
                    if (!type.IsInterface && !type.IsValueType)
                    {
                        foreach (MethodDefinition m in type.Methods)
                        {
                            if (m.IsConstructor)
                                MarkWindowsRuntimeFactory(m);
                        }
                    }
                }

                Collection<InterfaceImplementation> interfaces = type.Interfaces;
                int interfaceCount = interfaces.Count;
                // Each interface is checked for an Overridable attribute, and only the first one
                // matters because of the break below.
                for (int i = 0; i < interfaceCount; i++)
                {
                    Collection<CustomAttribute> interfaceAttributes = interfaces[i].CustomAttributes;
                    int interfaceAttributeCount = interfaceAttributes.Count;
                    for (int j = 0; j < interfaceAttributeCount; j++)
                    {
                        TypeReference attributeType = interfaceAttributes[j].AttributeType;
                        if (attributeType.Namespace == "Windows.Foundation.Metadata" && attributeType.Name == "OverridableAttribute")
                        {
                            TypeDefinition interfaceDefinition = ResolveTypeDefinition(interfaces[i].InterfaceType);
                            if (interfaceDefinition != null)
                            {
                                // We need to mark the methods off overridable WinRT interfaces so that if an overriden pinvoke gets
                                // called from native code, we will invoke the right .net interface version of the pinvoke stub.
                                Annotations.AddOverridableWindowsRuntimeInterface(interfaceDefinition);
                                MarkStructParameterTypes(interfaceDefinition.Methods);
                            }
                            // Leaves the attribute loop whether or not the interface resolved.
                            break;
                        }
                    }
                }
            }
            else
            {
                // Mark corresponding WinRT type that we project
                TypeDefinition projectedWinRTType = WindowsRuntimeProjections.ProjectToWindowsRuntime(type);
                if (projectedWinRTType != type)
                    MarkType(projectedWinRTType);
            }

            // Keeping the WinRT DateTime also keeps DateTimeOffset.ToLocalTime(bool).
            if (type.IsWindowsRuntime && type.Namespace == "Windows.Foundation" && type.Name == "DateTime")
            {
                TypeReference dateTimeOffsetRef = new TypeReference("System", "DateTimeOffset", type.Module, type.Module.TypeSystem.Object.Scope);
                TypeDefinition dateTimeOffsetDef = dateTimeOffsetRef.Resolve();
                // Matches only the overload that takes one Boolean parameter.
                MethodDefinition toLocalTimeMethod = dateTimeOffsetDef.Methods.SingleOrDefault(m => m.Name == "ToLocalTime" && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.MetadataType == MetadataType.Boolean);
                if (toLocalTimeMethod != null)
                    MarkMethod(toLocalTimeMethod);
            }
        }

        /// <summary>
        /// Keeps interface projections implemented by managed types, and overrides of methods
        /// declared on composable imported or WinRT base types.
        /// </summary>
        void DoAdditionalTypeProcessingForOverridenInteropMethods(TypeDefinition type)
        {
            // Imported and WinRT types themselves are handled by the WinRT type processing.
            if (type.IsImport || type.IsWindowsRuntime)
                return;

            if (!type.HasMethods)
                return;

            if (type.HasInterfaces)
            {
                foreach (InterfaceImplementation iface in type.Interfaces)
                {
                    TypeDefinition ifaceType = ResolveTypeDefinition(iface.InterfaceType);
                    if (ifaceType != null)
                    {
                        //If we implement a .NET interface that is projected to WinRT, we need to mark both the interface and its WinRT projection
                        if (!ifaceType.IsImport && !ifaceType.IsWindowsRuntime)
                        {
                            TypeDefinition projectedIface = WindowsRuntimeProjections.ProjectToWindowsRuntime(ifaceType);
                            if (projectedIface != ifaceType)
                            {
                                MarkMethods(ifaceType);
                                MarkMethods(projectedIface);
                            }
                        }
                    }
                }
            }

            // Value types and types without a base type cannot override a composable base method.
            if (type.IsValueType || type.BaseType == null)
                return;

            foreach (MethodDefinition method in type.Methods)
            {
                // Only overrides, meaning virtual methods without newslot, can occupy a slot
                // introduced by a base type.
                if (!method.IsVirtual || method.IsNewSlot)
                    continue;
                List<MethodDefinition> baseMethods = Annotations.GetBaseMethods(method);
                if (baseMethods == null)
                    continue;
                foreach (MethodDefinition baseMethod in baseMethods)
                {
                    // The base method must be the one that introduced the slot.
                    if (!baseMethod.IsNewSlot)
                        continue;
                    TypeDefinition baseType = baseMethod.DeclaringType;
                    if (!baseType.IsImport && !baseType.IsWindowsRuntime)
                        continue;
                    foreach (CustomAttribute attribute in baseType.CustomAttributes)
                    {
                        TypeReference attributeType = attribute.AttributeType;
                        if (attributeType.Namespace == "Windows.Foundation.Metadata" && attributeType.Name == "ComposableAttribute")
                        {
                            MarkMethod(method);
                            // One Composable attribute is enough to mark the method.
                            break;
                        }
                    }
                }
            }
        }

        void MarkStructParameterTypes(Collection<MethodDefinition> methods)
        {
            // Be conservative here: Preserve the parameter types of the method if they are value types,
            // so NativeAPIInvoker doesn't blow up trying to find a blittable match.
            // We might cause over-marking, but that should be better than a sharing failure or crash.
            int count = methods.Count;
            for (int i = 0; i < count; i++)
            {
                Collection<ParameterDefinition> parameters = methods[i].Parameters;
                int parameterCount = parameters.Count;
                for (int j = 0; j < parameterCount; j++)
                {
                    TypeReference parameterType = parameters[j].ParameterType;
                    // Primitive types carry their own MetadataType, so only other value types are
                    // marked here.
                    if (parameterType.MetadataType == MetadataType.ValueType)
                        MarkType(parameterType);
                }
            }
        }

        void MarkWindowsRuntimeFactory(MethodDefinition method)
        {
            // Find the class if the constructor is an instance constructor, declared in a WinRT class type and has an [Activatable]
            // or [ComposableAttribute] attribute.  Find the factory interface by looking at the activation / composable type parameter.
            // Then attempt to find the instance constructor used on that interface.
            // If the instance constructor is found, mark the interface constructor used to instantiate that constructor
            // We need to match the constructor parameters because there can be different overloads where constructor match
            // but parameters don't (e.g: constructors can have function overloads when using default parameters)
            // Interface and [Activatable]/[ComposableAttribute] can be in different assemblies.

            IEnumerable<CustomAttribute> attributes = method.DeclaringType.CustomAttributes.Where(a => a.AttributeType.FullName == "Windows.Foundation.Metadata.ActivatableAttribute" || a.AttributeType.FullName == "Windows.Foundation.Metadata.ComposableAttribute");
            TypeDefinition declaringTypeProjectedToClr = WindowsRuntimeProjections.ProjectToClr(method.DeclaringType);
            foreach (CustomAttribute attr in attributes)
            {
                CustomAttributeArgument t = attr.ConstructorArguments[0];
                // Attribute overloads whose first argument is not a System.Type are skipped.
                if (t.Type.FullName != "System.Type")
                    continue;
                TypeDefinition interfaceType = ((TypeReference)t.Value).Resolve();
                // Factory candidates are instance methods whose return type is exactly the CLR
                // projection of the declaring type.
                foreach (MethodDefinition m in interfaceType.Methods.Where(m => !m.IsStatic && TypeReferenceEqualityComparer.AreEqual(m.ReturnType, declaringTypeProjectedToClr, TypeComparisonMode.Exact)))
                {
                    // Composable factories take two extra trailing parameters, an object and an
                    // object by reference. For example, a constructor with one parameter matches a
                    // factory with three.
                    int extraParameters = attr.AttributeType.Name == "ComposableAttribute" ? 2 : 0;
                    if (m.Parameters.Count != method.Parameters.Count + extraParameters)
                        continue;

                    bool match = true;
                    // The leading parameters must match the constructor's parameters exactly and
                    // in order.
                    for (int i = 0; i < method.Parameters.Count; i++)
                    {
                        if (!TypeReferenceEqualityComparer.AreEqual(m.Parameters[i].ParameterType, method.Parameters[i].ParameterType, TypeComparisonMode.Exact))
                        {
                            match = false;
                            break;
                        }
                    }
                    if (!match)
                        continue;

                    if (extraParameters != 0)
                    {
                        if (m.Parameters[m.Parameters.Count - 2].ParameterType.FullName != "System.Object")
                            continue;
                        if (m.Parameters[m.Parameters.Count - 1].ParameterType.FullName != "System.Object&")
                            continue;
                    }

                    // The attribute is marked together with the factory method it names.
                    MarkCustomAttribute(attr);
                    MarkMethod(m);
                }
            }
        }
    }
}
