/*
 * Records one modification action whose application to a method body was aborted, together with
 * its feature, the partially applied action and the exception. It renders all of this as an
 * indented log block.
 */
using System;
using System.Text;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
	class AbortedAction
	{
		public readonly MethodBody Body;
		public readonly IModificationAction Action;
		public readonly Feature AssociatedFeature;
		public readonly BaseAppliedAction AbortedApply;
		public readonly AbortedEditException Exception;


		public AbortedAction(MethodBody body, IModificationAction action, Feature feature, BaseAppliedAction abortedApply, AbortedEditException exception)
		{
			// Action and abortedApply are required because FormatForLogging always dereferences
			// them. Body is needed only when the method name is included.
			if (action == null)
				throw new ArgumentNullException("action");
			if (abortedApply == null)
				throw new ArgumentNullException("abortedApply");

			Body = body;
			Action = action;
			AssociatedFeature = feature;
			AbortedApply = abortedApply;
			Exception = exception;
		}

		
		public string FormatForLogging(bool includeMethodName = true)
		{
			var builder = new StringBuilder();
			if (includeMethodName)
				builder.AppendLine(string.Format("Aborted Edit Of : {0}", Body.Method.FullName));
			// Feature and action lines are indented by two, and the applied action appends its own
			// details at the same indent level beneath them.
			builder.AppendLine(string.Format("Feature : {0}", AssociatedFeature).Indent(2));
			builder.AppendLine(string.Format("Action : {0}", Action.Name).Indent(2));
			AbortedApply.AppendForLogging(builder, 2);

			return builder.ToString();
		}
	}
}
