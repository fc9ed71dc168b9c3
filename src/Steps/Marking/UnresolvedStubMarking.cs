using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Portability;

namespace AlreTro.Steps.Marking
{
    /// <summary>
    /// Records references that do not resolve. After marking, it keeps implementations of stubbed
    /// interface and abstract methods, plus an Exception constructor.
    /// </summary>
    public class UnresolvedStubMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Ensures the Exception constructor search runs at most once.
        /// </summary>
        bool _exceptionConstructorMarked;
        readonly List<MethodReference> _missingInterfaceMethods = new List<MethodReference>();
        readonly List<MethodReference> _missingAbstractClassMethods = new List<MethodReference>();

        public UnresolvedStubMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalProcessing()
        {
            // This snapshot is taken before the loops, so types that become marked through
            // MarkMethod below are not revisited in this pass.
            TypeDefinition[] allMarkedTypes = Context.GetAssemblies().SelectMany(asm => asm.AllDefinedTypes()).Where(Annotations.IsMarked).ToArray();

            // special case: missing interface methods
            // Go through all interface methods for which we are generating stub implementations
            // Unfortunately, we can't simply iterate through the stub markers, because once we've marked an implementation,
            // we stop visiting that type, and may miss the fact that other implementations are also necessary.
            // Instead we build a list of all interface method stubs, and then compare them to every type. 
            foreach (var missingInterfaceMethod in _missingInterfaceMethods)
            {
                var interfaceDefinition = ResolveTypeDefinition(missingInterfaceMethod.DeclaringType);

                foreach (var type in allMarkedTypes)
                {
                    // Only interfaces declared directly on the type are compared, using exact type
                    // comparison.
                    if (!type.Interfaces.Any(itf =>
                        TypeReferenceEqualityComparer.AreEqual(itf.InterfaceType, interfaceDefinition, TypeComparisonMode.Exact)))
                        continue;

                    // Generic methods will be over-marked in the case where something implements multiple generic instances of the same interface/method combo.
                    // Cecil's MethodResolver only gives us the single method that implements the first instance of the combo (note that it may be from a parent class).
                    var method = type.Methods.FirstOrDefault(m => MissingMethodStubber.IsInterfaceImplementation(missingInterfaceMethod, m));
                    if (method == null)
                        continue;
                    // Methods already processed or marked are skipped, so each one is marked once.
                    if (Annotations.IsProcessed(method))
                        continue;
                    if (Annotations.IsMarked(method))
                        continue;

                    MarkMethod(method);
                }
            }

            // handling abstract methods
            foreach (var missingAbstractClassMethod in _missingAbstractClassMethods)
            {
                var faultyClass = ResolveTypeDefinition(missingAbstractClassMethod.DeclaringType);

                foreach (var type in allMarkedTypes)
                {
                    // Marked types deriving from the abstract declaring class get their method
                    // with the matching signature marked.
                    if (!type.DerivesFrom(faultyClass))
                        continue;

                    var method = type.Methods.FirstOrDefault(m => MethodReferenceComparer.AreSignaturesEqual(m, missingAbstractClassMethod));
                    if (method == null)
                        continue;
                    if (Annotations.IsProcessed(method))
                        continue;
                    if (Annotations.IsMarked(method))
                        continue;

                    MarkMethod(method);
                }
            }

            // The Exception constructor is marked only when something was stubbed or left
            // unresolved.
            if (Annotations.StubbedTokens.Any() || Context.UnresolvedMethods.Any() || Context.UnresolvedTypes.Any())
                MarkExceptionConstructor();
        }

        public override void HandleUnresolvedType(TypeReference reference)
        {
            AddUnresolvedStubsStep.MarkAssemblyOfType(Context, reference);
            Context.AddUnresolvedType(reference);
        }

        public override void HandleUnresolvedMethod(MethodReference reference)
        {
            // Unresolved methods aren't actually unresolved - they're resolved to methods that don't exist. 
            var declaringTypeDef = ResolveTypeDefinition(reference.DeclaringType);
            // An unresolvable declaring type is itself recorded as unresolved. When the type does
            // resolve, only interface and abstract-class members are queued for
            // DoAdditionalProcessing; members of concrete classes are not.
            if (declaringTypeDef == null)
            {
                HandleUnresolvedType(reference.DeclaringType);
            }
            else
            {
                if (declaringTypeDef.IsInterface)
                    _missingInterfaceMethods.Add(reference);
                else if (declaringTypeDef.IsAbstract)
                    _missingAbstractClassMethods.Add(reference);
            }

            // Runs for every unresolved method, whether or not its declaring type resolved.
            ProcessUnresolvedMethod(reference);
            Context.AddUnresolvedMethod(reference);
        }

        void ProcessUnresolvedMethod(MethodReference method)
        {
            // Usage of unresolved methods implies usage of their declaring types
            MarkType(method.DeclaringType);
            foreach (var parameter in method.Parameters)
                MarkType(parameter.ParameterType);
            MarkType(method.ReturnType);
        }

        /// <summary>
        /// Marks the first one-parameter .ctor of mscorlib's System.Exception and stops. If
        /// mscorlib or that type is absent, nothing is marked.
        /// </summary>
        void MarkExceptionConstructor()
        {
            if (_exceptionConstructorMarked)
                return;
            // The flag is set before the search, so a failed search is never retried.
            _exceptionConstructorMarked = true;

            var assemblies = Context.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                if (assembly.Name.Name != "mscorlib")
                    continue;
                foreach (var t in assembly.MainModule.Types)
                {
                    if (t.Namespace == "System" && t.Name == "Exception")
                    {
                        foreach (var method in t.Methods)
                        {
                            if (method.Name == ".ctor" && method.Parameters.Count == 1)
                            {
                                MarkMethod(method);
                                return;
                            }
                        }
                    }
                }
            }
        }
    }
}
