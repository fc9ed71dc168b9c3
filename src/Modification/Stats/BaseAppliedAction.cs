/*
 * Common base for records of applied modifications: the action that ran, how many instructions it
 * added and removed, and how it writes itself to a log.
 */
using System.Text;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
    internal abstract class BaseAppliedAction
    {
        public readonly IModificationAction Action;
        public abstract int TotalAdds { get; }
        public abstract int TotalRemoves { get; }

        public abstract void AppendForLogging(StringBuilder builder, int baseIdent);

        protected BaseAppliedAction(IModificationAction action)
        {
            Action = action;
        }
    }
}
