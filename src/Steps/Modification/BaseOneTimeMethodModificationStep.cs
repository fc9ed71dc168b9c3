/*
 * Limits a step to one run per method per instance. A repeat returns NoneAvailable. The method is
 * recorded before ProcessOnce runs, so a run that throws is not retried.
 */
using System.Collections.Generic;
using AlreTro.Modification;
using MethodDefinition = Mono.Cecil.MethodDefinition;

namespace AlreTro.Steps.Modification
{
    public abstract class BaseOneTimeMethodModificationStep : BaseMethodModificationStep
    {
        private readonly HashSet<MethodDefinition> _processed = new HashSet<MethodDefinition>();

        protected override PassResult Process(MethodDefinition method)
        {
            if (_processed.Contains(method))
                return PassResult.NoneAvailable;

            _processed.Add(method);
            return ProcessOnce(method);
        }

        protected abstract PassResult ProcessOnce(MethodDefinition method);
    }
}
