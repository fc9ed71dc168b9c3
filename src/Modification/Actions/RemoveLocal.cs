/*
 * Removes a local variable from a method body through the body's smart IL processor, with Create
 * as the only way to build the action.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Actions;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal class RemoveLocal : IModificationAction
    {
        private readonly VariableDefinition _variable;

        RemoveLocal(VariableDefinition variable)
        {
            _variable = variable;
        }

        public string Name => "Remove Local";

        /// <summary>
        /// The applied record holds the variable itself rather than instruction stats, since no
        /// instructions are listed as removed.
        /// </summary>
        public BaseAppliedAction CaptureAction()
        {
            return new RemoveLocalAppliedAction(this, _variable);
        }

        public void Apply(MethodDefinition method)
        {
            method.Body.GetSmartILProcessor().RemoveLocal(_variable);
        }

        public static IModificationAction Create(VariableDefinition variable)
        {
            return new RemoveLocal(variable);
        }
    }
}
