// Stand-in for the old Mono linker library (Mono.Linker.Steps): written from its callers in src/, with only the members they use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps
{
    // Marks what is reachable from the roots: what earlier steps marked in linked assemblies, and everything in
    // copied/saved ones. Types and methods go through a worklist; fields, properties, events and custom attributes are
    // handled when they are reached. The object being processed is on top of the tracer's stack, so each
    // Annotations.Mark records "FROM needs TO".
    // Virtual methods: an override (or interface implementation, as recorded by TypeMapStep) in a marked type is
    // marked when its base method is marked, or when the base method lives in an assembly that is not linked.
    // Types that are preserved (TypePreserve) but not marked get their preservation applied once they are used.
    public class MarkStep : IStep
    {
        protected LinkContext _context;

        readonly Queue<TypeDefinition> _typeQueue = new Queue<TypeDefinition>();
        readonly Queue<MethodDefinition> _methodQueue = new Queue<MethodDefinition>();
        readonly HashSet<IMetadataTokenProvider> _seen = new HashSet<IMetadataTokenProvider>();
        readonly HashSet<AssemblyDefinition> _scopesDone = new HashSet<AssemblyDefinition>();
        readonly List<DeferredAttribute> _deferredAttributes = new List<DeferredAttribute>();

        static readonly Regex DebuggerDisplayExpression = new Regex(@"\{([^{}]+)\}", RegexOptions.Compiled);

        public MarkStep()
        {
        }

        AnnotationStore Annotations => _context.Annotations;

        Tracer Tracer => _context.Tracer;

        public virtual void Process(LinkContext context)
        {
            _context = context;
            _typeQueue.Clear();
            _methodQueue.Clear();
            _seen.Clear();
            _scopesDone.Clear();
            _deferredAttributes.Clear();

            Initialize();
            ProcessQueue();
        }

        void Initialize()
        {
            foreach (var assembly in _context.GetAssemblies())
            {
                var action = GetAction(assembly);
                if (action == AssemblyAction.Copy || action == AssemblyAction.Save)
                {
                    Tracer.Push(assembly, false);
                    MarkEntireAssembly(assembly);
                    Tracer.Pop();
                }
                else if (IsLinked(action))
                {
                    InitializeAssembly(assembly);
                }
            }
        }

        void MarkEntireAssembly(AssemblyDefinition assembly)
        {
            foreach (var module in assembly.Modules)
            {
                MarkScope(module);
                foreach (var type in module.GetTypes())
                {
                    MarkType(type);
                    foreach (var field in type.Fields)
                        MarkField(field);
                    foreach (var method in type.Methods)
                    {
                        Annotations.SetAction(method, MethodAction.ForceParse);
                        MarkMethod(method);
                    }

                    foreach (var property in type.Properties)
                        MarkPropertyOnly(property);
                    foreach (var @event in type.Events)
                        MarkEvent(@event);
                }

                foreach (var exported in module.ExportedTypes)
                {
                    var target = ResolveExportedType(exported);
                    if (target != null)
                        MarkType(target);
                }
            }
        }

        // Roots of a linked assembly: what the resolve steps marked.
        void InitializeAssembly(AssemblyDefinition assembly)
        {
            foreach (var module in assembly.Modules)
            {
                if (Annotations.IsMarked(module))
                    MarkScope(module);

                foreach (var type in module.GetTypes())
                {
                    if (Annotations.IsMarked(type))
                        MarkType(type);
                    foreach (var field in type.Fields)
                    {
                        if (Annotations.IsMarked(field))
                            MarkField(field);
                    }

                    foreach (var method in type.Methods)
                    {
                        if (Annotations.IsMarked(method))
                            MarkMethod(method);
                    }

                    foreach (var property in type.Properties)
                    {
                        if (Annotations.IsMarked(property))
                            MarkProperty(property);
                    }

                    foreach (var @event in type.Events)
                    {
                        if (Annotations.IsMarked(@event))
                            MarkEvent(@event);
                    }
                }
            }
        }

        void ProcessQueue()
        {
            while (true)
            {
                while (_typeQueue.Count > 0 || _methodQueue.Count > 0)
                {
                    while (_typeQueue.Count > 0)
                        ProcessType(_typeQueue.Dequeue());

                    if (_methodQueue.Count > 0)
                    {
                        var method = _methodQueue.Dequeue();
                        Annotations.Processed(method);
                        ProcessMethod(method);
                    }
                }

                DoAdditionalProcessing();
                if (_typeQueue.Count > 0 || _methodQueue.Count > 0)
                    continue;

                var marked = MarkDeferredAttributes();
                marked |= MarkScopesMarkedElsewhere();
                if (!marked && _typeQueue.Count == 0 && _methodQueue.Count == 0)
                    break;
            }
        }

        // A module marked directly (e.g. by a step's extension) gets its <Module> type and top-level attributes handled too.
        bool MarkScopesMarkedElsewhere()
        {
            var marked = false;
            foreach (var assembly in _context.GetAssemblies())
            {
                if (_scopesDone.Contains(assembly))
                    continue;

                var module = assembly.Modules.FirstOrDefault(m => Annotations.IsMarked(m));
                if (module == null)
                    continue;

                MarkScope(module);
                marked = true;
            }

            return marked;
        }

        protected virtual void DoAdditionalProcessing()
        {
        }

        protected virtual void DoAdditionalTypeProcessing(TypeDefinition type)
        {
        }

        protected virtual void DoAdditionalMethodProcessing(MethodDefinition method)
        {
        }

        protected virtual void HandleUnresolvedType(TypeReference reference)
        {
            if (!_context.IgnoreUnresolved)
                throw new ResolutionException(reference);
            _context.LogMessage(MessageImportance.High, "Ignoring unresolved type {0}", reference.FullName);
        }

        protected virtual void HandleUnresolvedMethod(MethodReference reference)
        {
            if (!_context.IgnoreUnresolved)
                throw new ResolutionException(reference);
            _context.LogMessage(MessageImportance.High, "Ignoring unresolved method {0}", reference.FullName);
        }

        protected virtual bool ShouldParseMethodBody(MethodDefinition method)
        {
            if (!method.HasBody)
                return false;

            return Annotations.GetAction(method) == MethodAction.ForceParse || IsLinked(GetAction(method.Module.Assembly));
        }

        protected virtual bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider)
        {
            if (!_context.KeepUsedAttributeTypesOnly)
                return true;

            // The runtime reads these two, whether or not anything else uses their types.
            var name = ca.AttributeType.FullName;
            if (name == "System.ThreadStaticAttribute" || name == "System.ContextStaticAttribute")
                return true;

            var type = ResolveTypeDefinition(ca.AttributeType);
            return type != null && Annotations.IsMarked(type);
        }

        protected virtual bool ShouldMarkTopLevelCustomAttribute(AttributeProviderPair app, MethodDefinition resolvedConstructor)
        {
            return ShouldMarkCustomAttribute(app.Attribute, app.Provider);
        }

        protected virtual void MarkMethods(TypeDefinition type)
        {
            foreach (var method in type.Methods)
                MarkMethod(method);
        }

        protected virtual void ProcessMethod(MethodDefinition method)
        {
            Tracer.Push(method, false);

            MarkType(method.DeclaringType);
            MarkCustomAttributes(method, method);
            MarkSecurityDeclarations(method);
            MarkType(method.ReturnType);
            MarkCustomAttributes(method.MethodReturnType, method);
            foreach (var parameter in method.Parameters)
            {
                MarkType(parameter.ParameterType);
                MarkCustomAttributes(parameter, method);
            }

            MarkGenericParameters(method, method);

            foreach (var overridden in method.Overrides)
                MarkMethod(overridden);
            MarkBaseMethods(method);
            MarkAccessorOwners(method);

            if (ShouldParseMethodBody(method))
                MarkMethodBody(method.Body);

            DoAdditionalMethodProcessing(method);

            if (method.IsVirtual)
            {
                var overrides = Annotations.GetOverrides(method);
                if (overrides != null)
                {
                    foreach (var @override in overrides)
                    {
                        if (Annotations.IsMarked(@override.DeclaringType))
                            MarkMethod(@override);
                    }
                }
            }

            Tracer.Pop();
        }

        // A type named by a string literal passed to System.Type.GetType(string, ...) is kept.
        protected virtual void MarkThingsUsedViaReflection(MethodBody body)
        {
            var instructions = body.Instructions;
            for (var i = 0; i < instructions.Count; i++)
            {
                var instruction = instructions[i];
                if (instruction.OpCode.Code != Code.Call && instruction.OpCode.Code != Code.Callvirt)
                    continue;

                var called = instruction.Operand as MethodReference;
                if (called == null || called.Name != "GetType" || called.DeclaringType.FullName != "System.Type" || !called.HasParameters || called.Parameters[0].ParameterType.MetadataType != MetadataType.String)
                    continue;

                // The string is the first argument: it is loaded right before the loads of the other arguments.
                var first = i - called.Parameters.Count;
                if (first < 0 || instructions[first].OpCode.Code != Code.Ldstr)
                    continue;

                // Each other argument must be a single load (ldc, ldarg, ldloc, ldnull...).
                var simpleLoads = true;
                for (var j = first + 1; j < i; j++)
                {
                    var opCode = instructions[j].OpCode;
                    if (opCode.StackBehaviourPop != StackBehaviour.Pop0 || opCode.StackBehaviourPush == StackBehaviour.Push0)
                        simpleLoads = false;
                }

                if (!simpleLoads)
                    continue;

                var type = FindTypeByReflectionName((string)instructions[first].Operand, body.Method.Module);
                if (type != null)
                    MarkType(type);
                else
                    _context.LogMessage(MessageImportance.Low, "No type found for the name \"{0}\" given to Type.GetType in {1}", instructions[first].Operand, body.Method.FullName);
            }
        }

        protected TypeDefinition ResolveTypeDefinition(TypeReference type)
        {
            return type == null ? null : _context.Resolve(type);
        }

        protected TypeDefinition MarkType(TypeReference reference)
        {
            switch (reference)
            {
                case null:
                case GenericParameter _:
                    return null;
                case GenericInstanceType instance:
                    MarkGenericArguments(instance, ResolveTypeDefinition(instance.ElementType));
                    return MarkType(instance.ElementType);
                // The Mono linker's MarkType returns null for a function pointer without marking
                // anything, while this stub marks its return and parameter types.
                case FunctionPointerType function:
                    MarkType(function.ReturnType);
                    foreach (var parameter in function.Parameters)
                        MarkType(parameter.ParameterType);
                    return null;
                case IModifierType modifier:
                    MarkType(modifier.ModifierType);
                    return MarkType(modifier.ElementType);
                case TypeSpecification specification:
                    return MarkType(specification.ElementType);
            }

            var type = ResolveTypeDefinition(reference);
            if (type == null)
            {
                HandleUnresolvedType(reference);
                return null;
            }

            // This stub queues the type for ProcessType and returns the definition on every call.
            // The Mono linker processes the type inside MarkType and returns null once that type
            // has already been processed.
            Annotations.Mark(type);
            if (_seen.Add(type))
                _typeQueue.Enqueue(type);
            return type;
        }

        protected MethodDefinition MarkMethod(MethodReference reference)
        {
            if (reference == null)
                return null;

            if (reference is GenericInstanceMethod instance)
                MarkGenericArguments(instance, ResolveMethodDefinition(instance.ElementMethod));

            // Get/Set/Address/.ctor of arrays have no definition.
            var declaringType = reference.DeclaringType;
            // The Mono linker returns null here without marking the array type, while this stub
            // marks it, which through TypeSpecification marks its element type.
            if (declaringType is ArrayType)
            {
                MarkType(declaringType);
                return null;
            }

            if (declaringType is GenericInstanceType)
                MarkType(declaringType);

            var method = ResolveMethodDefinition(reference);
            if (method == null)
            {
                HandleUnresolvedMethod(reference);
                return null;
            }

            Annotations.Mark(method);
            if (Annotations.GetAction(method) == MethodAction.Nothing)
                Annotations.SetAction(method, MethodAction.Parse);
            if (_seen.Add(method))
                _methodQueue.Enqueue(method);
            return method;
        }

        protected FieldDefinition MarkField(FieldReference reference)
        {
            if (reference == null)
                return null;

            FieldDefinition field;
            try
            {
                field = MarkType(reference.DeclaringType) == null ? null : reference.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                field = null;
            }

            // This stub only logs an unresolved field, whatever IgnoreUnresolved is. The Mono
            // linker passes it to HandleUnresolvedField, which throws a ResolutionException unless
            // IgnoreUnresolved is set.
            if (field == null)
            {
                _context.LogMessage(MessageImportance.High, "Ignoring unresolved field {0}", reference.FullName);
                return null;
            }

            Annotations.Mark(field);
            if (!_seen.Add(field))
                return field;

            Tracer.Push(field, false);
            MarkType(field.DeclaringType);
            MarkType(field.FieldType);
            MarkCustomAttributes(field, field);
            Tracer.Pop();
            return field;
        }

        protected void MarkProperty(PropertyDefinition prop)
        {
            MarkPropertyOnly(prop);
            MarkMethod(prop.GetMethod);
            MarkMethod(prop.SetMethod);
        }

        // A `new()` constraint lets the generic code create the argument: its default constructor is used.
        void MarkGenericArguments(IGenericInstance instance, IGenericParameterProvider definition)
        {
            for (var i = 0; i < instance.GenericArguments.Count; i++)
            {
                var argument = MarkType(instance.GenericArguments[i]);
                if (definition != null && i < definition.GenericParameters.Count && definition.GenericParameters[i].HasDefaultConstructorConstraint)
                    MarkDefaultConstructor(argument);
            }
        }

        protected void MarkDefaultConstructor(TypeDefinition type)
        {
            if (type == null)
                return;

            var constructor = type.Methods.FirstOrDefault(m => m.IsConstructor && !m.IsStatic && !m.HasParameters);
            if (constructor != null)
                MarkMethod(constructor);
        }

        protected void MarkCustomAttribute(CustomAttribute ca)
        {
            if (Annotations.IsMarked(ca))
                return;

            Annotations.Mark(ca);
            MarkMethod(ca.Constructor);
            var attributeType = MarkType(ca.AttributeType);

            try
            {
                foreach (var argument in ca.ConstructorArguments)
                    MarkAttributeArgument(argument);

                foreach (var named in ca.Properties)
                {
                    var property = FindInHierarchy(attributeType, t => t.Properties.FirstOrDefault(p => p.Name == named.Name));
                    if (property != null)
                    {
                        MarkPropertyOnly(property);
                        MarkMethod(property.SetMethod);
                    }

                    MarkAttributeArgument(named.Argument);
                }

                foreach (var named in ca.Fields)
                {
                    MarkField(FindInHierarchy(attributeType, t => t.Fields.FirstOrDefault(f => f.Name == named.Name)));
                    MarkAttributeArgument(named.Argument);
                }
            }
            catch (AssemblyResolutionException e)
            {
                // The arguments' blob names an enum of an assembly that cannot be found.
                _context.LogMessage(MessageImportance.High, "Could not read the arguments of the attribute {0}: {1}", ca.AttributeType.FullName, e.Message);
            }
        }

        void MarkAttributeArgument(CustomAttributeArgument argument)
        {
            MarkType(argument.Type);
            switch (argument.Value)
            {
                case TypeReference type:
                    MarkType(type);
                    break;
                case CustomAttributeArgument boxed:
                    MarkAttributeArgument(boxed);
                    break;
                case CustomAttributeArgument[] array:
                    foreach (var item in array)
                        MarkAttributeArgument(item);
                    break;
            }
        }

        // Attributes of a copied/saved assembly are all kept; others go through ShouldMarkCustomAttribute and, with
        // KeepUsedAttributeTypesOnly, are asked again once nothing else is left to mark.
        void MarkCustomAttributes(ICustomAttributeProvider provider, IMetadataTokenProvider owner)
        {
            if (!provider.HasCustomAttributes)
                return;

            var copied = IsCopied(GetAction(ModuleOf(owner).Assembly));
            foreach (var ca in provider.CustomAttributes)
            {
                if (ca.AttributeType.FullName == "System.Runtime.CompilerServices.PreserveDependencyAttribute" && provider is IMemberDefinition member)
                    MarkPreservedDependency(ca, member);

                if (copied || ShouldMarkCustomAttribute(ca, provider))
                    MarkCustomAttribute(ca);
                else if (_context.KeepUsedAttributeTypesOnly)
                    _deferredAttributes.Add(new DeferredAttribute(ca, provider, owner, false));
            }
        }

        // [PreserveDependency("Name(Param.Type, ...)", "Type", "Assembly")]: the runtime uses the named methods (the ones of
        // that name, generic arity "`N" and, when given, parameter types) or field of the named type, else of the member's
        // own type, looked for in the named assembly, else in the member's own (and the core library).
        void MarkPreservedDependency(CustomAttribute ca, IMemberDefinition member)
        {
            var arguments = ca.ConstructorArguments.Select(a => (string)a.Value).ToList();
            var type = arguments.Count < 2 ? member as TypeDefinition ?? member.DeclaringType
                : FindTypeByReflectionName(arguments.Count < 3 ? arguments[1] : arguments[1] + ", " + arguments[2], ((MemberReference)member).Module);
            var open = arguments[0].IndexOf('(');
            var name = open < 0 ? arguments[0] : arguments[0].Substring(0, open);
            var parameters = open < 0 ? null : arguments[0].Substring(open + 1).TrimEnd(')').Replace(" ", "");
            var methods = type?.Methods.Where(m => (m.HasGenericParameters ? m.Name + "`" + m.GenericParameters.Count : m.Name) == name
                && (parameters == null || string.Join(",", m.Parameters.Select(p => p.ParameterType.FullName)) == parameters)).ToList() ?? new List<MethodDefinition>();
            foreach (var method in methods)
                MarkMethod(method);

            if (methods.Count == 0 && MarkField(type?.Fields.FirstOrDefault(f => f.Name == name)) == null)
                _context.LogMessage(MessageImportance.Low, "No member found for the PreserveDependency \"{0}\" of {1}", string.Join(", ", arguments), member.FullName);
        }

        bool MarkDeferredAttributes()
        {
            var marked = false;
            for (var i = _deferredAttributes.Count - 1; i >= 0; i--)
            {
                var deferred = _deferredAttributes[i];
                if (Annotations.IsMarked(deferred.Attribute))
                {
                    _deferredAttributes.RemoveAt(i);
                    continue;
                }

                var mark = deferred.TopLevel
                    ? ShouldMarkTopLevelCustomAttribute(new AttributeProviderPair(deferred.Attribute, deferred.Provider), ResolveMethodDefinition(deferred.Attribute.Constructor))
                    : ShouldMarkCustomAttribute(deferred.Attribute, deferred.Provider);
                if (!mark)
                    continue;

                _deferredAttributes.RemoveAt(i);
                Tracer.Push(deferred.Owner, false);
                MarkCustomAttribute(deferred.Attribute);
                Tracer.Pop();
                marked = true;
            }

            return marked;
        }

        // The module and assembly of everything marked are marked; the first time, the <Module> type (its static
        // constructor runs when the module loads) and the assembly- and module-level attributes are handled.
        void MarkScope(ModuleDefinition module)
        {
            if (!Annotations.IsMarked(module))
                Annotations.Mark(module);

            var assembly = module.Assembly;
            if (assembly == null)
                return;

            if (!Annotations.IsMarked(assembly))
                Annotations.Mark(assembly);

            if (!_scopesDone.Add(assembly))
                return;

            Tracer.Push(assembly, false);
            foreach (var m in assembly.Modules)
            {
                var moduleType = m.Types.FirstOrDefault(t => t.FullName == "<Module>");
                if (moduleType != null)
                    MarkType(moduleType);
            }

            var copied = IsCopied(GetAction(assembly));
            var providers = new List<ICustomAttributeProvider> { assembly };
            providers.AddRange(assembly.Modules);
            foreach (var provider in providers)
            {
                if (!provider.HasCustomAttributes)
                    continue;

                foreach (var ca in provider.CustomAttributes)
                {
                    if (copied)
                    {
                        MarkCustomAttribute(ca);
                        continue;
                    }

                    var constructor = ResolveMethodDefinition(ca.Constructor);
                    if (constructor == null)
                    {
                        HandleUnresolvedMethod(ca.Constructor);
                        continue;
                    }

                    if (ShouldMarkTopLevelCustomAttribute(new AttributeProviderPair(ca, provider), constructor))
                        MarkCustomAttribute(ca);
                    else if (_context.KeepUsedAttributeTypesOnly)
                        _deferredAttributes.Add(new DeferredAttribute(ca, provider, assembly, true));
                }
            }

            MarkSecurityDeclarations(assembly);
            Tracer.Pop();
        }

        void ProcessType(TypeDefinition type)
        {
            Annotations.Processed(type);
            Tracer.Push(type, false);

            MarkScope(type.Module);
            MarkType(type.BaseType);
            MarkType(type.DeclaringType);
            MarkCustomAttributes(type, type);
            MarkSecurityDeclarations(type);
            MarkGenericParameters(type, type);

            foreach (var implementation in type.Interfaces)
            {
                MarkType(implementation.InterfaceType);
                MarkCustomAttributes(implementation, type);
            }

            var baseName = type.BaseType?.FullName;
            if (baseName == "System.MulticastDelegate" || baseName == "System.Delegate")
                MarkMethods(type);

            MarkMethod(type.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic));

            // Enums keep all their fields; value types and classes with sequential or explicit layout their instance fields.
            if (type.IsEnum)
            {
                foreach (var field in type.Fields)
                    MarkField(field);
            }
            else if (type.IsValueType || !type.IsAutoLayout)
            {
                foreach (var field in type.Fields)
                {
                    if (!field.IsStatic)
                        MarkField(field);
                }
            }

            var preserve = Annotations.GetPreserve(type);
            if (preserve == TypePreserve.All || preserve == TypePreserve.Fields)
            {
                foreach (var field in type.Fields)
                    MarkField(field);
            }

            if (preserve == TypePreserve.All || preserve == TypePreserve.Methods)
                MarkMethods(type);

            var conditionalMembers = ConditionalMembers.Get(Annotations, type);
            if (conditionalMembers != null)
            {
                foreach (var member in conditionalMembers)
                    MarkMember(member);
            }

            foreach (var method in type.Methods)
            {
                if (method.IsVirtual && IsOverrideToKeep(method))
                    MarkMethod(method);
            }

            if (_context.KeepMembersForDebugger)
                MarkDebuggerMembers(type);

            DoAdditionalTypeProcessing(type);
            Tracer.Pop();
        }

        bool IsOverrideToKeep(MethodDefinition method)
        {
            var baseMethods = Annotations.GetBaseMethods(method);
            if (baseMethods == null)
                return false;

            var linked = IsLinked(GetAction(method.Module.Assembly));
            foreach (var baseMethod in baseMethods)
            {
                // Code that is not linked may call it through the base method without anything here showing it.
                if (Annotations.IsMarked(baseMethod) || linked && !IsLinked(GetAction(baseMethod.Module.Assembly)))
                    return true;
            }

            return false;
        }

        // Base class methods of a marked override are kept (interface methods only for overrides in interfaces).
        void MarkBaseMethods(MethodDefinition method)
        {
            var baseMethods = Annotations.GetBaseMethods(method);
            if (baseMethods == null)
                return;

            foreach (var baseMethod in baseMethods)
            {
                if (baseMethod.DeclaringType.IsInterface && !method.DeclaringType.IsInterface)
                    continue;
                MarkMethod(baseMethod);
            }
        }

        // A marked accessor keeps its property or event.
        void MarkAccessorOwners(MethodDefinition method)
        {
            var type = method.DeclaringType;
            if ((method.IsGetter || method.IsSetter || method.IsOther) && type.HasProperties)
            {
                foreach (var property in type.Properties)
                {
                    if (property.GetMethod == method || property.SetMethod == method || property.HasOtherMethods && property.OtherMethods.Contains(method))
                        MarkPropertyOnly(property);
                }
            }

            if ((method.IsAddOn || method.IsRemoveOn || method.IsFire || method.IsOther) && type.HasEvents)
            {
                foreach (var @event in type.Events)
                {
                    if (@event.AddMethod == method || @event.RemoveMethod == method || @event.InvokeMethod == method || @event.HasOtherMethods && @event.OtherMethods.Contains(method))
                        MarkEvent(@event);
                }
            }
        }

        void MarkMethodBody(MethodBody body)
        {
            foreach (var variable in body.Variables)
                MarkType(variable.VariableType);

            foreach (var handler in body.ExceptionHandlers)
                MarkType(handler.CatchType);

            foreach (var instruction in body.Instructions)
            {
                switch (instruction.Operand)
                {
                    case TypeReference type:
                        MarkType(type);
                        break;
                    case MethodReference method:
                        MarkMethod(method);
                        break;
                    case FieldReference field:
                        MarkField(field);
                        break;
                    case CallSite site:
                        MarkType(site.ReturnType);
                        foreach (var parameter in site.Parameters)
                            MarkType(parameter.ParameterType);
                        break;
                }
            }

            MarkThingsUsedViaReflection(body);
        }

        void MarkPropertyOnly(PropertyDefinition property)
        {
            Annotations.Mark(property);
            if (!_seen.Add(property))
                return;

            Tracer.Push(property, false);
            MarkType(property.PropertyType);
            foreach (var parameter in property.Parameters)
                MarkType(parameter.ParameterType);
            MarkCustomAttributes(property, property);
            Tracer.Pop();
        }

        // An event keeps all its accessors.
        void MarkEvent(EventDefinition @event)
        {
            Annotations.Mark(@event);
            if (!_seen.Add(@event))
                return;

            Tracer.Push(@event, false);
            MarkType(@event.EventType);
            MarkCustomAttributes(@event, @event);
            MarkMethod(@event.AddMethod);
            MarkMethod(@event.RemoveMethod);
            MarkMethod(@event.InvokeMethod);
            Tracer.Pop();
        }

        void MarkMember(IMemberDefinition member)
        {
            switch (member)
            {
                case MethodDefinition method:
                    MarkMethod(method);
                    break;
                case FieldDefinition field:
                    MarkField(field);
                    break;
                case PropertyDefinition property:
                    MarkProperty(property);
                    break;
                case EventDefinition @event:
                    MarkEvent(@event);
                    break;
            }
        }

        void MarkGenericParameters(IGenericParameterProvider provider, IMetadataTokenProvider owner)
        {
            if (!provider.HasGenericParameters)
                return;

            foreach (var parameter in provider.GenericParameters)
            {
                MarkCustomAttributes(parameter, owner);
                foreach (var constraint in parameter.Constraints)
                {
                    MarkType(constraint.ConstraintType);
                    MarkCustomAttributes(constraint, owner);
                }
            }
        }

        void MarkSecurityDeclarations(ISecurityDeclarationProvider provider)
        {
            if (!provider.HasSecurityDeclarations)
                return;

            foreach (var declaration in provider.SecurityDeclarations)
            {
                foreach (var attribute in declaration.SecurityAttributes)
                {
                    MarkType(attribute.AttributeType);
                    foreach (var named in attribute.Properties.Concat(attribute.Fields))
                        MarkAttributeArgument(named.Argument);
                }
            }
        }

        // DebuggerDisplay: the fields, properties and methods named in its {expressions}; DebuggerTypeProxy: the proxy type.
        void MarkDebuggerMembers(TypeDefinition type)
        {
            if (!type.HasCustomAttributes)
                return;

            foreach (var ca in type.CustomAttributes)
            {
                var attributeName = ca.AttributeType.FullName;
                if (attributeName == "System.Diagnostics.DebuggerDisplayAttribute")
                {
                    var texts = ca.ConstructorArguments.Select(a => a.Value).Concat(ca.Properties.Select(p => p.Argument.Value)).OfType<string>();
                    foreach (var match in texts.SelectMany(t => DebuggerDisplayExpression.Matches(t).Cast<Match>()))
                    {
                        var name = Regex.Match(match.Groups[1].Value.Trim(), @"^[A-Za-z_][A-Za-z0-9_]*").Value;
                        if (name.Length > 0)
                            MarkMembersNamed(type, name);
                    }
                }
                else if (attributeName == "System.Diagnostics.DebuggerTypeProxyAttribute" && ca.ConstructorArguments.Count > 0)
                {
                    var argument = ca.ConstructorArguments[0].Value;
                    var proxy = argument is TypeReference proxyReference ? ResolveTypeDefinition(proxyReference)
                        : argument is string proxyName ? FindTypeByReflectionName(proxyName, type.Module)
                        : null;
                    if (proxy == null)
                        continue;

                    MarkType(proxy);
                    MarkMethods(proxy);
                    foreach (var field in proxy.Fields)
                        MarkField(field);
                }
            }
        }

        void MarkMembersNamed(TypeDefinition type, string name)
        {
            for (var current = type; current != null; current = ResolveTypeDefinition(current.BaseType))
            {
                foreach (var field in current.Fields.Where(f => f.Name == name))
                    MarkField(field);
                foreach (var property in current.Properties.Where(p => p.Name == name))
                    MarkProperty(property);
                foreach (var method in current.Methods.Where(m => m.Name == name))
                    MarkMethod(method);
            }
        }

        // "Namespace.Type+Nested[[args]], Assembly": the type is looked for in the named assembly, else in the calling
        // assembly and then in the core library.
        TypeDefinition FindTypeByReflectionName(string name, ModuleDefinition callingModule)
        {
            var depth = 0;
            var comma = -1;
            for (var i = 0; i < name.Length && comma < 0; i++)
            {
                if (name[i] == '[')
                    depth++;
                else if (name[i] == ']')
                    depth--;
                else if (name[i] == ',' && depth == 0)
                    comma = i;
            }

            var typeName = comma < 0 ? name : name.Substring(0, comma);
            var bracket = typeName.IndexOf('[');
            if (bracket >= 0)
                typeName = typeName.Substring(0, bracket);
            typeName = typeName.Trim().TrimEnd('&', '*').Replace('+', '/');
            if (typeName.Length == 0)
                return null;

            var candidates = new List<AssemblyDefinition>();
            if (comma >= 0)
            {
                var assemblyName = name.Substring(comma + 1).Split(',')[0].Trim();
                candidates.AddRange(_context.GetAssemblies().Where(a => a.Name.Name == assemblyName));
            }
            else
            {
                candidates.Add(callingModule.Assembly);
                var corlib = _context.GetAssemblies().FirstOrDefault(a => a.Name.Name == callingModule.TypeSystem.CoreLibrary.Name);
                if (corlib != null)
                    candidates.Add(corlib);
            }

            foreach (var assembly in candidates)
            {
                foreach (var module in assembly.Modules)
                {
                    var type = module.GetType(typeName);
                    if (type != null)
                        return type;
                }
            }

            return null;
        }

        TMember FindInHierarchy<TMember>(TypeDefinition type, Func<TypeDefinition, TMember> find) where TMember : class
        {
            for (var current = type; current != null; current = ResolveTypeDefinition(current.BaseType))
            {
                var member = find(current);
                if (member != null)
                    return member;
            }

            return null;
        }

        MethodDefinition ResolveMethodDefinition(MethodReference reference)
        {
            return ResolveTypeDefinition(reference.DeclaringType) == null ? null : _context.Resolve(reference);
        }

        TypeDefinition ResolveExportedType(ExportedType exported)
        {
            try
            {
                return exported.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }

        // An assembly the context does not know (found only through the resolver) is not part of the link.
        AssemblyAction GetAction(AssemblyDefinition assembly)
        {
            return assembly != null && Annotations.HasAction(assembly) ? Annotations.GetAction(assembly) : AssemblyAction.Skip;
        }

        static bool IsLinked(AssemblyAction action)
        {
            return action == AssemblyAction.Link || action == AssemblyAction.AddBypassNGen || action == AssemblyAction.AddBypassNGenUsed;
        }

        static bool IsCopied(AssemblyAction action)
        {
            return action == AssemblyAction.Copy || action == AssemblyAction.Save;
        }

        static ModuleDefinition ModuleOf(IMetadataTokenProvider owner)
        {
            switch (owner)
            {
                case MemberReference member:
                    return member.Module;
                case AssemblyDefinition assembly:
                    return assembly.MainModule;
                default:
                    return (ModuleDefinition)owner;
            }
        }

        class DeferredAttribute
        {
            public DeferredAttribute(CustomAttribute attribute, ICustomAttributeProvider provider, IMetadataTokenProvider owner, bool topLevel)
            {
                Attribute = attribute;
                Provider = provider;
                Owner = owner;
                TopLevel = topLevel;
            }

            public CustomAttribute Attribute { get; }

            public ICustomAttributeProvider Provider { get; }

            public IMetadataTokenProvider Owner { get; }

            public bool TopLevel { get; }
        }
    }
}
