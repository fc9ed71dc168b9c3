// Stand-in for the old Mono linker library (Mono.Linker.Steps): written from its callers in src/, with only the members they use.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;

namespace Mono.Linker.Steps
{
    // Removes from the linked assemblies what MarkStep did not mark:
    // - a linked assembly with nothing marked (neither a module nor a type) gets the action Delete;
    // - a linked facade (only type forwarders) with nothing marked is kept when KeepTypeForwarderOnlyAssemblies is
    //   set or when a written assembly still refers to a type through it, else deleted; its forwarders to unmarked
    //   types are removed;
    // - in the others: unmarked types, fields and methods (ShouldRemove), properties and events left without
    //   accessors, interface implementations of unmarked interfaces, custom attributes that MarkStep did not mark
    //   (each instance is decided on its own), forwarders to unmarked types;
    // - then, in every written linked or saved assembly, the assembly references nothing uses any more
    //   (ReferenceRemoved), and the unused module references (the one caller asks for them: cleanupModules is true).
    // Copied assemblies are written as they were read, so they are left alone. ElementRemoved is called for removed
    // types (and their nested types), fields, methods, properties, events and forwarders, before they are detached.
    public class SweepStep : BaseStep
    {
        public SweepStep(bool cleanupModules)
        {
        }

        protected override void Process()
        {
            var assemblies = Context.GetAssemblies();
            var swept = new List<AssemblyDefinition>();
            var facades = new List<AssemblyDefinition>();
            foreach (var assembly in assemblies.Where(a => IsLinked(GetAction(a))))
            {
                if (IsMarked(assembly))
                    swept.Add(assembly);
                else if (IsFacade(assembly))
                    facades.Add(assembly);
                else
                    Annotations.SetAction(assembly, AssemblyAction.Delete);
            }

            // What needs resolving (attribute constructors, interfaces, forwarders' targets) is swept first:
            // a type or method removed from its module no longer resolves.
            foreach (var assembly in swept)
                SweepCustomAttributesAndInterfaces(assembly);
            foreach (var module in swept.Concat(facades).SelectMany(a => a.Modules))
                SweepExportedTypes(module);
            foreach (var module in swept.SelectMany(a => a.Modules))
                SweepTypes(module.Types);

            var uses = new Dictionary<AssemblyDefinition, ReferenceCollector>();
            ReferenceCollector UsesOf(AssemblyDefinition assembly)
            {
                if (!uses.TryGetValue(assembly, out var collector))
                    uses[assembly] = collector = ReferenceCollector.Collect(assembly);
                return collector;
            }

            if (!Context.KeepTypeForwarderOnlyAssemblies)
            {
                // A facade is deleted when no written assembly (other facades included, until they go too) refers to it.
                var removed = true;
                while (removed)
                {
                    removed = false;
                    foreach (var facade in facades.Where(f => GetAction(f) != AssemblyAction.Delete))
                    {
                        var used = assemblies.Any(a => a != facade && IsWritten(GetAction(a)) && References(a, facade.Name.Name) && UsesOf(a).AssemblyNames.Contains(facade.Name.Name));
                        if (!used)
                        {
                            Annotations.SetAction(facade, AssemblyAction.Delete);
                            removed = true;
                        }
                    }
                }
            }

            foreach (var assembly in assemblies)
            {
                var action = GetAction(assembly);
                if (IsLinked(action) || action == AssemblyAction.Save)
                    SweepReferences(assembly, UsesOf(assembly));
            }
        }

        protected virtual bool ShouldRemove<T>(T element) where T : IMetadataTokenProvider
        {
            return !Annotations.IsMarked(element);
        }

        protected virtual void ReferenceRemoved(AssemblyDefinition assembly, AssemblyNameReference reference)
        {
        }

        protected virtual void ElementRemoved(IMetadataTokenProvider element)
        {
        }

        protected virtual void SweepMethods(Collection<MethodDefinition> methods)
        {
            for (var i = methods.Count - 1; i >= 0; i--)
            {
                var method = methods[i];
                if (!ShouldRemove(method))
                    continue;

                ElementRemoved(method);
                methods.RemoveAt(i);
            }
        }

        void SweepCustomAttributesAndInterfaces(AssemblyDefinition assembly)
        {
            SweepCustomAttributes(assembly);
            foreach (var module in assembly.Modules)
            {
                SweepCustomAttributes(module);
                foreach (var type in module.GetTypes())
                {
                    if (type.FullName == "<Module>" || !ShouldRemove(type))
                        SweepCustomAttributesAndInterfaces(type);
                }
            }
        }

        void SweepCustomAttributesAndInterfaces(TypeDefinition type)
        {
            if (type.HasInterfaces)
            {
                var interfaces = type.Interfaces;
                for (var i = interfaces.Count - 1; i >= 0; i--)
                {
                    var interfaceType = Context.Resolve(interfaces[i].InterfaceType);
                    if (interfaceType != null && IsLinked(GetAction(interfaceType.Module.Assembly)) && ShouldRemove(interfaceType))
                        interfaces.RemoveAt(i);
                }
            }

            SweepCustomAttributes(type);
            SweepGenericParameters(type);
            foreach (var implementation in type.Interfaces)
                SweepCustomAttributes(implementation);
            foreach (var field in type.Fields)
                SweepCustomAttributes(field);
            foreach (var method in type.Methods)
            {
                SweepCustomAttributes(method);
                SweepCustomAttributes(method.MethodReturnType);
                foreach (var parameter in method.Parameters)
                    SweepCustomAttributes(parameter);
                SweepGenericParameters(method);
            }

            foreach (var property in type.Properties)
                SweepCustomAttributes(property);
            foreach (var @event in type.Events)
                SweepCustomAttributes(@event);
        }

        // Removed types are reported (with their nested types) before they are detached, while they still know their module.
        void SweepTypes(Collection<TypeDefinition> types)
        {
            for (var i = types.Count - 1; i >= 0; i--)
            {
                var type = types[i];
                if (type.FullName == "<Module>" || !ShouldRemove(type))
                {
                    SweepType(type);
                    continue;
                }

                ReportRemoved(type);
                types.RemoveAt(i);
            }
        }

        void ReportRemoved(TypeDefinition type)
        {
            ElementRemoved(type);
            foreach (var nested in type.NestedTypes)
                ReportRemoved(nested);
        }

        void SweepType(TypeDefinition type)
        {
            if (type.HasNestedTypes)
                SweepTypes(type.NestedTypes);

            if (type.HasFields)
            {
                var fields = type.Fields;
                for (var i = fields.Count - 1; i >= 0; i--)
                {
                    if (!ShouldRemove(fields[i]))
                        continue;

                    ElementRemoved(fields[i]);
                    fields.RemoveAt(i);
                }
            }

            if (type.HasMethods)
                SweepMethods(type.Methods);

            if (type.HasProperties || type.HasEvents)
                SweepPropertiesAndEvents(type);
        }

        // Accessors that are no longer methods of the type are dropped; a property or event left without any goes.
        void SweepPropertiesAndEvents(TypeDefinition type)
        {
            var methods = new HashSet<MethodDefinition>(type.Methods);
            MethodDefinition Kept(MethodDefinition method) => method != null && methods.Contains(method) ? method : null;

            var properties = type.Properties;
            for (var i = properties.Count - 1; i >= 0; i--)
            {
                var property = properties[i];
                property.GetMethod = Kept(property.GetMethod);
                property.SetMethod = Kept(property.SetMethod);
                RemoveMissing(property.HasOtherMethods ? property.OtherMethods : null, methods);
                if (property.GetMethod != null || property.SetMethod != null || property.HasOtherMethods)
                    continue;

                ElementRemoved(property);
                properties.RemoveAt(i);
            }

            var events = type.Events;
            for (var i = events.Count - 1; i >= 0; i--)
            {
                var @event = events[i];
                @event.AddMethod = Kept(@event.AddMethod);
                @event.RemoveMethod = Kept(@event.RemoveMethod);
                @event.InvokeMethod = Kept(@event.InvokeMethod);
                RemoveMissing(@event.HasOtherMethods ? @event.OtherMethods : null, methods);
                if (@event.AddMethod != null || @event.RemoveMethod != null || @event.InvokeMethod != null || @event.HasOtherMethods)
                    continue;

                ElementRemoved(@event);
                events.RemoveAt(i);
            }
        }

        static void RemoveMissing(Collection<MethodDefinition> accessors, HashSet<MethodDefinition> methods)
        {
            if (accessors == null)
                return;

            for (var i = accessors.Count - 1; i >= 0; i--)
            {
                if (!methods.Contains(accessors[i]))
                    accessors.RemoveAt(i);
            }
        }

        void SweepGenericParameters(IGenericParameterProvider provider)
        {
            if (!provider.HasGenericParameters)
                return;

            foreach (var parameter in provider.GenericParameters)
            {
                SweepCustomAttributes(parameter);
                foreach (var constraint in parameter.Constraints)
                    SweepCustomAttributes(constraint);
            }
        }

        // An attribute whose constructor cannot be resolved is left as it is.
        void SweepCustomAttributes(ICustomAttributeProvider provider)
        {
            if (!provider.HasCustomAttributes)
                return;

            var attributes = provider.CustomAttributes;
            for (var i = attributes.Count - 1; i >= 0; i--)
            {
                var constructor = Context.Resolve(attributes[i].Constructor);
                if (constructor != null && !Annotations.IsMarked(attributes[i]))
                    attributes.RemoveAt(i);
            }
        }

        void SweepExportedTypes(ModuleDefinition module)
        {
            if (!module.HasExportedTypes)
                return;

            var exportedTypes = module.ExportedTypes;
            for (var i = exportedTypes.Count - 1; i >= 0; i--)
            {
                var exported = exportedTypes[i];
                TypeDefinition target;
                try
                {
                    target = exported.Resolve();
                }
                catch (AssemblyResolutionException)
                {
                    continue;
                }

                if (target == null || Annotations.IsMarked(target))
                    continue;

                ElementRemoved(exported);
                exportedTypes.RemoveAt(i);
            }
        }

        void SweepReferences(AssemblyDefinition assembly, ReferenceCollector uses)
        {
            foreach (var module in assembly.Modules)
            {
                var references = module.AssemblyReferences;
                for (var i = references.Count - 1; i >= 0; i--)
                {
                    var reference = references[i];
                    if (uses.AssemblyNames.Contains(reference.Name))
                        continue;

                    references.RemoveAt(i);
                    ReferenceRemoved(assembly, reference);
                }

                var moduleReferences = module.ModuleReferences;
                for (var i = moduleReferences.Count - 1; i >= 0; i--)
                {
                    if (!uses.ModuleNames.Contains(moduleReferences[i].Name))
                        moduleReferences.RemoveAt(i);
                }
            }
        }

        bool IsMarked(AssemblyDefinition assembly)
        {
            return Annotations.IsMarked(assembly) || assembly.Modules.Any(m => Annotations.IsMarked(m) || m.GetTypes().Any(t => t.FullName != "<Module>" && Annotations.IsMarked(t)));
        }

        static bool IsFacade(AssemblyDefinition assembly)
        {
            return assembly.Modules.Any(m => m.HasExportedTypes) && assembly.Modules.All(m => m.Types.All(t => t.FullName == "<Module>"));
        }

        static bool References(AssemblyDefinition assembly, string name)
        {
            return assembly.Modules.Any(m => m.AssemblyReferences.Any(r => r.Name == name));
        }

        AssemblyAction GetAction(AssemblyDefinition assembly)
        {
            return Annotations.HasAction(assembly) ? Annotations.GetAction(assembly) : AssemblyAction.Skip;
        }

        static bool IsLinked(AssemblyAction action)
        {
            return action == AssemblyAction.Link || action == AssemblyAction.AddBypassNGen || action == AssemblyAction.AddBypassNGenUsed;
        }

        static bool IsWritten(AssemblyAction action)
        {
            return IsLinked(action) || action == AssemblyAction.Copy || action == AssemblyAction.Save;
        }

        // The assemblies and modules that what is left of an assembly refers to: the scopes of the type references
        // in its signatures, bodies, attribute constructors and forwarders. (Attribute arguments and security
        // declarations name their types by string.)
        class ReferenceCollector
        {
            public HashSet<string> AssemblyNames { get; } = new HashSet<string>();

            public HashSet<string> ModuleNames { get; } = new HashSet<string>();

            public static ReferenceCollector Collect(AssemblyDefinition assembly)
            {
                var collector = new ReferenceCollector();
                collector.Attributes(assembly);
                foreach (var module in assembly.Modules)
                {
                    collector.Attributes(module);
                    foreach (var type in module.Types)
                        collector.Type(type);
                    foreach (var exported in module.ExportedTypes)
                        collector.Scope(exported.Scope);
                }

                return collector;
            }

            void Scope(IMetadataScope scope)
            {
                switch (scope)
                {
                    case ModuleDefinition _:
                        break;
                    case AssemblyNameReference assembly:
                        AssemblyNames.Add(assembly.Name);
                        break;
                    case ModuleReference module:
                        ModuleNames.Add(module.Name);
                        break;
                }
            }

            void TypeReference(TypeReference type)
            {
                switch (type)
                {
                    case null:
                    case TypeDefinition _:
                    case GenericParameter _:
                        return;
                    case GenericInstanceType instance:
                        TypeReference(instance.ElementType);
                        foreach (var argument in instance.GenericArguments)
                            TypeReference(argument);
                        return;
                    case FunctionPointerType function:
                        TypeReference(function.ReturnType);
                        foreach (var parameter in function.Parameters)
                            TypeReference(parameter.ParameterType);
                        return;
                    case IModifierType modifier:
                        TypeReference(modifier.ModifierType);
                        TypeReference(modifier.ElementType);
                        return;
                    case TypeSpecification specification:
                        TypeReference(specification.ElementType);
                        return;
                }

                while (type.DeclaringType != null)
                    type = type.DeclaringType;
                Scope(type.Scope);
            }

            void MethodReference(MethodReference method)
            {
                if (method is GenericInstanceMethod instance)
                {
                    foreach (var argument in instance.GenericArguments)
                        TypeReference(argument);
                    method = instance.ElementMethod;
                }

                if (method is MethodDefinition)
                    return;

                TypeReference(method.DeclaringType);
                TypeReference(method.ReturnType);
                foreach (var parameter in method.Parameters)
                    TypeReference(parameter.ParameterType);
            }

            void FieldReference(FieldReference field)
            {
                if (field is FieldDefinition)
                    return;

                TypeReference(field.DeclaringType);
                TypeReference(field.FieldType);
            }

            void Attributes(ICustomAttributeProvider provider)
            {
                if (!provider.HasCustomAttributes)
                    return;

                foreach (var attribute in provider.CustomAttributes)
                {
                    TypeReference(attribute.AttributeType);
                    MethodReference(attribute.Constructor);
                }
            }

            void GenericParameters(IGenericParameterProvider provider)
            {
                if (!provider.HasGenericParameters)
                    return;

                foreach (var parameter in provider.GenericParameters)
                {
                    Attributes(parameter);
                    foreach (var constraint in parameter.Constraints)
                    {
                        TypeReference(constraint.ConstraintType);
                        Attributes(constraint);
                    }
                }
            }

            void Type(TypeDefinition type)
            {
                TypeReference(type.BaseType);
                Attributes(type);
                GenericParameters(type);
                foreach (var implementation in type.Interfaces)
                {
                    TypeReference(implementation.InterfaceType);
                    Attributes(implementation);
                }

                foreach (var field in type.Fields)
                {
                    TypeReference(field.FieldType);
                    Attributes(field);
                }

                foreach (var method in type.Methods)
                    Method(method);

                foreach (var property in type.Properties)
                {
                    TypeReference(property.PropertyType);
                    foreach (var parameter in property.Parameters)
                        TypeReference(parameter.ParameterType);
                    Attributes(property);
                }

                foreach (var @event in type.Events)
                {
                    TypeReference(@event.EventType);
                    Attributes(@event);
                }

                foreach (var nested in type.NestedTypes)
                    Type(nested);
            }

            void Method(MethodDefinition method)
            {
                TypeReference(method.ReturnType);
                Attributes(method);
                Attributes(method.MethodReturnType);
                GenericParameters(method);
                foreach (var parameter in method.Parameters)
                {
                    TypeReference(parameter.ParameterType);
                    Attributes(parameter);
                }

                foreach (var overridden in method.Overrides)
                    MethodReference(overridden);

                if (method.HasPInvokeInfo && method.PInvokeInfo.Module != null)
                    ModuleNames.Add(method.PInvokeInfo.Module.Name);

                if (!method.HasBody)
                    return;

                var body = method.Body;
                foreach (var variable in body.Variables)
                    TypeReference(variable.VariableType);
                foreach (var handler in body.ExceptionHandlers)
                    TypeReference(handler.CatchType);
                foreach (var instruction in body.Instructions)
                {
                    switch (instruction.Operand)
                    {
                        case TypeReference type:
                            TypeReference(type);
                            break;
                        case MethodReference called:
                            MethodReference(called);
                            break;
                        case FieldReference field:
                            FieldReference(field);
                            break;
                        case CallSite site:
                            TypeReference(site.ReturnType);
                            foreach (var parameter in site.Parameters)
                                TypeReference(parameter.ParameterType);
                            break;
                    }
                }
            }
        }
    }
}
