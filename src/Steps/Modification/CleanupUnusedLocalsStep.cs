/*
 * Removes local variables that no instruction reads or writes. Returns NoneAvailable when the body
 * has no locals or every local is used.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    public class CleanupUnusedLocalsStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.CleanupUnusedLocals;

        protected override PassResult Process(MethodDefinition method)
        {
            if (!method.Body.HasVariables)
                return PassResult.NoneAvailable;

            var usages = Inspector.Scan.LocalsUsages;
            // Each local-access instruction is mapped to its variable; the set collapses a
            // variable that is accessed many times into one entry.
            var used = usages.Select(ins => Inspector.Body.GetVariableDefinitionForLocal(ins)).ToHashSet();
            // Materialized so the emptiness check and the removal loop see the same list.
            var unused = method.Body.Variables.Where(variable => !used.Contains(variable)).ToArray();
            if (unused.Length == 0)
                return PassResult.NoneAvailable;

            using var editor = Edit();
            foreach (var variable in unused)
                editor.Remove(variable);
            return editor.Apply();
        }
    }
}
