/*
 * Rewrites method bodies by running a ModificationPipeline over each method with a body in
 * linkable assemblies. It then drains a work queue until no method is left to revisit. Each
 * pipeline outcome decides what happens next: Modified sends the method back to the end of the
 * queue, NoneAvailable marks it completed, and WaitingOnDependencies requeues it behind the
 * methods it waits on, which go to the front. The pipeline receives this step as its
 * IModificationPass, so it can record dependencies through ReenqueueAfter and ask
 * CouldBeProcessedFurther.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using Mono.Linker;
using Unity.IL2CPP.Common;
using AlreTro.Modification;
using Unity.IL2CPP.Portability;
using Unity.Options;

namespace AlreTro.Steps
{
	public class ModificationStep : BaseUnityStep, IModificationPass
	{
		private readonly ModificationPipeline _pipeline;

		/// <summary>
		/// Work queue drained by ProcessEntireQueue; a linked list lets dependencies be pushed to
		/// the front while waiting methods go to the back.
		/// </summary>
		private readonly LinkedList<MethodDefinition> _reprocessing = new LinkedList<MethodDefinition>();
		/// <summary>
		/// Maps a method to the methods it waits on; ReenqueueAfter fills it, and it is cleared at
		/// the start of each reprocessing pass.
		/// </summary>
		private readonly Dictionary<MethodDefinition, HashSet<MethodDefinition>> _waitingOnDependenciesTable = new Dictionary<MethodDefinition, HashSet<MethodDefinition>>();
		/// <summary>
		/// Methods found to wait on themselves through a cycle; CouldBeProcessedFurther excludes
		/// them so they are not pushed to the front again.
		/// </summary>
		private readonly HashSet<MethodDefinition> _flaggedAsRecursive = new HashSet<MethodDefinition>();
		private readonly HashSet<MethodDefinition> _completed = new HashSet<MethodDefinition>();

		public ModificationStep(ModificationPipeline pipeline) => _pipeline = pipeline;

		protected override void Process()
		{
			foreach (var assembly in Context.GetAssemblies())
			{
				if (!IsLinkable(assembly))
					continue;

				foreach (var type in assembly.AllDefinedTypes())
					ProcessType(type);
			}

			ProcessEntireQueue();
		}

		private void ProcessEntireQueue()
		{
			while (_reprocessing.Count > 0)
			{
				var node = _reprocessing.First;
				_reprocessing.RemoveFirst();
				ProcessMethodWithChecks(node.Value, true);
			}
		}

		private void ProcessType(TypeDefinition type)
		{
			foreach (var method in type.Methods)
				ProcessMethodWithChecks(method);
		}

		protected void ProcessMethodWithChecks(MethodDefinition method, bool reprocessing = false)
		{
			if (!method.HasBody)
				return; // no body. nothing to do
			if (!IsLinkableMethod(method))
				return; // no option of changing
			if (_completed.Contains(method))
				return;

			ProcessMethod(method, reprocessing);
		}

		public static bool IsPreserveBodyAttribute(TypeReference attributeType)
		{
			// Matches by simple name, then walks base types so subclasses of the attribute also
			// count; a type that cannot be resolved ends the walk as not matching.
			if (attributeType.Name == "PreserveBodyAttribute")
				return true;

			var typeDefinition = attributeType.Resolve();
			if (typeDefinition == null)
				return false;

			var baseType = typeDefinition.BaseType;
			return baseType != null && IsPreserveBodyAttribute(baseType);
		}

		protected void ProcessMethod(MethodDefinition method, bool reprocessing)
		{
			try
			{
				// Dependencies are gathered afresh on each pass; otherwise entries from an earlier
				// pass would still be requeued and seen by the cycle check.
				if (reprocessing && _waitingOnDependenciesTable.TryGetValue(method, out var dependencies))
					dependencies.Clear();

				var methodContext = new MethodModificationContext(Context, method);
				var outcome = _pipeline.Apply(Context, this, methodContext, methodContext);
				if (outcome == PassResult.Modified)
				{
					// A changed body may allow further edits, so the method goes through the
					// pipeline again later.
					Enqueue(method);
				}
				else if (outcome == PassResult.NoneAvailable)
				{
					_completed.Add(method);
				}
				else if (outcome == PassResult.WaitingOnDependencies)
				{
					// For example, A waits on B and B waits on A: when A is reprocessed, the
					// search finds A among B's dependencies and flags A.
					if (reprocessing && IsMethodWaitingOnDependenciesRecursive(method))
					{
						_flaggedAsRecursive.Add(method);
					}

					EnqueueDependencies(method);
				}
				else
				{
					throw new ArgumentException($"Unhandled outcome {outcome}");
				}
			}
			catch (NonFatalNotImplementedEditException e)
			{
				// This case and BadEditException both mark the method completed so the run
				// continues; only the log importance differs.
				Context.LogMessage($"NonFatalNotImplementedEditException processing : `{method.FullName}`");
				Context.LogMessage(e.ToString());
				Context.LogMessage(e.StackTrace);
				_completed.Add(method);
			}
			catch (BadEditException e)
			{
				Context.LogMessage(MessageImportance.High, $"BadEditException processing : `{method.FullName}`");
				Context.LogMessage(MessageImportance.High, e.ToString());
				Context.LogMessage(MessageImportance.High, e.StackTrace);
				_completed.Add(method);
			}
			catch (AbortedEditException e)
			{
				Context.LogMessage($"AbortedEditException processing : `{method.FullName}`");
				Context.LogMessage(e.ToString());
				Context.LogMessage(e.StackTrace);

				// The run continues only when this option is set; otherwise the exception stops
				// the whole step.
				if (!LinkerOptions.SkipModificationExceptions)
					throw;

				// left as it is: its callers would otherwise wait on it for ever
				_completed.Add(method);
			}
			catch (Exception e)
			{
				Context.LogMessage(MessageImportance.High, $"Exception processing : `{method.FullName}`");
				Context.LogMessage(MessageImportance.High, e.ToString());
				Context.LogMessage(MessageImportance.High, e.StackTrace);
				throw;
			}
		}

		/// <summary>
		/// This method is about scanning the current methods dependency graph looking for itself
		/// </summary>
		private bool IsMethodWaitingOnDependenciesRecursive(MethodDefinition current)
		{
			// Breadth-first search from current over the dependency table; it returns true as soon
			// as any reached method lists current, and a method with no entry ends that branch.
			if (!_waitingOnDependenciesTable.ContainsKey(current))
				throw new ArgumentException($"No dependenies found for `{current}` which claims to be waiting on dependencies");

			var searchQueue = new Queue<MethodDefinition>();
			var alreadyChecked = new HashSet<MethodDefinition>();
			searchQueue.Enqueue(current);
			while (searchQueue.Count > 0)
			{
				var node = searchQueue.Dequeue();
				if (_waitingOnDependenciesTable.TryGetValue(node, out var dependencies))
				{
					if (dependencies.Contains(current))
						return true;

					foreach (var d in dependencies.Where(d => !alreadyChecked.Contains(d)))
						searchQueue.Enqueue(d);
				}

				alreadyChecked.Add(node);
			}

			return false;
		}

		private void Enqueue(MethodDefinition method)
		{
			_reprocessing.AddLast(method);
		}

		private void EnqueueFront(IEnumerable<MethodDefinition> collection)
		{
			// Each item is added at the head, so the collection lands at the front in reverse
			// order, ahead of the waiting method.
			foreach (var m in collection)
				_reprocessing.AddFirst(m);
		}

		private void EnqueueDependencies(MethodDefinition method)
		{
			// With no recorded dependencies the method is neither requeued nor completed, so it is
			// not revisited.
			if (_waitingOnDependenciesTable.TryGetValue(method, out var dependencies) && dependencies.Count > 0)
			{
				Enqueue(method);
				EnqueueFront(dependencies.Where(CouldBeProcessedFurther));
			}
		}

		public void ReenqueueAfter(MethodDefinition method, IEnumerable<MethodDefinition> dependencies)
		{
			if (!_waitingOnDependenciesTable.TryGetValue(method, out var toReenqueue))
				_waitingOnDependenciesTable[method] = toReenqueue = new HashSet<MethodDefinition>();

			foreach (var d in dependencies)
				toReenqueue.Add(d);
		}

		/// <summary>
		/// IModificationPass implementation
		/// </summary>
		public bool CouldBeProcessedFurther(MethodDefinition method)
		{
			if (_completed.Contains(method) || _flaggedAsRecursive.Contains(method))
				return false;

			return true;
		}

		public bool IsLinkableMethod(MethodDefinition method)
		{
			if (!AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, method.Module.Assembly))
				return false;

			if (method.CustomAttributes.Any(ca => IsPreserveBodyAttribute(ca.AttributeType)))
				return false;

			if (!Context.Features.AnyEnabledFor(method))
				return false;

			return true;
		}

		public bool IsLinkable(AssemblyDefinition assembly)
		{
			if (!AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, assembly))
				return false;

			if (!Context.Features.AnyEnabledFor(assembly))
				return false;

			return true;
		}
	}
}
