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
            var used = usages.Select(ins => Inspector.Body.GetVariableDefinitionForLocal(ins)).ToHashSet();
            var unused = method.Body.Variables.Where(variable => !used.Contains(variable)).ToArray();
            if (unused.Length == 0)
                return PassResult.NoneAvailable;

            // SmartILProcessor.RemoveLocal turns an ldloca(.s) of a local whose index ends up below 4 into ldloc.N,
            // so leave bodies that take the address of such a local as they are
            if (usages.Any(ins => IsLoadLocalAddress(ins) && ((VariableDefinition)ins.Operand).Index < 4 + unused.Length))
                return PassResult.NoneAvailable;

            using var editor = Edit();
            foreach (var variable in unused)
                editor.Remove(variable);
            return editor.Apply();
        }

        private static bool IsLoadLocalAddress(Instruction ins)
        {
            return ins.OpCode.Code == Code.Ldloca || ins.OpCode.Code == Code.Ldloca_S;
        }
    }
}
