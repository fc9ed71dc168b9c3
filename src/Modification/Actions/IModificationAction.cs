/*
 * Contract for an action applied to a method, which can also capture a record of itself as an
 * applied action.
 */
using Mono.Cecil;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal interface IModificationAction
    {
        BaseAppliedAction CaptureAction();
        void Apply(MethodDefinition method);
        string Name { get; }
    }
}
