/*
 * Rewrites the linked assemblies' IL and then seals virtual methods that nothing overrides, as a
 * linker step. Process runs in a fixed order. First it walks every callvirt in the top-level types
 * of each linked assembly's main module and counts calls whose target has exactly one possible
 * implementation. Then it marks final each virtual, non-final method whose own definition is its
 * only possible implementation. Both passes find implementations by following the override lists
 * in the shared annotation store, and they end by logging the two counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro
{
    class DevirtualizeStep : IStep
    {
        /// <summary>
        /// Set at the start of Process. Every helper that reads the annotations or assemblies
        /// depends on it, so they are only valid during Process.
        /// </summary>
        private LinkContext _context;
        private int _virtualCallsRemoved = 0;
        private int _finalizedMethods = 0;

        public void Process(LinkContext context)
        {
            // The counters are reset so that a context reused for a second run reports only that
            // run's numbers.
            _virtualCallsRemoved = 0;
            _finalizedMethods = 0;
            _context = context;
            ReplaceOperandOfCallInstructionWithDirectReferenceToOnlyImplementation();
            var methodsToFinalize = MethodsIn(AssembliesToProcess()).Where(m => InvokingThisMethodCausesDynamicDispatch(m));
            foreach (var method in methodsToFinalize)
            {
                // The lazy recursive sequence is materialized once, so it is not walked again by
                // Count and Single. For example, a method with no recorded overrides yields
                // [method] and is finalized, while a method with one override yields [method,
                // override] and is left alone.
                var possibleImplementations = PossibleImplementationsOf(method).ToArray();
                if (possibleImplementations.Count() == 1 && possibleImplementations.Single() == method)
                    FinalizeMethod(method);
            }

            _context.LogMessage("REPORT:");
            _context.LogMessage("finalizedMethods:"+ _finalizedMethods);
            _context.LogMessage("virtualCallsRemoved:" + _virtualCallsRemoved);
        }

        private void ReplaceOperandOfCallInstructionWithDirectReferenceToOnlyImplementation()
        {
            foreach (var method in MethodsIn(AssembliesToProcess()).Where(m => m.HasBody))
            {
                foreach (var call in CallVirtsInstructionsIn(method))
                {
                    // A callvirt operand is always a method reference. It is resolved to its
                    // definition so that IsVirtual, IsFinal and the override annotations can be
                    // read.
                    var operand = (MethodReference)call.Operand;
                    var operandDefinition = operand.Resolve();
                    if (operandDefinition == null)
                    {
                        // A reference that cannot be resolved is logged and the call is left
                        // untouched.
                        _context.LogMessage("Unable to resolve: " + operand);
                        continue;
                    }
                    if (!InvokingThisMethodCausesDynamicDispatch(operandDefinition))
                        continue;

                    var possibleImplementations = PossibleImplementationsOf(operandDefinition).ToArray();
                    if (possibleImplementations.Count() != 1)
                        continue;
                    var callTarget = possibleImplementations.Single();
                    if (operandDefinition != callTarget)
                    {
                        call.Operand = callTarget;
                    }
                    // The counter goes up for every callvirt whose resolved target has exactly one
                    // possible implementation.
                    _virtualCallsRemoved++;
                }
            }
        }

        static bool InvokingThisMethodCausesDynamicDispatch(MethodDefinition methodDefinition)
        {
            return methodDefinition.IsVirtual && !methodDefinition.IsFinal;
        }

        private void FinalizeMethod(MethodDefinition m)
        {
            m.IsFinal = true;
            _finalizedMethods++;
        }

        IEnumerable<MethodDefinition> PossibleImplementationsOf(MethodDefinition methodDefinition)
        {
            //for a given method definition
            //it returns the methoddefinitions that could be the actual one called at runtime.
            yield return methodDefinition;
            // A null from GetOverrides is treated as no overrides. Each override is expanded
            // recursively, so overrides of overrides are included after their parent.
            foreach (var @override in _context.Annotations.GetOverrides(methodDefinition) ?? new List<MethodDefinition>())
            {
                foreach (var implementation in PossibleImplementationsOf(@override))
                    yield return implementation;
            }
        }

        IEnumerable<AssemblyDefinition> AssembliesToProcess()
        {
            // Only assemblies whose annotated action is Link are read or rewritten. Assemblies
            // with any other action are never changed.
            return _context.GetAssemblies().Where(a => _context.Annotations.GetAction(a) == AssemblyAction.Link);
        }

        static IEnumerable<Instruction> CallVirtsInstructionsIn(MethodDefinition method)
        {
            // Plain call instructions are not considered, only callvirt.
            return method.Body.Instructions.Where(i => i.OpCode == OpCodes.Callvirt);
        }

        static IEnumerable<MethodDefinition> MethodsIn(IEnumerable<AssemblyDefinition> assemblies)
        {
            return assemblies.SelectMany(a => a.MainModule.Types).SelectMany(t => t.Methods);
        }
    }
}
